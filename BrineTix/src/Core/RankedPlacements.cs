using System.Collections.Generic;
using System.Linq;

namespace BrineTix.Core
{
    /// <summary>Поделённое место игрока; final — место уже не изменится.</summary>
    public sealed class Placement
    {
        public string id = "";
        public int sharedFrom;
        public int sharedTo;
        public bool final;
    }

    /// <summary>Места боя: живые выше всех, выбывшие позже стоят выше, выбывшие в одну волну делят места.</summary>
    public static class RankedPlacements
    {
        public static List<Placement> Compute(Match m)
        {
            // Living players get int.MaxValue, so they sort above every elimination wave.
            int Key(Player p) => p.hp <= 0 ? p.eliminatedWave : int.MaxValue;
            bool ended = m.phase == "ended";
            bool Closed(Player p) => ended || p.hp <= 0 && (p.eliminatedWave < m.wave || p.eliminatedWave == m.wave && m.phase == "prep");   // место закрыто: бой окончен, или игрок выбыл в прошлой волне, или в текущей, когда уже идёт подготовка
            // A later wave ranks higher, and equal keys share one range. Example: two alive, two
            // out in wave 3 and one out in wave 2 give places 1–2, 3–4 and 5.
            var groups = m.players.GroupBy(Key).OrderByDescending(g => g.Key).ToList();
            var result = new List<Placement>();
            int rank = 1;
            foreach (var group in groups)
            {
                int from = rank, to = rank + group.Count() - 1;
                rank = to + 1;
                foreach (var member in group) result.Add(new Placement { id = member.id, sharedFrom = from, sharedTo = to, final = Closed(member) });
            }
            return result;
        }
    }
}
