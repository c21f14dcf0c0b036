/*
 * Holds the emote timing and per-wave limits, and checks emote ids against
 * ProfileCatalog.Emotions.
 */
using System.Linq;

namespace BrineTix.Core
{
    public static class BattleEmotes
    {
        public const float DurationSeconds = 2f;
        public const float CooldownSeconds = 2f;
        public const int PerWave = 3;
        public const string LimitError = "Не больше 3 эмоций за волну";

        public static bool Known(string id)
        {
            return !string.IsNullOrEmpty(id) && ProfileCatalog.Emotions.Any(e => e.id == id);
        }

        public static string Resolve(string[] slots, int slot)
        {
            // Returns an empty string if the slots fail ProfileCatalog.ValidEmotes, if the slot is
            // outside 0 to 3, or if the slot's id is unknown.
            if (!ProfileCatalog.ValidEmotes(slots) || slot < 0 || slot >= 4 || !Known(slots[slot])) return "";
            return slots[slot];
        }
    }
}
