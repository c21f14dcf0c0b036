/*
 * Keeps abyss zone visuals in step with the simulation. Each sync pass reuses or creates one
 * AbyssVisual per abyss zone uid, feeds it the zone, the current map and the simulation time, and
 * passes views whose zone has gone to Finish. ThrowAbyss spawns a sphere with its collider
 * removed, shares one lazily built static material across all orbs, and launches it from an actor
 * toward an effect's target point. SyncAbyssHeld turns an enemy's held state into an overlay, but
 * only while ultimate effects are enabled. The hero book helpers turn race balance data into
 * localized alliance text and percentages, and store a new selection before re-rendering the book.
 * The remaining declarations hold the shared state, layout constants and interface references of
 * this partial class, grouped under section comments.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using BrineTix.Core;
using BrineTix.Localization;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Localization.Settings;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnitySceneManagement = UnityEngine.SceneManagement;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        float searchPenaltyUntil;

        /// <summary>
        /// Static, so one material is shared by every orb from every GameApp instance; ThrowAbyss
        /// builds it on first use and reuses it after that.
        /// </summary>
        static Material abyssOrbMaterial;

        /// <summary>
        /// Runs as a mark-and-sweep over the abyss view map. Every abyss zone of the player marks
        /// its uid as live and gets a view, reused or newly made, which is then sampled. Any view
        /// whose uid was not marked is then removed and finished. Example: views exist for uids 4
        /// and 7 and the player now has only zone 7; view 7 is sampled and view 4 is removed and
        /// finished.
        /// </summary>
        void SyncAbyssZones(Player player, float simulationTime)
        {
            // Rebuilt on every call, so a uid stays live only while the player's zone list still
            // holds an abyss zone with that uid in this pass.
            var live = new HashSet<int>();
            foreach (var zone in player.zones.Where(z => z.abyss))
            {
                live.Add(zone.uid);
                // The Unity bool check also catches a view whose GameObject was destroyed but
                // whose entry is still in the map, and replaces it instead of sampling a dead
                // component.
                if (!abyssViews.TryGetValue(zone.uid, out var view) || !view)
                {
                    var go = new GameObject("Skoll abyss • " + zone.uid);
                    // Passing false keeps the new object's local transform as it is, so it is
                    // placed relative to the world root.
                    go.transform.SetParent(world, false);
                    view = go.AddComponent<AbyssVisual>();
                    abyssViews[zone.uid] = view;
                    // The audio callbacks are set only when a view is created, so a reused view
                    // keeps the handlers it already has.
                    view.Landed = () => GameAudio.Play("abyss_hum");
                    view.Blasted = () => GameAudio.Play("abyss_boom");
                }
                // Sampling happens on every pass for every live zone, not only on creation, so the
                // view follows the zone as simulationTime advances.
                view.Sample(zone, Catalog.Maps[mapIndex], simulationTime);
            }
            // ToArray snapshots the stale keys first, because removing entries while enumerating
            // the dictionary's Keys would throw.
            foreach (var gone in abyssViews.Keys.Where(id => !live.Contains(id)).ToArray())
            {
                var view = abyssViews[gone];
                abyssViews.Remove(gone);
                // The entry is dropped from the map before Finish is called, so a later pass
                // cannot sample or finish the same view twice. The null check skips views that
                // were already destroyed.
                if (view) view.Finish();
            }
        }

        /// <summary>
        /// Unlike the sweep in SyncAbyssZones, this destroys every view at once without calling
        /// Finish, and then empties the map so the next sync starts from nothing.
        /// </summary>
        void ResetAbyssZones()
        {
            foreach (var view in abyssViews.Values) if (view) Destroy(view.gameObject);
            abyssViews.Clear();
        }

        /// <summary>
        /// Builds a throwaway orb and gives its motion to AbyssThrow. The fourth Launch argument is
        /// fx.duration minus a.flightSeconds, floored at zero. The fifth is a.flightSeconds,
        /// floored at 0.05. Example: a duration of 1.2 with a flight of 0.5 gives 0.7 and 0.5; a
        /// duration of 0.3 with a flight of 0.5 gives 0 and 0.5; a flight of 0 becomes 0.05.
        /// </summary>
        void ThrowAbyss(ActorView actor, Effect fx, AbilityConfig a)
        {
            // Returning before CreatePrimitive means a missing or destroyed actor leaves no orphan
            // orb in the scene.
            if (!actor) return;
            var orb = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            orb.name = "Skoll abyss orb";
            // A primitive sphere comes with a collider. Destroying it leaves the orb purely
            // visual, so it takes no part in physics.
            Destroy(orb.GetComponent<Collider>());
            // True keeps the orb's world position when it is reparented. If world is null, the orb
            // stays at the scene root.
            if (world) orb.transform.SetParent(world, true);
            orb.transform.localScale = Vector3.one * 0.3f;
            if (!abyssOrbMaterial)
            {
                // Tries the project shader first and falls back to the render pipeline's unlit
                // shader by name only when the resource fails to load.
                var shader = Resources.Load<Shader>("Effects/AbyssOrb");
                abyssOrbMaterial = new Material(shader ? shader : Shader.Find("Universal Render Pipeline/Unlit")) { name = "Abyss orb" };
            }
            var renderer = orb.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = abyssOrbMaterial;
            // Shadow casting and receiving are both switched off for the orb.
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            orb.AddComponent<AbyssThrow>().Launch(actor.transform, actor.visualHeight,
                WorldArt.V(fx.to, 0.3f), Mathf.Max(0f, fx.duration - a.flightSeconds), Mathf.Max(0.05f, a.flightSeconds));
        }

        /// <summary>
        /// When the preference is off, Apply is not called at all, so the actor's held overlay is
        /// left as it was. When it is on, the flag is true only if the enemy has a nonzero heldBy
        /// and hp above zero.
        /// </summary>
        static void SyncAbyssHeld(ActorView actor, Enemy e)
        {
            if (BattlePreferences.UltimateEffects) AbyssHeldView.Apply(actor, e.heldBy != 0 && e.hp > 0f);
        }
        /// <summary>
        /// Returns RaceShown's return value and discards its out value.
        /// </summary>
        static int RaceStep(Player p, int race)
        {
            return p.RaceShown(race, out _);
        }

        /// <summary>
        /// Gives 0 on the home screen or when no player is being viewed. Otherwise it gives the
        /// viewed player's shown count for that race.
        /// </summary>
        int BookRaceCount(int race) => home || ViewedPlayer == null ? 0 : RaceStep(ViewedPlayer, race);

        /// <summary>
        /// Picks text by the race's bonusType. The four known types each have a short and a long
        /// key. For any other type, shortName is ignored and the race's own localized bonus
        /// description is used, with bonusDescription as its fallback text. The wounded long form
        /// and the fallback both get the low-health threshold as a percent. Example: 0.35 becomes
        /// "35%" and 0.125 becomes "12.5%", because the format keeps at most two decimals.
        /// </summary>
        string BookAllianceEffect(int race, bool shortName = false)
        {
            var r = Balance.Data.races[race];
            return r.bonusType switch
            {
                "attackSpeed" => shortName
                    ? RiftText.Get("content.ui.speed")
                    : RiftText.Get("content.book.effect.speed"),
                "damage" => shortName
                    ? RiftText.Get("content.ui.damage_increase")
                    : RiftText.Get("content.book.effect.damage"),
                "lowHealthDamage" => shortName
                    ? RiftText.Get("content.ui.wounded_damage")
                    : RiftText.Get("content.book.effect.wounded", (r.lowHealthThreshold * 100f).ToString("0.##", CardCulture) + "%"),
                "doubleAttack" => shortName
                    ? RiftText.Get("content.ui.double_attacks")
                    : RiftText.Get("content.book.effect.double"),
                _ => RiftText.Content("race." + r.id, "bonus_description", r.bonusDescription,
                    (r.lowHealthThreshold * 100f).ToString("0.##", CardCulture) + "%"),
            };
        }

        /// <summary>
        /// Formats the tier's bonus as a percent with up to two decimals, and tier must be a valid
        /// index into bonuses. Example: 0.25 gives "+25%". For doubleAttack the plus sign is left
        /// off, so 0.3 gives "30%".
        /// </summary>
        string BookAlliancePercent(int race, int tier)
        {
            var r = Balance.Data.races[race];
            return (r.bonusType == "doubleAttack" ? "" : "+") + (r.bonuses[tier] * 100f).ToString("0.##", CardCulture) + "%";
        }

        /// <summary>
        /// All selection state is written before RenderHeroBook runs, so the render sees the new
        /// race with the mark kind reset to 0 and the alliance scroll back at 1.
        /// </summary>
        void SelectBookAlliance(int race)
        {
            bookAllianceRace = race;
            bookMarkKind = 0;
            bookAllianceScroll = 1f;
            RenderHeroBook();
        }

        /// <summary>
        /// Like SelectBookAlliance, this stores the selection and resets the alliance scroll to 1
        /// before re-rendering, but it leaves bookAllianceRace unchanged.
        /// </summary>
        void SelectBookMark(int kind, int index)
        {
            bookMarkKind = kind;
            bookMarkIndex = index;
            bookAllianceScroll = 1f;
            RenderHeroBook();
        }

        Simulation simulation;
        Match state;
        OnlineClient network;
        AccountClient account;
        GameObject homeBackdrop;
        LoginScreenController loginScreen;
        HomeScreenController mainScreen;
        Camera camera3d;
        Transform world;
        Canvas canvas;
        RectTransform ui;
        GameObject modal;
        bool tavernOpen;
        bool inventoryOpen;
        bool started;
        bool online;

        bool contentCheckStarted;
        Stopwatch contentCheckClock;

        float noticeUntil;
        int mapIndex;
        int targetSlot;
        bool targetBench;
        float accumulator;
        float refresh;
        float nextReconnect;
        Font font;

        //Profile battle
        bool trainingWithAI;
        int queuedFormat;
        bool cancelPending;
        float queueCancelDeadline;   // earliest moment a cancel is believed
        /// <summary>
        /// Three seconds, the span that the queue cancel timing in this section is expressed in.
        /// </summary>
        const float QueueCancelSeconds = 3f;

        bool queuedCasual;
        bool queueHeard;
        float queueHeardAt;
        int rankedPlayers;           // last online count for the rank queue
        bool heartbeatLate;
        bool searchCancelledInBackground;
        bool backgroundNoticePending;
        bool rearmCancel;
        bool rearmHeartbeat;
        int matchSeats;
        int matchAccepted;
        float matchDeadline;
        bool matchMine;
        ProfileMatch battleResult;
        bool wasSearching;

        /// <summary>
        /// Half a second, a cap expressed in the same seconds as the training clock.
        /// </summary>
        const float MaxTrainingCatchUp = 0.5f;

        //Link monitoring
        float lastStateAt;                      //last full state from host
        bool linkSilent;
        float linkNudgeUntil;
        bool resumePending;                     //unfinished match offered
        bool resumeFromMenu;                    //user entered the resume flow; never auto-rejoin
        int inventoryChoicePage;
        bool opponentsOpen;
        bool exitOpen;
        /// <summary>
        /// Four seconds, the window named by the comment above; LinkSilenceSeconds is shorter than
        /// ResumeRetrySeconds (10) and SessionSaveSeconds (5).
        /// </summary>
        const float LinkSilenceSeconds = 4f;    //no state this long = link silent
        const float ResumeRetrySeconds = 10f;
        const float SessionSaveSeconds = 5f;
        const float HintHeight = 22f;
        const int HintFont = 15;

        //Hero Book
        int bookTab;
        int bookSort;
        string bookHero;
        string bookItem;
        bool bookPointerHeld;
        int bookMarkKind;
        int bookMarkIndex;
        const float BookSectionHeight = 58f;

        const string MatchDepthArt = "MatchDepth/";

        const float TreasurerBarPart = 22f;
        const float TreasurerBarGap = 3f;
        const float TreasurerBarHeight = 9f;
        const float TreasurerPlateSeconds = 1.8f;
        UnityEngine.UI.Text riftCounterValue;
        UnityEngine.UI.RawImage riftCounterIcon;
        const float RiftCounterIcon = 28f;
        const float RiftCounterGap = 6f;
        const float RiftCounterDivider = 12f;
        const float RiftCoinSize = 26f;          // the flying coin
        const float RiftCoinFlightSeconds = 0.8f;
        const string RiftCoinPicture = "UI/Home/rift-coin";
        const string TreasurerPortraitPicture = "UI/Profile/avatar_treasurer";
        const float SackRevealSeconds = 1.1f;
        const float TreasurerFlashSeconds = 0.28f;
        const float JackpotFlashSeconds = 0.55f;
        bool treasurerSeen;
        RectTransform hudGuidePill;
        RectTransform treasurerBadgeLayer;
        RectTransform riftCoinLayer;
        RectTransform treasurerRevealLayer;
        RectTransform treasurerPlateLayer;
        RectTransform treasurerPlate;
        float treasurerPlateUntil;
        bool treasurerPlateGolden;

        Core.TrainingReplay profileTraining;
        bool trainingSaved;
        bool trainingAutoPaused;

        int balanceRetryPlayers;                       // last online count the retry used

        const float TavernCardInnerTop = 5f;
        const float TavernCardInnerHeight = 520f;
        const float TavernFadeTop = 265f;
        const float TavernArtTop = 43f;

        MatchProgressBlock matchProgress;
        const float SettlementGrace = 5f;
        const float ContentCheckWaitSeconds = 1.5f;
        const float ContentUpdateWaitSeconds = 4.5f;
        bool booted;
        GameObject bootScreen;
        Stopwatch bootClock;
        float bootStarted;
        RectTransform noticeLayer;
        RectTransform noticeStatusPill;

        string waveClockFitted;
        RectTransform noticeToastPill;

        bool cameraTopDown;
        bool suppressFieldTap;
        RectTransform bossIndicatorsLayer;
        UnityEngine.UI.Text cameraModeLabel;
        PointerEventData interfacePointer;
        EventSystem interfacePointerSystem;
        /// <summary>
        /// The current prefs key. The v1 key below is kept as a separate constant, so both names
        /// can be read.
        /// </summary>
        const string CameraPrefsKey = "rift.camera.v2";
        const string LegacyCameraPrefsKey = "rift.camera.v1";
        const string BattleCloseIcon = "battle-close";
        bool cameraSaveDirty;

        SettingsOverlay settingsOverlay;
        bool settingsOpen;

        const float BarHeight = 62f;
        UnityEngine.UI.Text goldValue;
        UnityEngine.UI.RawImage goldIcon;
        float goldRight;             // HUD cluster right edge from the last build
        int goldShown;
        UnityEngine.UI.Text hpValue;
        int hpShown;
        /// <summary>
        /// At 42 units the icon is smaller than its 96 by 96 hit area, which leaves 27 units of
        /// slack on each side when the two share a centre.
        /// </summary>
        public const float GuildBasketIcon = 42f;
        public const float GuildBasketHitWidth = 96f;
        public const float GuildBasketHitHeight = 96f;
        public const float GuildBasketDividerGap = 18f;
        const string GuildBasketPicture = "dock-shop";
        UnityEngine.UI.Text waveClock;
        const float WaveClockHeight = 34f;
        const float WaveClockMinWidth = 260f;
        /// <summary>
        /// The wave clock's width ranges from 260 to 440, and its font steps down from 24 to no
        /// lower than 18.
        /// </summary>
        const float WaveClockMaxWidth = 440f;
        const int WaveClockFont = 24;
        const int WaveClockMinFont = 18;

        bool interfaceMouseHeld;
        const float TouchSlopMillimetres = 2.5f;
        bool rosterPointerDown;
        bool rosterDragging;
        bool rosterStartedOnUI;
        bool rosterStartedOnButton;
        string rosterItemId;
        RectTransform dragGhost;
        Vector2 rosterStart;
        float ignoreRosterMouseUntil;

        /// <summary>
        /// Static, so one sprite instance is shared across all GameApp instances once it is
        /// assigned.
        /// </summary>
        static Sprite ownerCircle;

        const string TavernLockIcon = "tavern-lock";
        const string TavernUnlockIcon = "tavern-unlock";
        const string TavernRefreshIcon = "tavern-refresh";
        const string TavernUpgradeIcon = "tavern-upgrade";
        const string RarityGemIcon = "rarity-gem";
        const float GuildBadgeSize = 60f;
        const float GuildBadgeStep = 66f;
        const float GuildBadgeLeft = 18f;
        const float GuildBadgeTop = 58f;
        UnityEngine.UI.Text tavernGoldAmount;
        UnityEngine.UI.Button tavernRefreshButton;
        UnityEngine.UI.Button tavernUpgradeButton;
        bool tavernPadChosen;
        const float TavernPendingSeconds = 5f;

        // --------------------------------------------------------- battle shell

        const float GuardianColumnWidth = 520f;
        const float PlayerRelicSize = 44f;
        const float PlayerRelicTop = 72f;
        object guardianAnimKey;
        float guardianAnimStart;
        GuardianResultAnimator guardianAnimator;
        bool maxStarSeeded;

        /// <summary>
        /// Works out to 50 divided by 60, about 0.8333, so a measurement of 60 multiplied by this
        /// unit gives 50.
        /// </summary>
        const float MockupUnit = 50f / 60f;

        RectTransform myAugmentsWindow;
        const float MyAugmentsWidth = 820f;
        const float MyAugmentsPicture = 64f;
        const float MyAugmentsPad = 28f;
        const string AugmentBarArt = "MatchDepth/topbar-augments";

        RectTransform augmentLayer;

        RectTransform augmentWindow;
        UnityEngine.UI.Text augmentTimer;
        bool augmentDirty;
        int augmentTakenBefore;
        float augmentKeyAt;

        RectTransform backpackWindow;
        RectTransform backpackDetails;
        RectTransform backpackGhost;
        string backpackSelectedItem;
        BackpackEntry backpackDragged;
        bool backpackPointerHeld;
        float backpackHeroScroll;
        float backpackItemScroll;
        const string NoticeInfoIcon = "notice-info";
        bool firstHeroPlaced;
        bool backpackOpen;
        int alliancePage;
        RectTransform allianceTipView;
        bool allianceTipCard;
        RectTransform alliancePanel;
        bool alliancesCollapsed;
        UnityEngine.UI.Text destroyerTileText;
        UnityEngine.UI.Text destroyerTipText;
        UnityEngine.Color destroyerTileColor;

        const float MarkTilesTop = 256f;
        const float MarkTilesHeight = 50f;
        const float BookHeroMarksTop = 392f;
        const float BookHeroMarksHeight = 47f;
        RectTransform heroPanel;

        RectTransform heroStarsLayer;
        const float BuffRowCentre = 233f;
        const string BuffSummaryView = "all";
        RectTransform heroAbilityTooltip;
        const float AbilityTilesTop = 334f;
        const float AbilityTilesHeight = 104f;
        const float AbilityTilesCentre = 386f;
        bool heroItemDescription;

        UnityEngine.UI.Text bookMatchStatus;
        UnityEngine.UI.Text bookMatchPhase;
        UnityEngine.UI.Text bookMatchNotice;
        HeroCardSurface bookMatchDot;

        UnityEngine.UI.Text bookDestroyerNow;

        const float LaterHintSeconds = 6f;

        RectTransform lootLayer;
        RectTransform lootDestination;
        UnityEngine.UI.Image lootGlow;
        bool lootUnread;

        // ----------------------------------------------- notices
        const float NoticeHeight = 46f;
        const float NoticeGap = 10f;
        const string NoticeCheckIcon = "notice-check";

        // ------------------------------------------------- boss loot flight
        const float LootFlightSeconds = 0.85f;

        // ------------------------------------------------------- ping surface
        const int PingGood = 80;
        /// <summary>
        /// The two ping thresholds rise in order, 80 before 150.
        /// </summary>
        const int PingFair = 150;
        const float StallFlashSeconds = 1.5f;
        int battleStalls;
        float stallFlashUntil;
        const float PingTextRefresh = 0.25f;
        const float PingQuietAfterRearm = 1f;
        RectTransform pingLayer;
        UnityEngine.UI.Text pingText;
        float pingRefreshAt;
        Vector2 pingLaidFor;
        MaterialPropertyBlock slotProperties;

        // ------------------------------------------------------- damage meter
        bool damageOpen;
        bool damageWholeMatch;
        bool damageFromResult;
        bool damageSortPosition;
        bool damageSortAscending;
        int damagePage;
        RectTransform damagePanel;
        RectTransform damageContent;
        UnityEngine.UI.Text damageTotalLabel;
        UnityEngine.UI.Text damageScopeLabel;
        UnityEngine.UI.Text damagePageLabel;
        UnityEngine.UI.Text damagePositionLabel;
        UnityEngine.UI.Text damageSortLabel;
        UnityEngine.UI.Text damageEmptyLabel;
        UnityEngine.UI.Text damageUnavailableLabel;
        UnityEngine.UI.Button damagePrevious;
        UnityEngine.UI.Button damageNext;
        DamageArrowView damagePositionMark;
        DamageArrowView damageSortMark;
        DamageArrowView damagePreviousMark;
        DamageArrowView damageNextMark;
        DamageTabView damageWaveTab;
        DamageTabView damageMatchTab;
        DamageRowView[] damageRows;
        const string DamageArrowIcon = "damage-arrow";

        GameObject rangeRing;

        //Battle settlement
        bool resultOpen;
        bool finalResultShown;
        bool finalResultAcknowledged;
        bool eliminationAcknowledged;
        bool resultShownForSettled;
        bool resultSoundPlayed;
        const float ResultWindowWidth = 1120f;
        const float ResultWindowHeight = 800f;
        const float ResultRowsTop = 470f;
        const float ResultRowStep = 32f;
        const float ResultRowsTail = 40f;

        RectTransform topAugmentsButton;
        RectTransform topAugmentsGlow;
        RectTransform topAugmentsTimerPlate;     // the white pill behind the timer text
        UnityEngine.UI.Text topAugmentsCount;
        UnityEngine.UI.Text topAugmentsTimer;
        /// <summary>
        /// The top augments button uses the same 96 by 96 hit area and 42-unit icon as the guild
        /// basket constants.
        /// </summary>
        public const float TopAugmentsHitWidth = 96f;
        public const float TopAugmentsHitHeight = 96f;
        public const float TopAugmentsIcon = 42f;

        // --------------------------------------------------------- player list

        const float EmoteBubbleSize = 94f;
        const float EmoteStripHeight = 58f;
        const float EmoteCell = 48f;
        const float EmoteCellStep = 56f;
        const float EmoteStripCells = 52f;
        RectTransform battleEmoteLayer;
        RectTransform battleEmotePicker;
        RectTransform battleEmotePointer;
        GameObject battleEmoteDismiss;
        string[] battleEmoteSlots;
        float nextBattleEmote;
        int battleEmotesSent;

        RectTransform relicTip;
        RectTransform relicTipAnchor;

        const float GroupLeaveGrace = 3f;
        bool declining;
        int seenGroupResets;
        /// <summary>
        /// The only instance field here given an explicit initializer. Every other instance field
        /// starts at its type's default value until it is assigned.
        /// </summary>
        float groupLeaveAt = -1f;
        bool relicTipPlate;
        float relicTipHeight;
        const float RelicTipWidth = 390f;
        const float RelicTipPadding = 20f;

        RectTransform playersPanel;
        RectTransform playersViewport;
        RectTransform playersContent;
        UnityEngine.UI.Text playersTitle;
        UnityEngine.UI.ScrollRect playersScroll;
        float nextPlayersRefresh;
        /// <summary>
        /// Rows are 124 units tall in a 324-wide panel. The text edge at 296 and the badge edge at
        /// 300 both fall inside that width.
        /// </summary>
        const float PlayersWidth = 324f;
        const float PlayerRowHeight = 124f;
        const float PlayersTop = 130f;
        const float PlayersHeaderHeight = 60f;
        const float PlayerPortraitSize = 80f;
        const float PlayerPortraitFrameSize = 120f;
        const float PlayerTextRight = 296f;
        const float YouBadgeRight = 300f;
        const float YouBadgeMinWidth = 44f;
        const float YouBadgeMaxWidth = 64f;
        const float YouBadgePadding = 12f;

        Vector2 presentationSize;  // reapply only on size change
        Rect presentationSafeArea;
        bool presentationRebuildPending;
        internal const float InclinedCameraPitch = 45f;
        internal const float TopCameraPitch = 90f;

        BrineTix.Core.Simulation profileTrainingSimulation;

        // --------------------------------------------------------- tutorial
        public const int TutorialSteps = 33;
        const uint TutorialSeed = 20261006u;
        const int TutorialRewardCoins = 50;
        int tutorialStep;
        bool tutorialWatching;
        bool tutorialFromEntry;
        bool tutorialRewardedBefore;
        bool tutorialSkinOwnedBefore;
        bool tutorialAsking;
        bool tutorialPausedForDialog;
        bool tutorialFinishSent;
        float tutorialStepAt;
        const string TutorialOpponentId = "tutorial-ai";
        RectTransform tutorialRoot;
        RectTransform tutorialPlate;
        RectTransform tutorialDialog;
        RectTransform tutorialSkip;
        RectTransform tutorialFinger;
        TutorialShade tutorialShade;
        TutorialArrow tutorialArrow;
        UnityEngine.UI.Text tutorialPlateText;
        UnityEngine.UI.Text tutorialPlateFooter;
        UnityEngine.UI.Text tutorialPlateCount;
        UnityEngine.UI.Text tutorialPlateName;
        RectTransform tutorialPlateClose;
        Font tutorialSerif;
        /// <summary>
        /// Plate text starts at size 23 and is allowed down to 17 within an 80-unit height. The
        /// cached fit text and font below record what was last fitted.
        /// </summary>
        const int TutorialPlateTextSize = 23;
        const int TutorialPlateTextMinSize = 17;
        const float TutorialPlateTextHeight = 80f;
        string tutorialPlateFitText;
        Font tutorialPlateFitFont;
    }
}
