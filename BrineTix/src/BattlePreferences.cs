/*
 * Keeps battle and training options in PlayerPrefs and saves on every write. Ability effects,
 * enemy status, training speed and preparation time are cached in statics after their first read,
 * with 0 or -1 marking an unloaded value. The ping and emote flags read PlayerPrefs each time.
 * Numeric options are limited to their allowed arrays: Stored replaces an unknown saved value with
 * a default, and Store ignores an unknown new one. EffectsChanged fires when the ability effects
 * or enemy status setting actually changes.
 */
using UnityEngine;

namespace BrineTix
{
    public static class BattlePreferences
    {
        public static readonly int[] TrainingSpeeds = { 1, 2, 4 };
        public static readonly int[] PreparationTimes = { 5, 10, 15, 20, 30, 45, 60 };
        public static readonly int[] AbilityEffectOptions = { 0, 1, 2 };

        const string ShowEmotesKey = "battle.emotes.show", EdgeEmotesKey = "battle.emotes.edge";
        const string SpeedKey = "training.speed", PreparationKey = "training.preparation";
        static int speed, preparation;
        const string EffectsKey = "battle.effects.abilities", StatusKey = "battle.effects.status", PingKey = "battle.hud.ping";
        /// <summary>
        /// -1 marks these as unloaded because 0 is a valid stored value for both.
        /// </summary>
        static int effects = -1, status = -1;

        public static event System.Action EffectsChanged;

        public static AbilityEffects AbilityEffects
        {
            get
            {
                if (effects < 0) effects = Stored(EffectsKey, AbilityEffectOptions, (int)BrineTix.AbilityEffects.All);
                return (AbilityEffects)effects;
            }
            set
            {
                // Reading through the getter loads the cache first, so the comparison below sees
                // the stored value, and Store hands back that old value when the new one is not in
                // AbilityEffectOptions.
                int old = (int)AbilityEffects;
                effects = Store(EffectsKey, AbilityEffectOptions, (int)value, old);
                if (effects != old) EffectsChanged?.Invoke();
            }
        }
        public static bool AttackEffects => AbilityEffects == BrineTix.AbilityEffects.All;
        public static bool UltimateEffects => AbilityEffects != BrineTix.AbilityEffects.Minimum;

        public static bool ShowEnemyStatus
        {
            get
            {
                // Any stored value other than 0 counts as shown.
                if (status < 0) status = PlayerPrefs.GetInt(StatusKey, 1) == 0 ? 0 : 1;
                return status == 1;
            }
            set
            {
                bool old = ShowEnemyStatus;
                status = value ? 1 : 0;
                PlayerPrefs.SetInt(StatusKey, status);
                PlayerPrefs.Save();
                if (value != old) EffectsChanged?.Invoke();
            }
        }

        public static bool ShowPing
        {
            get => PlayerPrefs.GetInt(PingKey, 0) == 1;
            set
            {
                PlayerPrefs.SetInt(PingKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool ShowOthersEmotes
        {
            get => PlayerPrefs.GetInt(ShowEmotesKey, 1) == 1;
            set
            {
                PlayerPrefs.SetInt(ShowEmotesKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static bool ShowEdgeEmotes
        {
            get => PlayerPrefs.GetInt(EdgeEmotesKey, 1) == 1;
            set
            {
                PlayerPrefs.SetInt(EdgeEmotesKey, value ? 1 : 0);
                PlayerPrefs.Save();
            }
        }

        public static int TrainingSpeed
        {
            get
            {
                // 0 is not among TrainingSpeeds, so it can mark an unloaded value; a stored 3 is
                // not allowed either and falls back to 1.
                if (speed == 0) speed = Stored(SpeedKey, TrainingSpeeds, 1);
                return speed;
            }
            set => speed = Store(SpeedKey, TrainingSpeeds, value, TrainingSpeed);
        }

        public static int TrainingPreparation
        {
            get
            {
                if (preparation == 0) preparation = Stored(PreparationKey, PreparationTimes, 20);
                return preparation;
            }
            // Setting 25 leaves both the cached value and PlayerPrefs unchanged, since 25 is not
            // in PreparationTimes.
            set => preparation = Store(PreparationKey, PreparationTimes, value, TrainingPreparation);
        }

        public static void Reload() { speed = preparation = 0; effects = status = -1; }

        static int Stored(string key, int[] allowed, int fallback)
        {
            int value = PlayerPrefs.GetInt(key, fallback);
            return System.Array.IndexOf(allowed, value) < 0 ? fallback : value;
        }

        static int Store(string key, int[] allowed, int value, int current)
        {
            if (System.Array.IndexOf(allowed, value) < 0) return current;
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
            return value;
        }

        /// <summary>
        /// Runs at subsystem registration when play starts, so values cached in a previous run are
        /// dropped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCache() => Reload();
    }
}
