/*
 * Declares two menu enums: MenuSymbol lists menu sections, currencies and other symbols, and
 * SettingsPlace lists five contexts, from login to shop.
 */
namespace BrineTix.UI
{
    /// <summary>
    /// Members have no explicit values, so each one's number is its position. Inserting a member
    /// mid-list renumbers every later member wherever these are stored as integers.
    /// </summary>
    public enum MenuSymbol
    {
        Home,
        Profile,
        Collection,
        Shop,
        Pass,
        Tasks,
        Achievements,
        Codex,
        Tournament,
        Mail,
        Notifications,
        Friends,
        Settings,
        Coin,
        Crystal,
        Plus,
        Swords,
        RiftEvent,
        Season,
        Lock,
        Download,
        Globe,
        Tap,
        Speaker,
        Music,
        Helmet,
        Emote,
        Chat,
        Graphics,
        Gauge,
        Speed,
        Hourglass,
        Tutorial,
        Skins,
        Cosmetics,
        Resources,
        Wave,
        Alliance,
        Star,
        Calendar,
        Sun,
        Medal,
        Gift,
        Premium,
        Chest,
        Wind,
        RiftPulse
    }

    /// <summary>
    /// Like MenuSymbol, numbered by position: Login is 0 and Shop is 4.
    /// </summary>
    public enum SettingsPlace
    {
        Login,
        Menu,
        Training,
        OnlineMatch,
        Shop
    }
}
