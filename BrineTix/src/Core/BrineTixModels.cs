/*
 * Declares shared core enums for abilities, skill slots, bot difficulty, map layout, update and
 * maintenance notices, content request checks, consent sync and PC update handling, plus a
 * bit-flag set of road directions.
 */
using System;

namespace BrineTix.Core
{
    public enum AbilityKind
    {
        Pierce, Slow, Splash, Chain, Execute,
        TargetHaste, ExtraSlowTargets, PeriodicHaste,
        RaceHaste, Push, Plague, Poison, Resurrection,
        NormalDamage, BossStrike, Summon, GlobalPulse,
        DoubleAttack, DoubleHaste, RandomStrike, ExtraTarget,
        MarkDamage, ExtraDamageSlow, AreaDamage, GroundFire, AreaStun,
        WaveHaste, AreaSlow, HealthStrike, TimedHaste,
        RaceStackHaste, GlobalStun, GlobalDamageStun, Finisher,
        Abyss
    }

    /// <summary>
    /// Explicit values pin each slot to 0, 1 and 2, so their numbers stay fixed if members are
    /// reordered.
    /// </summary>
    public enum SkillSlot { Attack = 0, Passive = 1, Ultimate = 2 }

    public enum BotDifficulty
    {
        Low,
        Medium,
        High,
        Legendary
    }

    public enum MapLayoutMode
    {
        /// <summary>
        /// Grid is 1, so a zero-filled field holds no named member; MapDefAsset.ValidationErrors
        /// rejects any layout other than Grid.
        /// </summary>
        Grid = 1
    }

    public enum UpdateNotice
    {
        None,
        UpdateRequired,
        ServerUpdating
    }

    /// <summary>
    /// Each direction has its own bit, so values combine; for example, North | East is 3, and None
    /// (0) means no connections.
    /// </summary>
    [Flags]
    public enum RoadConnections
    {
        None = 0,
        North = 1 << 0,
        East = 1 << 1,
        South = 1 << 2,
        West = 1 << 3
    }

    public enum MaintenancePhase
    {
        None,
        Announced,
        Closed,
        Active,
        Over
    }

    public enum ContentRequestVerdict
    {
        Continue,
        NoAnswer,
        Stalled
    }

    public enum ConsentSync
    {
        Nothing,
        Send,
        SendAcceptance,
        AdoptServer
    }

    public enum PcUpdateDecision
    {
        UpToDate,
        Optional,
        Required,
        NotReady,
        Invalid
    }

    public enum PcRollbackAction
    {
        Restore,
        Remove,
        Keep
    }
}
