/*
 * Drives the home screen's mode picker, arena browser, daily chest preview and music source
 * labels. Opening the mode dialog copies the committed choice (mode, format, AI, difficulty,
 * arena, bot, capacity) into draft fields. The dialog's buttons change only those drafts and
 * redraw through RefreshModeOptions. ConfirmMode copies the drafts back, persists them to
 * PlayerPrefs and refreshes the arena and selection labels. Arena availability always comes from
 * the ranked rules and the account's best rating. Chest cards are matched to chest ids by their
 * position in the gallery.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>Home screen popups, daily chest preview and mode confirmation.</summary>
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Wires every control once. Each click handler writes a draft field and then calls
        /// RefreshModeOptions, so the panel always redraws from the drafts and never from the
        /// committed values.
        /// </summary>
        void BindMenuDetails()
        {
            Click("arenaInfo", ShowArenaInfo);
            Click("previousArena", () => BrowseArena(-1));
            Click("nextArena", () => BrowseArena(1));
            foreach (var category in new[] { "ranked", "casual", "training", "private" })
            {
                // Button names capitalise the category's first letter, so "ranked" becomes
                // "categoryRanked". RefreshModeOptions builds the same names when it highlights
                // the selection.
                var choice = category; Click("category" + char.ToUpper(category[0]) + category.Substring(1), () => ShowCategory(choice));
            }
            foreach (var count in new[] { 8, 4, 2 })
            {
                var players = count;
                // Format and capacity buttons share the counts 8, 4 and 2 but write different
                // drafts: format is used for ranked and casual, capacity only for private rooms.
                Click("format" + count, () => { draftFormat = players; RefreshModeOptions(); });
                Click("capacity" + count, () => { draftCapacity = players; RefreshModeOptions(); });
            }
            foreach (var count in new[] { 2, 4, 8 })
            {
                var players = count;
                // Picking a training count also turns AI back on, which undoes an earlier
                // "withoutAI" choice.
                Click("trainingFormat" + count, () => { draftAI = true; draftTrainingFormat = players; RefreshModeOptions(); });
            }
            Click("withoutAI", () => { draftAI = false; RefreshModeOptions(); });
            Find<SliderInt>("aiDifficulty").RegisterValueChangedCallback(evt => { draftDifficulty = evt.newValue; RefreshModeOptions(); });
            Click("confirmMode", ConfirmMode);
            Click("joinByCode", JoinByCode);
            // Typing in the code field clears the invalid flag and the error message that
            // JoinByCode may have set.
            Find<RiftInput>("roomCode").RegisterValueChangedCallback(_ =>
            {
                Find<RiftInput>("roomCode").invalid = false;
                Find<Label>("roomError").text = "";
            });
            Click("soloArenaPrev", () => StepSoloArena(-1));
            Click("soloArenaNext", () => StepSoloArena(1));
            // The copy is required because a for-loop variable is shared by all iterations;
            // without it every lambda would see level 3.
            for (int level = 0; level < 3; level++) { var botLevel = level;
                Click("soloBot" + level, () => { draftBot = botLevel; RefreshModeOptions(); }); }
            Find<Label>("connectionStatus").tooltip = RiftText.Get("home.connection.latency_hint");
            lobbyKey = "";
            BuildChests();
        }

        /// <summary>
        /// Counts 2, 4 and 8 have their own strings. Any other count is written as the number
        /// followed by a generic suffix, so 6 becomes "6" plus that text.
        /// </summary>
        static string SeatsText(int count) => count switch
        {
            2 => RiftText.Get("menu.authored.seats_2"),
            4 => RiftText.Get("menu.authored.seats_4"),
            8 => RiftText.Get("menu.authored.seats_8"),
            _ => count + RiftText.Get("menu.modes.s5026f9ce5a")
        };

        /// <summary>
        /// Training titles depend on AI and count. Private has one fixed title. For other
        /// categories a count of 2 uses the match title (flagged casual only for "casual"), and
        /// larger counts pick the ranked key only for "ranked" and the casual key otherwise.
        /// </summary>
        string ModeTitle(string category, int count, bool ai) => category switch
        {
            "training" => ai
                ? (count == 2 ? RiftText.Get("menu.mode.training_duel")
                              : RiftText.Get("menu.mode.training_players", count))
                : RiftText.Get("menu.mode.training_no_ai"),
            "private" => RiftText.Get("menu.mode.private"),
            _ => count == 2
                ? LocalizedMatchTitle(count, category == "casual")
                : RiftText.Get(category == "ranked"
                    ? "menu.mode.ranked_battle" : "menu.mode.casual_battle", count)
        };

        /// <summary>
        /// Redraws the home screen from the committed fields (mode, format, withAI, difficulty),
        /// not from the drafts.
        /// </summary>
        void RefreshSelection()
        {
            Find<Label>("selectedMode").text = ModeTitle(
                mode, mode == "training" ? trainingFormat : format, withAI);
            var detail = Find<Label>("modeDescription");
            if (mode == "training")
            {
                // GuardianTrainingLine may yield null; the generic AI or no-AI line is then used.
                // The difficulty index is the committed value, clamped to 0–3 when loaded or
                // confirmed.
                detail.text = GuardianTrainingLine(withAI, levels[difficulty])
                    ?? (withAI ? RiftText.Get("menu.modes.s73a63786c6", levels[difficulty])
                               : RiftText.Get("menu.modes.s9e3b1f6f46"));
            }
            else if (mode == "private")
            {
                // The seats text is the first argument, an empty string the second, and the arena
                // shown one-based.
                detail.text = RiftText.Get("menu.modes.s49363487c8", SeatsText(roomCapacity), "", arenaIndex + 1);
            }
            else if (mode == "ranked")
            {
                detail.text = RiftText.Get("menu.modes.s281fa904f3",
                    LocalizedTier(account.Rating), account.Rating, account.Progress.Streak(format));
            }
            else
            {
                detail.text = account.CanCasual
                    ? RiftText.Get("menu.modes.s70e3109ca0")
                    : RiftText.Get("menu.home.s491f763719");
            }
            Find<Button>("playButton").text = RiftText.Get("home.play");
            ApplySearchPenalty();
            if (SoloLobbyShown && groupLobbyShown) RefreshSoloLobby();
        }

        /// <summary>
        /// Refuses to open while a group blocks solo play or a solo search is running. Otherwise it
        /// seeds every draft, so edits reach the committed state only through ConfirmMode.
        /// </summary>
        void ShowModes(string category)
        {
            if (GroupBlocksSolo)
            {
                ShowError(RiftText.Get("menu.modes.sdde44bf2fd"));
                return;
            }
            if (SoloSearchNow)
            {
                ShowError(RiftText.Get("error.authored.d121147bb1e2"));
                return;
            }
            draftCategory = category;
            draftFormat = format;
            draftTrainingFormat = trainingFormat;
            draftAI = withAI;
            draftDifficulty = difficulty;
            // SelectedArena falls back to 0 when the current arena is locked, so the draft never
            // starts on a locked map.
            draftArena = SelectedArena;
            draftBot = lobbyBotLevel;
            draftCapacity = roomCapacity;
            Find<Label>("roomError").text = "";
            ShowDialog("modePanel", RiftText.Get("menu.modes.scdd7c82d5b"), RiftText.Get("menu.modes.sa37cc50a1d"));
            // Setting the value without notifying keeps the slider callback from firing
            // RefreshModeOptions before ShowCategory runs.
            Find<SliderInt>("aiDifficulty").SetValueWithoutNotify(draftDifficulty);
            ShowCategory(category);
        }

        void ShowCategory(string category)
        {
            draftCategory = category;
            RefreshModeOptions();
            PhoneModeListTop();
        }

        /// <summary>
        /// Rebuilds the whole panel from the drafts and also normalises draftArena, so every draft
        /// change ends up here.
        /// </summary>
        void RefreshModeOptions()
        {
            foreach (var category in new[] { "ranked", "casual", "training", "private" })
                Find<Button>("category" + char.ToUpper(category[0]) + category.Substring(1))
                    .EnableInClassList("is-selected", category == draftCategory);
            Find<VisualElement>("pvpChoices").EnableInClassList("is-hidden",
                draftCategory != "ranked" && draftCategory != "casual");
            Find<VisualElement>("trainingOptions").EnableInClassList("is-hidden", draftCategory != "training");
            Find<VisualElement>("privateOptions").EnableInClassList("is-hidden", draftCategory != "private");
            foreach (var count in new[] { 8, 4, 2 })
            {
                Find<Button>("format" + count).EnableInClassList("is-selected", count == draftFormat);
                Find<Button>("capacity" + count).EnableInClassList("is-selected", count == draftCapacity);
            }
            // First clamps into the catalog, then falls back to 0 if the arena is locked. With 5
            // maps, a draft of 7 becomes 4, and if arena 4 is locked it becomes 0.
            draftArena = Mathf.Clamp(draftArena, 0, Catalog.Maps.Length - 1);
            if (!ArenaOpen(draftArena)) draftArena = 0;
            Find<Label>("soloArenaName").text = RiftText.Get("menu.group.scb0a9b71b4", draftArena + 1, MapName(draftArena));
            // Prev and next are enabled only with at least two open arenas, because with fewer
            // StepSoloArena finds no other open arena.
            var openArenas = Enumerable.Range(0, Catalog.Maps.Length).Count(ArenaOpen);
            Find<Button>("soloArenaPrev").SetEnabled(openArenas > 1);
            Find<Button>("soloArenaNext").SetEnabled(openArenas > 1);
            for (int level = 0; level < 3; level++)
                Find<Button>("soloBot" + level).EnableInClassList("is-selected", level == draftBot);
            Find<Button>("joinByCode").SetEnabled(!joiningCode);
            var joinNote = Find<Label>("joinCodeNote");
            // The note is empty, and so hidden, only when groups are allowed and the group service
            // is online.
            joinNote.text = account.CanGroups && account.GroupOnline ? "" : RiftText.Get("menu.modes.sdad0d2643d");
            joinNote.EnableInClassList("is-hidden", joinNote.text == "");
            foreach (var count in new[] { 2, 4, 8 })
                Find<Button>("trainingFormat" + count).EnableInClassList("is-selected", draftAI && count == draftTrainingFormat);
            Find<Button>("withoutAI").EnableInClassList("is-selected", !draftAI);
            var difficultySection = Find<VisualElement>("difficultySettings");
            // The whole difficulty control reads as inactive without an opponent to command.
            difficultySection.SetEnabled(draftAI);
            Find<Label>("difficultyLabel").text = levels[draftDifficulty];
            // Values 0 to 2 each have their own hint; any other value gets the legendary hint.
            Find<Label>("difficultyHint").text = draftDifficulty switch
            {
                0 => RiftText.Get("menu.modes.sa0c18aef2f"),
                1 => RiftText.Get("menu.modes.s8ef30f7def"),
                2 => RiftText.Get("menu.modes.s56659ff030"),
                _ => RiftText.Get("menu.modes.bot_legendary_hint")
            };
            Find<Button>("confirmMode").SetEnabled(true);
            Find<Button>("confirmMode").text = RiftText.Get("menu.group.scc05d7e2c6",
                ModeTitle(draftCategory, draftCategory == "training" ? draftTrainingFormat : draftFormat, draftAI));
            // Priority: an account that is not ready is reported first, then the ranked notice,
            // then whether casual play is available.
            Find<Label>("pvpNotice").text = !account.Ready ? RiftText.Get("menu.modes.s6f10f3852f")
                : draftCategory == "ranked" ? RiftText.Get("menu.modes.se067232f31")
                : account.CanCasual ? RiftText.Get("menu.modes.sd180640dab") : RiftText.Get("menu.modes.s1b4027dae2");
            PhoneModesSoloRefresh();
        }

        /// <summary>
        /// Training may be confirmed without a ready account; every other category needs one.
        /// Ranked takes its arena from the rating, private from the draft, and casual and training
        /// keep arenaIndex. Bot level and capacity are committed only for private rooms.
        /// </summary>
        void ConfirmMode()
        {
            if (draftCategory != "training" && !account.Ready) { ShowError(RiftText.Get("menu.modes.s314033db53")); return; }
            mode = draftCategory;
            if (mode == "ranked")
            {
                // Ranked follows the player's league and cannot be switched by hand
                arenaIndex = CurrentArena;
            }
            if (mode == "private")
            {
                arenaIndex = draftArena;
                lobbyBotLevel = draftBot;
                roomCapacity = draftCapacity;
            }
            format = draftFormat;
            trainingFormat = draftTrainingFormat;
            withAI = draftAI;
            // Difficulty is clamped to 0–3 before it is stored, whatever value the slider
            // produced.
            difficulty = Mathf.Clamp(draftDifficulty, 0, 3);
            SaveModeChoice();
            // RefreshArena ends by calling RefreshSelection, so the home labels show the new mode
            // before the dialog closes.
            RefreshArena();
            CloseDialog();
            SyncSoloGroup();
            EnsurePrivateGroup();
        }

        /// <summary>
        /// Accepts only 2, 4 or 8. A stored 6 or a missing key returns the fallback.
        /// </summary>
        static int StoredCount(string key, int fallback)
        {
            var value = PlayerPrefs.GetInt(key, fallback);
            return value is 2 or 4 or 8 ? value : fallback;
        }

        /// <summary>
        /// Loads at most once per instance because of choiceLoaded. An unknown stored mode becomes
        /// "training". Defaults are 8-player format, 2-player training, capacity 2, AI on and
        /// difficulty 1.
        /// </summary>
        void LoadModeChoice()
        {
            if (choiceLoaded) return;
            choiceLoaded = true;
            var storedMode = PlayerPrefs.GetString(ModePreference, "training");
            savedMode = Array.IndexOf(storedModes, storedMode) >= 0 ? storedMode : "training";
            mode = savedMode;
            format = StoredCount(FormatPreference, 8);
            trainingFormat = StoredCount(TrainingFormatPreference, 2);
            roomCapacity = StoredCount(CapacityPreference, 2);
            withAI = PlayerPrefs.GetInt(WithAIPreference, 1) == 1;
            difficulty = Mathf.Clamp(PlayerPrefs.GetInt(DifficultyPreference, 1), 0, 3);
        }

        /// <summary>
        /// Arena index and bot level are not written here; only the mode, counts, AI flag,
        /// difficulty and capacity persist.
        /// </summary>
        void SaveModeChoice()
        {
            savedMode = mode;
            PlayerPrefs.SetString(ModePreference, mode);
            PlayerPrefs.SetInt(FormatPreference, format);
            PlayerPrefs.SetInt(TrainingFormatPreference, trainingFormat);
            PlayerPrefs.SetInt(WithAIPreference, withAI ? 1 : 0);
            PlayerPrefs.SetInt(DifficultyPreference, difficulty);
            PlayerPrefs.SetInt(CapacityPreference, roomCapacity);
            PlayerPrefs.Save();
        }

        public void ShowPrivateRoom() => ShowModes("private");

        public void UpdateLobby(string code, Match match, string self, int capacity)
        {
            lobbyCode = code;
            roomCapacity = capacity;
            // The match's map index is clamped into the catalog range before it is kept as the
            // lobby arena.
            lobbyArena = Mathf.Clamp(match.map, 0, Catalog.Maps.Length - 1);
            connecting = false;
        }

        public void ClearLobby()
        {
            lobbyCode = "";
            lobbyKey = "";
            connecting = false;
        }

        /// <summary>
        /// Spaces are stripped and exactly six digits are required: " 12 34 56" becomes "123456"
        /// and passes, "12345" fails. The joiningCode flag and the disabled button keep a second
        /// request from starting until the callback returns.
        /// </summary>
        void JoinByCode()
        {
            if (joiningCode) return;
            var field = Find<RiftInput>("roomCode");
            var error = Find<Label>("roomError");
            error.text = "";
            var code = (field.value ?? "").Trim().Replace(" ", "");
            if (!System.Text.RegularExpressions.Regex.IsMatch(code, "^[0-9]{6}$"))
            {
                field.invalid = true;
                error.text = Err(RiftText.Get("menu.modes.sfaee438e8d"));
                return;
            }
            if (!account.CanGroups || !account.GroupOnline)
            {
                error.text = Err(RiftText.Get("menu.modes.sd9c76394cd")); return;
            }
            joiningCode = true;
            Find<Button>("joinByCode").SetEnabled(false);
            account.GroupJoinCode(code, result =>
            {
                joiningCode = false;
                // A null root means the screen is gone; the flag is still reset, but no elements
                // are touched.
                if (root == null) return;
                Find<Button>("joinByCode").SetEnabled(true);
                // A non-empty result is an error message to show; a null or empty result means the
                // join succeeded.
                if (!string.IsNullOrEmpty(result)) { error.text = Err(result); return; }
                field.value = "";
                soloLobby = true;
                if (dialog == "modePanel") CloseDialog();
                RefreshGroup();
            });
        }

        void StepSoloArena(int delta)
        {
            int count = Catalog.Maps.Length;
            for (int step = 1; step < count; step++)
            {
                // Double modulo wraps negative offsets. With 5 maps, draft 0 and delta -1, step 1
                // gives (-1 % 5 + 5) % 5 = 4. Each other arena is tried once, and the draft stays
                // unchanged if none is open.
                int candidate = ((draftArena + delta * step) % count + count) % count;
                if (ArenaOpen(candidate)) { draftArena = candidate; break; }
            }
            RefreshModeOptions();
        }

        void BrowseArena(int delta)
        {
            // Unlike StepSoloArena this does not skip locked arenas. Adding the length keeps -1
            // from going negative: index 0 with 3 maps gives 2.
            arenaIndex = (arenaIndex + delta + Catalog.Maps.Length) % Catalog.Maps.Length;
            RefreshArena();
        }

        void RefreshArena()
        {
            // Only the upper end is capped here.
            arenaIndex = Mathf.Min(arenaIndex, Catalog.Maps.Length - 1);
            Find<Button>("previousArena").style.display = Find<Button>("nextArena").style.display =
                Catalog.Maps.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
            Find<Label>("arenaName").text = RiftText.Get("common.arena.number", arenaIndex + 1);
            int step = RankedRules.Current.arenaStep;
            // The last map shows an open range when the catalog has fewer maps than the ranked
            // rules have arenas. With a step of 400, index 2 reads "800 – 1199", or "800+" if it
            // is that last map.
            Find<Label>("arenaRange").text = arenaIndex == Catalog.Maps.Length - 1 && Catalog.Maps.Length < RankedRules.Current.arenas
                ? $"{arenaIndex * step}+" : $"{arenaIndex * step} – {arenaIndex * step + step - 1}";
            var open = ArenaOpen(arenaIndex);
            int current = CurrentArena;
            bool league = ArenaAccess.League(RankedRules.Tier(RankedRules.Current, account.Rating), RankedRules.Current.arenas);
            // Checked in order: locked, league tier, then whether this is the rating's current
            // arena.
            Find<Label>("arenaAvailability").text = !open ? RiftText.Get("menu.modes.saa2afc0a88")
                : league ? RiftText.Get("menu.modes.s4e7e2badac")
                : arenaIndex == current ? RiftText.Get("home.arena.current") : RiftText.Get("menu.modes.saa7e7a5884");
            screen.EnableInClassList("arena-locked", !open);
            RefreshSelection();
            SyncArenaBackground();
        }

        int CurrentArena => ArenaAccess.MapForTier(
            RankedRules.Tier(RankedRules.Current, account.Rating), Catalog.Maps.Length);

        /// <summary>
        /// Uses the best rating recorded in progress, while CurrentArena uses the present rating.
        /// </summary>
        bool ArenaOpen(int index) => ArenaAccess.Open(RankedRules.Current, index, ArenaAccess.BestRating(account.Progress));

        void CheckArenaUnlocked()
        {
            int open = 0;
            for (int index = 0; index < Catalog.Maps.Length; index++) if (ArenaOpen(index)) open++;
            var key = "arena.opened." + account.ProgressOwner;
            int remembered = PlayerPrefs.GetInt(key, 0);
            // Any change is stored, including a drop in the open count, but only a rise can play
            // the sound.
            if (remembered == open) return;
            PlayerPrefs.SetInt(key, open);
            // a fresh account also receives every starter arena at once, so the first run stays quiet
            if (remembered > 0 && open > remembered) GameAudio.Play("arena_unlocked");
        }

        public int SelectedArena
        {
            get { return ArenaOpen(arenaIndex) ? arenaIndex : 0; }
        }

        /// <summary>
        /// The subtitle reuses the arenaRange label text, so RefreshArena must already have run for
        /// this arenaIndex.
        /// </summary>
        void ShowArenaInfo()
        {
            var asset = MapAssetLibrary.Get(arenaIndex);
            var name = MapName(arenaIndex);
            ShowDialog("arenaPanel", RiftText.Get("menu.group.scb0a9b71b4", arenaIndex + 1, name),
                RiftText.Get("menu.modes.sc07ce3e77e", Find<Label>("arenaRange").text));
            Find<Image>("arenaPreview").image = ArenaArt(arenaIndex, out bool own);
            // With an asset that has a menu description, the localized map content is used, with
            // the asset text as its fallback; otherwise a generic line is shown.
            var described = asset && !string.IsNullOrEmpty(asset.menuDescription) ? RiftText.Content("map." + Catalog.Maps[arenaIndex].id, "menu_description", asset.menuDescription) : RiftText.Get("menu.modes.s5f4f0ab962");
            // An extra line is appended when the arena art is not owned, except for the first
            // arena.
            if (!own && arenaIndex > 0) described += RiftText.Get("menu.modes.sb944aa14a7");
            Find<Label>("arenaDetails").text = ArenaOpen(arenaIndex) ? described
                : RiftText.Get("menu.modes.sc55f1f0e9c", described, ArenaAccess.Threshold(RankedRules.Current, arenaIndex));
            Find<Label>("arenaRewards").text = RiftText.Get("menu.modes.s8a462d3fae");
        }

        /// <summary>
        /// Card order in the gallery matches chestIds order, which SelectChest relies on when it
        /// indexes children. The previous preview index is restored, clamped to the list.
        /// </summary>
        void BuildChests()
        {
            var gallery = Find<VisualElement>("chestGallery");
            gallery.Clear();
            var template = Resources.Load<VisualTreeAsset>("UI/Toolkit/Home/ChestPreview");
            for (int index = 0; index < chestIds.Length; index++)
            {
                var selection = index;
                var card = template.Instantiate();
                card.Q<Image>("chestImage").image = Resources.Load<Texture2D>("UI/Home/chest-" + chestIds[index]);
                card.Q<Label>("chestName").text = chestNames[index];
                card.Q<Button>("chooseChest").clicked += () => SelectChest(selection);
                gallery.Add(card);
            }
            SelectChest(Mathf.Clamp(chestPreviewIndex, 0, chestIds.Length - 1));
        }

        void SelectChest(int index)
        {
            chestPreviewIndex = index;
            var gallery = Find<VisualElement>("chestGallery");
            // An account that is not ready is treated as having a common chest.
            int currentQuality = ChestLoot.QualityIndex(account.Ready ? account.DailySeries.Quality : "common");
            for (int card = 0; card < gallery.childCount; card++)
            {
                var choice = gallery[card].Q<Button>("chooseChest");
                choice.EnableInClassList("is-selected", card == index);
                choice.EnableInClassList("is-current", card == currentQuality);
            }
            // Indexes 0 and 1 have their own text; higher indexes get a text formatted with the
            // index.
            var description = index switch { 0 => RiftText.Get("menu.modes.s45644e6a0d"), 1 => RiftText.Get("menu.modes.sbe56182063"), _ => RiftText.Get("menu.modes.s479a0918c7", index) };
            Find<Label>("chestDescription").text = RiftText.Get("menu.modes.sca9f34afcb",
                LocalizedChest(chestIds[index]), description, index == currentQuality && account.Ready ? RiftText.Get("menu.modes.s9d8d36c5e8") : "");
            SelectChestOdds(chestIds[index]);
        }

        void ShowChests()
        {
            if (PhoneLayout.Active) { ShowPhoneDailySeries(); return; }
            ShowDialog("chestPanel", RiftText.Get("home.daily_chest"), RiftText.Get("menu.modes.se3c40f780b"));
            // Max keeps the starting selection from going below zero.
            SelectChest(Mathf.Max(0, ChestLoot.QualityIndex(account.Ready ? account.DailySeries.Quality : "common")));
        }

        /// <summary>
        /// Each access builds a new array, so the labels are looked up in the current language.
        /// </summary>
        static (string, string)[] MusicSections => new[]
        {
            ("menu", RiftText.Get("content.ui.menu")), ("battle", RiftText.Get("content.ui.combat")),
            ("theme", RiftText.Get("content.ui.thematic"))
        };

        /// <summary>
        /// Shop tracks show the price, battle pass tracks the paid or free level, and achievement
        /// tracks a title and a Roman tier. Any other source yields an empty string.
        /// </summary>
        static string MusicSource(GameMusic.Track track)
        {
            if (track.source == "shop") return RiftText.Get("content.music.shop_source", track.price);
            if (track.source == "battle_pass")
                return RiftText.Get(track.passTrack == "paid" ? "content.music.pass_paid" : "content.music.pass_free", track.passLevel);
            if (track.source != "achievement") return "";
            // The achievement file is read once into a static cache; if the asset is missing an
            // empty document is used.
            if (musicAchievements == null)
            {
                var data = Resources.Load<TextAsset>("Achievements");
                musicAchievements = data ? JsonUtility.FromJson<AchievementDocument>(data.text) : new AchievementDocument();
            }
            // The title falls back from the localized content, to the JSON title, to the raw
            // achievement id.
            var title = RiftText.Content("achievement." + track.achievement, "title",
                musicAchievements.achievements?.FirstOrDefault(a => a.id == track.achievement)?.title
                ?? track.achievement);
            return RiftText.Get("content.music.achievement_source", title, RiftText.Roman(track.tier));
        }
    }
}
