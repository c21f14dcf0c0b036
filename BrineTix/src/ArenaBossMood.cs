using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace BrineTix
{
    /// <summary>
    /// Stage-owned dread shared by the arena world and the combat HUD.
    /// One amount feeds both sides: it rises while a boss is alive and falls again once it is gone.
    /// </summary>
    public static class ArenaBossMood
    {
        static readonly int MoodId = Shader.PropertyToID("_RgBossMood");
        static readonly int GlowPulseId = Shader.PropertyToID("_RgGlowPulse");

        /// <summary>
        /// applied starts at -1 so that the first Tick or Restart always pushes a value to
        /// WorldArt.
        /// </summary>
        static float linear, applied = -1f, clock;

        public const float RiseSeconds = 10f;
        public const float FallSeconds = 10f;

        public static bool BossAlive { get; private set; }
        public static float Amount { get; private set; }
        /// <summary>Fires on a boss encounter or retirement transition.</summary>
        public static event Action<bool> BossChanged;

        /// <summary>
        /// Runs before the first scene loads, so the statics and event subscribers of an earlier
        /// play session are cleared even when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            BossAlive = false;
            Amount = 0f;
            linear = 0f;
            applied = -1f;
            clock = 0f;
            BossChanged = null;
        }

        /// <summary>Calm environment for a new run or scene session.</summary>
        public static void Restart()
        {
            if (BossAlive)
            {
                BossAlive = false;
                BossChanged?.Invoke(false);
            }
            linear = 0f;
            Amount = 0f;
            Shader.SetGlobalVector(MoodId, Vector4.zero);
            if (applied != 0f)
            {
                applied = 0f;
                WorldArt.ApplyBossMood(0f);
            }
        }

        public static void Tick(bool bossAlive, float unscaledDeltaTime)
        {
            var lighting = WorldArt.CurrentLighting;
            // BossAlive reports this eligibility, not the raw flag. The mood needs a lighting
            // profile or arena reactions that ask for it, and the pulse setting must not be Off.
            bool eligible = bossAlive && ((lighting && lighting.bossMood) || ArenaReactions.WantsBossMood)
                            && GraphicsQuality.RiftPulse != GraphicsQuality.RiftPulseOff;
            if (eligible != BossAlive)
            {
                BossAlive = eligible;
                BossChanged?.Invoke(eligible);
            }

            // Linear ramp in unscaled time, so pausing does not stall it. For example, 0.1 s steps
            // move 0.01 toward the target.
            linear = Mathf.MoveTowards(linear, eligible ? 1f : 0f, unscaledDeltaTime / (eligible ? RiseSeconds : FallSeconds));
            // A smooth in-out response.
            Amount = linear * linear * (3f - 2f * linear);

            // The crystals swell sinusoidally (one full cycle per 2.2 s) while the mood holds.
            clock += unscaledDeltaTime;
            // The sine term keeps the glow between 0.75x and 1.25x of Amount times
            // bossCrystalGlow. It is zero when there is no lighting profile.
            float crystal = Amount * (lighting ? lighting.bossCrystalGlow : 0f) * (1f + 0.25f * Mathf.Sin(clock * Mathf.PI * 2f / 2.2f));
            Shader.SetGlobalVector(MoodId, new Vector4(Amount, crystal, 0f, 0f));
            Shader.SetGlobalFloat(GlowPulseId, GraphicsQuality.Level >= 1 ? 1f : 0f);
            // WorldArt is called only when Amount has moved, so idle frames at 0 or 1 skip it.
            if (!Mathf.Approximately(Amount, applied))
            {
                applied = Amount;
                WorldArt.ApplyBossMood(Amount);
            }
        }
    }
}
