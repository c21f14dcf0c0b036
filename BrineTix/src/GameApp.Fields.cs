/*
 * Holds the fields and constants of the GameApp MonoBehaviour, kept in one part of a partial class
 * so that every other part reads and writes them directly. The instance state is mostly
 * dictionaries and sets keyed by int or string identifiers, plus scroll positions, cached display
 * values and selections that start at -1 or an empty string. The nested sealed classes are plain
 * field bags, each grouping the UI references and timers for one badge, row, flight or bubble.
 * Static readonly colors are built once when the type initializes and are shared by every
 * instance. The alias on Random selects UnityEngine.Random, because both System and UnityEngine
 * declare that name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BrineTix.Core;
using Random = UnityEngine.Random;

namespace BrineTix
{
public sealed partial class GameApp : MonoBehaviour
{
    /// <summary>
    /// Static with a private setter, so one value is shared across all GameApp instances: any code
    /// can read it, but only this class can assign it. It starts at -1, which no non-negative
    /// duration can equal.
    /// </summary>
    public static double ContentCheckSeconds { get; private set; } = -1;
    /// <summary>
    /// readonly only stops the dictionary from being reassigned; its entries can still be added and
    /// removed.
    /// </summary>
    private readonly Dictionary<int, AbyssVisual> abyssViews = new Dictionary<int, AbyssVisual>();
    private float bookAllianceScroll = 1f;
    /// <summary>
    /// Color32 channels are bytes that convert implicitly to Color by dividing by 255, so 0xFF
    /// becomes 1 and 0xAA (170) becomes about 0.667.
    /// </summary>
    static readonly Color MarkAmber = new Color32(0xFF, 0xAA, 0x40, 0xFF);
    static readonly Color MarkGrey = new Color32(0x80, 0x8C, 0x96, 0xFF);
    /// <summary>
    /// An alpha of 0xF0 (240) converts to about 0.94, so both tile gradient colors are slightly
    /// translucent.
    /// </summary>
    static readonly Color TileTop = new Color32(0x18, 0x22, 0x37, 0xF0);
    static readonly Color TileBottom = new Color32(0x0C, 0x13, 0x22, 0xF0);
    /// <summary>
    /// Static, so one cache is shared by all instances and outlives any single GameApp. Keys
    /// compare by Texture object identity, so two distinct textures with identical pixels get
    /// separate entries.
    /// </summary>
    static readonly Dictionary<Texture, Texture2D> greyTextures = new Dictionary<Texture, Texture2D>();
    /// <summary>
    /// The three-argument Color constructor sets alpha to 1, so these colors are fully opaque.
    /// </summary>
    public static readonly Color PlagueDrop = new Color(0.45f, 0.92f, 0.28f);
    public static readonly Color ElionBloom = new Color(0.25f, 1f, 0.55f);
    /// <summary>
    /// Starts as an empty string, not null, like the other string fields here, so it can be
    /// compared or measured without a null check.
    /// </summary>
    string allianceTip = "";
    float allianceScroll = 1f;
    readonly Dictionary<string, RectTransform> panelTiles = new Dictionary<string, RectTransform>();
    readonly Dictionary<string, RectTransform> cardTiles = new Dictionary<string, RectTransform>();
    string destroyerTileCount = "";
    int reactionWave = -1;
    /// <summary>
    /// The values are unnamed tuples, so reads and writes go through Item1 and Item2.
    /// </summary>
    readonly Dictionary<int, (float, float)> enemyHealth = new Dictionary<int, (float, float)>();
    /// <summary>
    /// Adding an id that is already in a HashSet leaves the set unchanged and returns false, so
    /// each hero uid appears at most once.
    /// </summary>
    readonly HashSet<int> maxStarHeroes = new HashSet<int>();
    readonly HashSet<int> seenUltimates = new HashSet<int>();
    readonly HashSet<int> liveUltimates = new HashSet<int>();
    string ultimatePlayer = "";
    /// <summary>
    /// Three separate strings declared in one statement, all starting empty.
    /// </summary>
    string augmentChoiceId = "", augmentBuiltKey = "", augmentPickId = "";
    bool augmentExpanded = true;
    int augmentParam = -1, augmentTimerShown = -1;
    /// <summary>
    /// Px has to be static to be called from a static initializer. Its result is fixed once, when
    /// the type initializes.
    /// </summary>
    static readonly float AugmentTop = Px(172);
    static readonly Color AugmentLightEdge = new Color(0.8f, 0.86f, 0.95f, 0.9f);
    static readonly Color AugmentGoldEdge = new Color(0.9f, 0.74f, 0.42f, 0.95f);
    static readonly Color AugmentTileEdge = new Color(0.55f, 0.66f, 0.78f, 0.5f);
    static readonly Color AugmentDim = new Color(0.56f, 0.58f, 0.62f);
    static readonly Color OrderIn = new Color32(0x46, 0xC4, 0x6C, 0xFF);
    static readonly Color OrderOut = new Color32(0xEE, 0x70, 0x28, 0xFF);
    static readonly Color OrderOff = new Color32(0xDE, 0x40, 0x40, 0xFF);
    static readonly Color BadgeInk = new Color32(0x08, 0x10, 0x1A, 0xF0);
    static readonly Color SurfaceTop = new Color32(0x0F, 0x16, 0x26, 0xFC);
    static readonly Color SurfaceBottom = new Color32(0x07, 0x0C, 0x18, 0xFC);
    static readonly Color SurfaceLine = new Color32(0xC4, 0xA6, 0x68, 0x96);
    static readonly Color SurfaceLineFaint = new Color32(0xC4, 0xA6, 0x68, 0x3C);
    /// <summary>
    /// WorldArt.Hex runs once for each of these fields during type initialization and is not called
    /// again.
    /// </summary>
    static readonly Color BenchWindowTop = WorldArt.Hex("1e3a48");
    static readonly Color BenchWindowBottom = WorldArt.Hex("0b1a24");
    /// <summary>
    /// An alpha of 0.86 lets about 14 percent of whatever lies beneath show through under normal
    /// alpha blending.
    /// </summary>
    static readonly Color Overlay = new Color(0.024f, 0.047f, 0.094f, 0.86f);
    public static readonly Color NeutralStars = new Color(1f, 0.93f, 0.62f);
    static readonly Color SpentEmote = new Color(0.32f, 0.32f, 0.36f);
    static readonly Color BookLine = new Color32(0x40, 0x51, 0x68, 0xFF);
    static readonly Color BookGold = new Color32(0xE0, 0xC1, 0x77, 0xFF);
    static readonly Color BookWhite = new Color32(0xE5, 0xEC, 0xED, 0xFF);
    static readonly Color BookMuted = new Color32(0x9E, 0xB7, 0xC0, 0xFF);
    static readonly Color BookPanel = new Color32(0x08, 0x11, 0x20, 0xFF);
    static readonly Color BookSelected = new Color32(0x26, 0x26, 0x1F, 0xFF);
    static readonly Color CardLine = new Color(0.69f, 0.58f, 0.36f, 0.4f);
    static readonly Color CardSilver = new Color(0.7f, 0.81f, 0.84f);
    int bookStars = 1;
    int bookAllianceRace = -1;
    readonly HashSet<int> bookRaces = new HashSet<int>();
    float bookHeroScroll = 1f, bookInfoScroll = 1f;
    /// <summary>
    /// A mutable public static field, so assigning it from anywhere changes the layout choice for
    /// every GameApp at once. It starts at variant A.
    /// </summary>
    public static HeroBuffLayoutVariant HeroBuffLayout = HeroBuffLayoutVariant.A;
    string heroBuffView = "";
    int heroAbilityView = -1;
    static readonly Color DimStar = new Color32(0x2C, 0x36, 0x4C, 0xFF);
    string groupSearch = "";
    string lastServedSearch = "";
    string heldGroupNotice = "";
    string relicTipPlayer = "";
    static readonly Color HintGround = new Color(0.016f, 0.039f, 0.086f, 0.82f);
    static readonly Color HintEdge = new Color(0.9f, 0.76f, 0.46f, 0.55f);
    static readonly Color HintInk = new Color(0.95f, 0.92f, 0.84f, 0.92f);
    /// <summary>
    /// Groups the serialized fields below under this header in the Inspector. Values saved on the
    /// component override these initializers, and Min(0) stops the gap from being set below zero
    /// there.
    /// </summary>
    [Header("Индикаторы героев")]
    [SerializeField, Min(0)] float heroIndicatorGap = 8f;
    /// <summary>
    /// Has no Min attribute, so either component can be given any value in the Inspector.
    /// </summary>
    [SerializeField] Vector2 ultimateChargeSize = new Vector2(44, 5);
    readonly Dictionary<int, HeroStarBadge> heroStarBadges = new Dictionary<int, HeroStarBadge>();
    readonly HashSet<int> visibleStarHeroes = new HashSet<int>();
    readonly List<int> removedStarHeroes = new List<int>();
    readonly List<Rect> placedStarBadges = new List<Rect>();
    public static readonly Color SkollEclipse = new Color(0.56f, 0.26f, 1f);
    static readonly Color PairTint = new Color32(0xD6, 0xBA, 0x78, 0xFF);
    static readonly Color MightyEdgeTop = new Color32(0x80, 0x40, 0xC4, 0xFF);
    static readonly Color MightyEdgeBottom = new Color32(0x3A, 0x18, 0x68, 0xFF);
    static readonly Color PingGreen = WorldArt.Hex("7fdc8a");
    static readonly Color PingYellow = WorldArt.Hex("f0cd5a");
    static readonly Color PingRed = WorldArt.Hex("ff6a5c");
    int laterHintEnemy = -1, laterHintHp = -1;
    string laterHintMatch = "";
    string homeStatusKey = "";
    bool entryGate = true;
    string matchId = "";
    readonly HashSet<int> bookItemQualities = new HashSet<int>();
    float bookItemScroll = 1f, bookItemInfoScroll = 1f;
    readonly Dictionary<int, GameObject> heroLightSpots = new Dictionary<int, GameObject>();
    readonly Dictionary<int, GameObject> heroGroundShades = new Dictionary<int, GameObject>();
    readonly List<LootFlight> lootFlights = new List<LootFlight>();
    readonly StringBuilder bootStages = new StringBuilder();
    string balanceRetryKind = "";
    string battleMaintenanceNoted = "";
    float bookAllianceListScroll = 1f;
    string myAugmentsKey = "";
    int topAugmentsCountShown = -1, topAugmentsSecondsShown = -1;
    string pingBattle = "";
    float pingArmedAt = -100f;
    static readonly Color CellAllowed = new Color(0.55f, 0.95f, 0.62f, 0.75f);
    static readonly Color CellAllowedHover = new Color(0.78f, 1f, 0.8f, 1f);
    static readonly Color CellRefused = new Color(1f, 0.42f, 0.36f, 0.7f);
    static readonly Color CellRefusedHover = new Color(1f, 0.55f, 0.48f, 0.95f);
    /// <summary>
    /// Array.Empty returns a non-null, zero-length array, so Length checks and foreach work before
    /// any slots are assigned.
    /// </summary>
    Renderer[] placementSlots = Array.Empty<Renderer>();
    int hoveredSlot = -1;
    string viewedPlayerId = "";
    readonly Dictionary<string, PlayerRow> playerRows = new Dictionary<string, PlayerRow>();
    string trainingOwner = "";
    int rangeHeroUid = -1;
    float placeFinalSince = -1f;
    int rosterHero = -1, rosterItem = -1, rosterFinger = -1;
    readonly HashSet<int> interfaceFingers = new HashSet<int>();
    readonly HashSet<int> liveFingers = new HashSet<int>();
    readonly Dictionary<string, RectTransform> guildBadges = new Dictionary<string, RectTransform>();
    string guildTip = "", guildTipBadge = "";
    /// <summary>
    /// Float division, evaluated once at type initialization. A TavernSize.y of 241 gives a scale
    /// of 2, and a height of zero yields infinity rather than throwing an exception.
    /// </summary>
    static readonly float TavernArtScale = 482f / HeroArtworkLayout.TavernSize.y;
    /// <summary>
    /// The three tavern arrays all have length 3, so any index from 0 to 2 is valid in each of
    /// them.
    /// </summary>
    readonly Button[] tavernBuyButtons = new Button[3];
    int tavernGoldShown = -1;
    readonly string[] tavernPendingOffer = new string[3];
    readonly float[] tavernPendingUntil = new float[3];
    readonly List<RectTransform> hpFollowers = new List<RectTransform>();
    static readonly Color Cream = WorldArt.Hex("f3ead6");
    static readonly Color BarDivider = new Color32(0xC4, 0xA6, 0x68, 0x5A);
    readonly Dictionary<int, bool> treasurerUids = new Dictionary<int, bool>();
    readonly HashSet<int> treasurerAnnounced = new HashSet<int>();
    readonly Dictionary<int, TreasurerBadge> treasurerBadges = new Dictionary<int, TreasurerBadge>();
    readonly HashSet<int> visibleTreasurers = new HashSet<int>();
    readonly List<int> removedTreasurers = new List<int>();
    static readonly Color TreasurerGold = WorldArt.Hex("ffcf4a");
    static readonly Color TreasurerViolet = WorldArt.Hex("a05cf0");
    int riftCounterShown = -1;
    float riftCounterPulse = -1f;
    float riftCounterRolled = -1f;
    readonly List<RiftCoinFlight> riftCoinFlights = new List<RiftCoinFlight>();
    readonly List<TreasurerReveal> treasurerReveals = new List<TreasurerReveal>();
    readonly Dictionary<int, int> treasurerQuartersShown = new Dictionary<int, int>();
    readonly HashSet<int> treasurerSacked = new HashSet<int>();
    string treasurerPlateKey = "";
    /// <summary>
    /// Four-element buffer, the length that Unity's RectTransform.GetWorldCorners requires.
    /// </summary>
    readonly Vector3[] treasurerCorners = new Vector3[4];
    /// <summary>
    /// Non-null and empty from the start, like placementSlots.
    /// </summary>
    int[] tutorialCells = Array.Empty<int>();
    int tutorialCell = -1;
    int tutorialMoveCell = -1, tutorialMiraFrom = -1;
    readonly List<TutorialGlow> tutorialGlows = new List<TutorialGlow>();
    static readonly Color TutorialNavy = WorldArt.Hex("0b1b26");
    /// <summary>
    /// Passes the same hex string as Cream.
    /// </summary>
    static readonly Color TutorialCream = WorldArt.Hex("f3ead6");
    readonly Dictionary<int, int> minionSides = new Dictionary<int, int>();
    readonly List<MinionStrikeView> strikers = new List<MinionStrikeView>();
    readonly Dictionary<int, float> minionClock = new Dictionary<int, float>();
    readonly Dictionary<int, int> minionFired = new Dictionary<int, int>();
    float augmentPickAt = -100f;
    int backpackSelectedHero = -1, backpackSelectedIndex = -1, backpackSelectedOrder = -1;
    readonly Dictionary<string, Sprite> battleSprites = new Dictionary<string, Sprite>();
    /// <summary>
    /// Nested classes are private unless marked otherwise, so these view types are visible only
    /// inside GameApp.
    /// </summary>
    sealed class BackpackEntry
    {
        public string id;
        /// <summary>
        /// The three int defaults of -1 are declared in one statement; id starts null, not empty.
        /// </summary>
        public int index = -1, owner = -1, order = -1;
    }
    int openAlliance = -1;
    readonly BattleNoticeBoard notices = new BattleNoticeBoard();
    string noticeStatusShown = "", noticeToastShown = "";
    readonly List<Rect> noticeObstacles = new List<Rect>();
    /// <summary>
    /// Same four-corner buffer shape as treasurerCorners.
    /// </summary>
    readonly Vector3[] noticeCorners = new Vector3[4];
    readonly Dictionary<int, BossBadge> bossBadges = new Dictionary<int, BossBadge>();
    readonly HashSet<int> visibleBosses = new HashSet<int>();
    readonly List<int> removedBosses = new List<int>();
    /// <summary>
    /// RaycastResult is the element type that EventSystem.RaycastAll fills. readonly keeps the same
    /// list instance for the component's lifetime.
    /// </summary>
    readonly List<RaycastResult> interfaceHits = new List<RaycastResult>();
    /// <summary>
    /// Created eagerly, so the field is non-null from construction. The initializer sets version to
    /// 2, while topDown keeps the bool default of false.
    /// </summary>
    SavedCamera savedCamera = new SavedCamera { version = 2 };
    /// <summary>
    /// Named tuple elements let callers read color, roots and born by name instead of Item1 to
    /// Item3.
    /// </summary>
    readonly Dictionary<int, (Color color, bool roots, float born)> stopSources = new Dictionary<int, (Color color, bool roots, float born)>();
    /// <summary>
    /// Each value holds a delegate, and a stored Func&lt;bool&gt; keeps the objects it captured
    /// alive for as long as the entry stays in the dictionary.
    /// </summary>
    readonly Dictionary<int, (Func<bool> landed, float until)> markHolds = new Dictionary<int, (Func<bool> landed, float until)>();
    sealed class BossBadge
    {
        public RectTransform rect; public Image fill;
    }
    /// <summary>
    /// Serializable lets Unity's serializer write the public fields of SavedCamera.
    /// </summary>
    [Serializable]
    sealed class SavedCamera
    {
        public int version;
        public bool topDown;
    }
    sealed class DamageArrowView
    {
        public RectTransform root;
        public HeroPanelIcon vector;
        public RawImage single, upper, lower;
        public float picture;
    }
    sealed class DamageTabView
    {
        public Button button;
        public Graphic normal, selected;
        public Text caption;
        /// <summary>
        /// A nullable bool gives three states: null is distinct from false, so a tab that was never
        /// set can be told apart from one explicitly set inactive.
        /// </summary>
        public bool? active;
    }
    sealed class DamageRowView
    {
        public RectTransform root, portrait;
        public Text name, location, amount;
        public GameObject[] stars;
        public string heroId;
    }
    sealed class HeroStarBadge
    {
        public RectTransform rect, charge, chargeFill;
        /// <summary>
        /// readonly fixes the array reference, not its contents: the four slots start null and can
        /// be filled in later.
        /// </summary>
        public readonly GameObject[] stars = new GameObject[4];
    }
    sealed class PlayerRow
    {
        public RectTransform rect;
        public Text name, hp, guild;
        public CanvasGroup group;
        public RawImage portrait, frame;
        public HeroCardSurface portraitMask;
        public string avatarId, frameId, objectId;
        public GameObject eliminated, focus, you, opponent, opponentPip;
        public RectTransform hint;
        public string hintCaption;
        public GameObject guardianShield;
        public Text guardianLevel;
        public RawImage relic;
        public string relicId;
    }
    sealed class LootFlight
    {
        public RectTransform icon;
        public Vector2 origin;
        public float elapsed;
    }
    sealed class TreasurerBadge
    {
        public RectTransform rect;
        /// <summary>
        /// As with the star array, the four Image slots start null and are assigned after
        /// construction.
        /// </summary>
        public readonly Image[] parts = new Image[4];
    }
    sealed class RiftCoinFlight
    {
        public RectTransform icon;
        public Vector2 origin, burst;
        public float elapsed, delay;
    }
    sealed class TreasurerReveal
    {
        public RectTransform rect;
        public CanvasGroup group;
        public Vector2 origin;
        public float age, seconds, rise, pop;
        public bool flash;
    }
    /// <summary>
    /// Unlike most collections here, these three fields are not readonly, so each can be replaced
    /// with a new instance.
    /// </summary>
    Dictionary<int, ActorView> actors = new Dictionary<int, ActorView>();
    Dictionary<int, GameObject> orbs = new Dictionary<int, GameObject>();
    HashSet<int> effects = new HashSet<int>();
    readonly Dictionary<string, Texture> portraits = new Dictionary<string, Texture>();
    /// <summary>
    /// Another four-corner buffer, sized for GetWorldCorners.
    /// </summary>
    readonly Vector3[] emoteCorners = new Vector3[4];
    sealed class EmoteStrip
    {
        public int side;
        public string key = "";
        public RectTransform rect;
    }
    /// <summary>
    /// Exactly two strips, created with side -1 and side 1; each one's key starts empty.
    /// </summary>
    readonly EmoteStrip[] emoteStrips = { new EmoteStrip { side = -1 }, new EmoteStrip { side = 1 } };
    readonly Dictionary<string, EmoteBubble> battleEmoteBubbles = new Dictionary<string, EmoteBubble>();
    sealed class EmoteBubble
    {
        public RectTransform rect, pointer;
        public string sender, id;
        public float expires;
    }
    int battleEmoteWave = -1;
    readonly List<string> expiredEmotes = new List<string>();
    /// <summary>
    /// The three emote arrays have length 4, and battleEmoteAvailable starts with every entry
    /// false.
    /// </summary>
    readonly Button[] battleEmoteButtons = new Button[4];
    readonly bool[] battleEmoteAvailable = new bool[4];
    readonly RawImage[] battleEmoteArt = new RawImage[4];
    /// <summary>
    /// Two separate lists declared in one statement; they do not share storage.
    /// </summary>
    readonly List<EmoteBubble> hiddenAbove = new List<EmoteBubble>(), hiddenBelow = new List<EmoteBubble>();
    readonly Dictionary<int, GroundFireVisual> groundZoneViews = new Dictionary<int, GroundFireVisual>();
    /// <summary>
    /// Five strings declared together: playerId starts as the literal "you", and the other four
    /// start empty.
    /// </summary>
    string playerId = "you", roomCode = "", token = "", server = "", notice = "";
    bool home = true;
    int selected = -1;
    string uiKey = "";
    int selectedItem = -1, movingUid = -1, inventoryChoiceIndex = -1;
    float linkLostSince = -1f;
    float sessionSavedAt = -100f;
    string battleMode = "", sessionToken = "";
    int codexRace = -1;
    int trainingPlayerCount = 2;
    BotDifficulty trainingBotDifficulty = BotDifficulty.Medium;
    /// <summary>
    /// Static palette colors built from WorldArt.Hex at type initialization and shared by every
    /// instance.
    /// </summary>
    static readonly Color Panel = WorldArt.Hex("121a2b");
    static readonly Color Gold = WorldArt.Hex("e8c782");
    static readonly Color White = WorldArt.Hex("f0f0df");
    static readonly Color Muted = WorldArt.Hex("a9bec3");
    static readonly Color Ink = WorldArt.Hex("10252e");
}
}
