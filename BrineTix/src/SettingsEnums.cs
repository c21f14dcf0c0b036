/*
 * Declares settings enums: three ability-effect levels from All to Minimum, and the hotkey
 * actions, which end with eight numbered player entries.
 */
namespace BrineTix
{
    public enum AbilityEffects
    {
        All,
        UltimatesOnly,
        Minimum
    }

    public enum HotkeyAction
    {
        Guild,
        Backpack,
        Camera,
        Damage,
        Ready,
        TavernRefresh,
        HeroBook,
        Emotes,
        Pause,
        SpeedUp,
        SpeedDown,
        /// <summary>
        /// Player1 to Player8 follow each other, so entry n is Player1 plus n − 1.
        /// </summary>
        Player1,
        Player2,
        Player3,
        Player4,
        Player5,
        Player6,
        Player7,
        Player8
    }
}
