using System;

namespace BrineTix.Core
{
    // Политика подтверждения общего матча: окно ожидания, ограниченная задержка
    // ботов и обратный отсчёт для игрока. Чистая логика без Unity-зависимостей.
    public static class MatchAccept
    {
        // Сколько секунд матч ждёт подтверждения всех бойцов.
        public const int Seconds = 20;
        // Пределы задержки ответа бота, секунды.
        public const int BotMin = 1;
        public const int BotMax = 8;

        // Модуль остатка держит задержку в пределах min…max, а границы — в
        // порядке min <= max. Окно не больше двух секунд даёт нулевую задержку.
        public static int BotDelay(int roll, double window, int min = BotMin, int max = BotMax)
        {
            // Negative bounds are lifted to 0 and max is raised to min, so the modulus below is at
            // least 1.
            min = Math.Max(0, min);
            max = Math.Max(min, max);
            // Abs handles negative rolls. With min 1 and max 8, both 17 and -17 give 2.
            int offset = min + Math.Abs(roll % (max - min + 1));
            // Caps at ceil(window) - 2: a window of 5.3 allows at most 4 seconds.
            return Math.Max(0, Math.Min(offset, (int)Math.Ceiling(window) - 2));
        }

        public static string Clock(int seconds)
        {
            seconds = Math.Max(0, seconds);
            // 125 gives "2:05"; negative input shows "0:00".
            return (seconds / 60) + ":" + (seconds % 60).ToString("00");
        }

        public static string Unavailable(int seconds)
        {
            return "Поиск недоступен ещё " + Clock(seconds);
        }

        public static string Title(int seats)
        {
            // Only 4 takes the "игрока" form; every other non-duel count uses "игроков".
            return seats == 2
                ? "Рейтинговая дуэль"
                : "Рейтинговый · " + seats + (seats == 4 ? " игрока" : " игроков");
        }

        public static string Title(int seats, bool casual)
        {
            if (!casual) return Title(seats);
            return seats == 2
                ? "Обычная дуэль"
                : "Обычный · " + seats + (seats == 4 ? " игрока" : " игроков");
        }
    }
}
