using System;
using System.Linq;
using UnityEngine;

namespace BrineTix.Core {
    /// <summary>Шкала скоростей боя: базовый выбор игрока и ускорение
    /// затянувшегося боя.</summary>
    public static class MatchSpeed {
        /// <summary>Допустимые базовые скорости.</summary>
        public static readonly int[] Bases = { 1, 2, 4 };

        public const int Max = 4;

        /// <summary>Частота тиков боя.</summary>
        public const int TicksPerSecond = 10;
        public const float TickSeconds = 1f / TicksPerSecond;

        /// <summary>Бой дольше этого числа секунд идёт не медленнее 2×.</summary>
        public const int LateSeconds = 35;

        /// <summary>Бой дольше этого числа секунд идёт на скорости
        /// <see cref="Max"/>.</summary>
        public const int FullSeconds = 45;

        public static bool Valid(int speed) => speed == 1 || speed == 2 || speed == 4;

        /// <summary>Скорость боя по числу прошедших тиков: выбранная базовая
        /// (1×, если она недопустима), но не ниже 2× после
        /// <see cref="LateSeconds"/> и <see cref="Max"/> после
        /// <see cref="FullSeconds"/> секунд.</summary>
        public static int Combat(int baseSpeed, int combatTicks)
        {
            // 450 and 350 are FullSeconds and LateSeconds times TicksPerSecond, so they must
            // change with those constants.
            int time = combatTicks >= 450 ? Max : combatTicks >= 350 ? 2 : 1;
            // An invalid base falls back to 1. Example: base 1 at tick 400 runs at 2.
            return Math.Min(Max, Math.Max(Valid(baseSpeed) ? baseSpeed : 1, time));
        }
    }
}
