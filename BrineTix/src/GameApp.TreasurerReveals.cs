/*
 * Shows the treasurer-sack reward popups, the treasurer announcement plate under the wave clock,
 * and the scripted first-battle tutorial. StartSackReveal builds the popup elements and registers
 * each through AddReveal, and UpdateTreasurerReveals then animates scale, rise and fade every
 * frame on unscaled time, destroying each element when its time runs out. UpdateTreasurerPlate
 * rebuilds the plate only when its key changes and repositions it every frame. Tutorial progress
 * lives in tutorialStep: StartTutorial sets up an offline training simulation, UpdateTutorial
 * calls AdvanceTutorial to react to player actions, and OnTutorialShadeTap advances the steps that
 * only need a tap.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;


namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Turns one sack effect into popups over the effect's target. fx.radius &gt; 0 marks a
        /// golden sack and fx.item picks the reward kind; for "gold", fx.duration carries the
        /// amount shown. Spectators get only the card, while the coin gain, burst, flash and sounds
        /// are for the local player.
        /// </summary>
        void StartSackReveal(Effect fx)
        {
            var gold = fx.radius > 0;
            var jackpot = fx.item == "jackpot";
            var spectating = IsSpectatingOther;
            var spot = WorldArt.V(fx.to, 1.25f);
            // If the world point has no screen position, nothing is shown and no sound plays.
            if (!TreasurerScreenPoint(spot, out var at)) return;
            // A default TreasurerSack stands in when no local table is set, so the multipliers
            // below can still be read.
            var sack = LocalSackTable ?? new TreasurerSack();
            string label; string iconPath;
            switch (fx.item)
            {
                case "gold":
                    label = RiftText.Get("battle.treasurer.sack_gold", (int)fx.duration);
                    iconPath = "UI/Battle/tavern-coin"; break;
                case "item":
                    label = RiftText.Get("battle.treasurer.sack_item");
                    iconPath = "UI/Battle/backpack"; break;
                case "coins":
                    label = RiftText.Get("battle.treasurer.sack_coins", sack.coinsMultiplier);
                    iconPath = RiftCoinPicture; break;
                // Any item value not listed above, "jackpot" included, gets the jackpot caption
                // and coin icon.
                default:
                    label = RiftText.Get("battle.treasurer.sack_jackpot");
                    iconPath = RiftCoinPicture; break;
            }
            var pill = jackpot ? 62f : 56f;
            var icon = jackpot ? 46f : 42f;
            // Width 10 is only provisional, because the real width is set once the caption is
            // measured. The border is gold for a jackpot, violet for a golden sack and tan
            // otherwise.
            var card = ModernPanel(
                "sack " + fx.item, treasurerRevealLayer, 0, 0,
                10, pill,
                jackpot ? TreasurerGold : gold ? TreasurerViolet : new Color32(0xC4, 0xA6, 0x68, 0xFF), 14,
                new Vector2(0.5f, 0.5f));
            var surface = card.GetComponent<HeroCardSurface>();
            surface.raycastTarget = false;
            surface.stroke = jackpot ? 2.2f : 1.4f;
            if (jackpot)
            {
                // Угольная тема: фон не белая таблетка, а тёмная гамма в золотой обводке.
                surface.top = new Color32(0x5C, 0x3E, 0x0E, 0xF5);
                surface.bottom = new Color32(0x30, 0x1E, 0x06, 0xF5);
            }
            // The icon is centred vertically: a 56 pill with a 42 icon gives a y offset of 7.
            var iconHost = CardRect("Sack icon", card, 8f, (pill - icon) * 0.5f, icon, icon);
            var raw = iconHost.gameObject.AddComponent<RawImage>();
            raw.raycastTarget = false;
            raw.texture = Resources.Load<Texture2D>(iconPath);
            // If the texture fails to load, the empty image is tinted gold so a marker still
            // shows.
            if (!raw.texture) raw.color = TreasurerGold;
            var text = MeasuredText(card, label, icon + 16f, pill * 0.5f, jackpot ? 32 : 27,
                jackpot || fx.item != "item" ? TreasurerGold : Cream);
            text.name = "Sack caption";
            // The width is the icon column (icon + 16), plus the measured text, plus 18 of right
            // padding. For example, a 42 icon with 120 of text gives 196.
            card.sizeDelta = new Vector2(icon + 16f + text.rectTransform.sizeDelta.x + 18f, pill);
            AddReveal(card, at, SackRevealSeconds, 34f, true, false);
            if (!spectating && RiftCounterShown)
            {
                // extra is the multiplier minus one, so it is 0 for gold and item sacks. A coins
                // multiplier of 3 with 5 base coins gives extra 2 and a gain of 15.
                var extra = fx.item == "coins" ? sack.coinsMultiplier - 1 : jackpot ? sack.jackpotCoinsMultiplier - 1 : 0;
                var baseCoins = RiftCoinsOfTreasurer(gold);
                var gain = baseCoins * (1 + extra);
                if (gain > 0)
                {
                    var plus = MeasuredText(treasurerRevealLayer, "+" + gain, 0, 0,
                        jackpot ? 66 : 56, TreasurerGold, font);
                    plus.name = "Rift coins plus";
                    var outline = plus.gameObject.AddComponent<Outline>();
                    outline.effectColor = new Color(0.18f, 0.10f, 0.02f, 0.9f);
                    outline.effectDistance = new Vector2(3, -3);
                    // The plus label starts above the card, half the pill height plus 42 higher,
                    // and lives 1.25 s.
                    AddReveal(plus.rectTransform, at + new Vector2(0, pill * 0.5f + 42f),
                        1.25f, 56f, true, false);
                    // The burst gets 6 coins per extra step, doubled for a golden sack and capped
                    // at 24. Extra 1 on a normal sack gives 6, and extra 2 on a golden one hits
                    // the cap of 24.
                    if (extra > 0) StartRiftCoinBurst(spot, Mathf.Min(24, 6 * extra * (gold ? 2 : 1)), fx.uid);
                }
            }
            // Everything below is for the local player only.
            if (spectating) return;
            if (jackpot)
            {
                // This is a full-layer tint. It is made small, then stretched to anchors 0..1 with
                // zero offsets after AddReveal, so it covers the whole reveal layer.
                var flash = CardRect("jackpot flash", treasurerRevealLayer, 0f, 0f, 10f, 10f);
                var dot = flash.gameObject.AddComponent<Image>();
                dot.raycastTarget = false;
                dot.color = new Color(1f, 0.82f, 0.30f, 0.38f);
                var fx2 = AddReveal(flash, Vector2.zero, JackpotFlashSeconds, 0f, false, true);
                flash.anchorMin = Vector2.zero; flash.anchorMax = Vector2.one;
                flash.offsetMin = flash.offsetMax = Vector2.zero;
                fx2.origin = Vector2.zero;
                // As the first sibling, the tint draws behind the cards and plus labels that share
                // the layer.
                flash.SetAsFirstSibling();
                StartTreasurerFlash(spot, gold, true);
                GameAudio.Play("chest_item_epic");
                GameAudio.Play("hero_star_max");
            }
            else if (fx.item == "item") GameAudio.Play("chest_item_common");
            else GameAudio.Play(fx.item == "gold" ? "ui_purchase" : "ui_purchase", fx.item == "gold" ? 1.15f : 1f);
        }

        /// <summary>
        /// Reveals age by unscaled time, so they still play when Time.timeScale changes. The loop
        /// runs backwards so that RemoveAt does not skip the next entry.
        /// </summary>
        void UpdateTreasurerReveals()
        {
            // While any reveal is live, the reveal layer is moved above the rift coin layer if it
            // sits below it.
            if (treasurerReveals.Count > 0 && treasurerRevealLayer && riftCoinLayer &&
                treasurerRevealLayer.GetSiblingIndex() < riftCoinLayer.GetSiblingIndex())
                treasurerRevealLayer.SetAsLastSibling();
            for (var i = treasurerReveals.Count - 1; i >= 0; i--)
            {
                var reveal = treasurerReveals[i];
                // An entry whose object was already destroyed is dropped without touching it.
                if (!reveal.rect) { treasurerReveals.RemoveAt(i); continue; }
                reveal.age += Time.unscaledDeltaTime;
                var t = Mathf.Clamp01(reveal.age / reveal.seconds);
                if (t >= 1f)
                {
                    Destroy(reveal.rect.gameObject);
                    treasurerReveals.RemoveAt(i);
                }
                else if (reveal.flash)
                {
                    // A stretched flash (anchorMax one) keeps its scale, and other flashes grow
                    // from 0.4 toward 1.3 along sqrt(t). Alpha falls as (1 - t)², so at t 0.5 it
                    // is 0.25.
                    if (reveal.rect.anchorMax != Vector2.one)
                        reveal.rect.localScale = Vector3.one * (0.4f + 0.9f * Mathf.Sqrt(t));
                    reveal.group.alpha = (1f - t) * (1f - t);
                }
                else
                {
                    // Появление: резкий набор масштаба с небольшим перелётом, новичок сразу
                    // видит, что это всплывшее сообщение, а не статичная плашка под сумкой.
                    var scale = reveal.pop <= 0f ? 1f : reveal.age < 0.12f
                        ? Mathf.Lerp(0.2f, 1.15f, reveal.age / 0.12f)
                        : reveal.age < 0.2f ? Mathf.Lerp(1.15f, 1, (reveal.age - 0.12f) / 0.08f) : 1f;
                    // With pop, the scale goes from 0.2 to 1.15 over the first 0.12 s, settles
                    // back to 1 by 0.2 s, and is 0.675 at age 0.06. Without pop it stays 1.
                    reveal.rect.localScale = Vector3.one * scale;
                    // The rise eases out by sqrt(t), so a quarter of the lifetime already covers
                    // half of the rise.
                    reveal.rect.anchoredPosition = reveal.origin + Vector2.up * (reveal.rise * Mathf.Sqrt(t));
                    // The reveal stays fully opaque for 68% of its life, then fades linearly: t
                    // 0.84 gives alpha 0.5.
                    reveal.group.alpha = t < 0.68f ? 1f : 1f - (t - 0.68f) / 0.32f;
                }
            }
        }
        /// <summary>
        /// Gives the part of the key before the locale, such as "prep golden", while the plate is
        /// visible, and an empty string otherwise.
        /// </summary>
        public string TreasurerPlateShown => treasurerPlate && treasurerPlate.gameObject.activeInHierarchy
            ? treasurerPlateKey.Split('|')[0]
            : "";

        void UpdateTreasurerPlate()
        {
            UpdateRiftCoins();
            // The plate can only appear in a live, unfinished, non-tutorial battle that has a wave
            // clock and no result screen open.
            var inBattle = !home && started && state != null && state.phase != "ended"
                && waveClock && !resultOpen && !TutorialActive;
            // In prep the plate announces a treasurer in the next wave. In combat it stays up
            // until treasurerPlateUntil.
            var prepped = inBattle && state.phase == "prep" && state.treasurerNext;
            var walking = inBattle && !prepped && state.phase == "combat" && Time.unscaledTime < treasurerPlateUntil;
            // Golden comes from the state during prep, and from the stored flag while the
            // treasurer walks.
            var golden = prepped ? state.treasurerNextGolden : treasurerPlateGolden;
            // The key reads like "walk golden|" plus the locale code, and is empty when nothing
            // should show or an augment choice is open. Keeping the locale in the key rebuilds the
            // plate with new text when the language changes.
            var key = !(prepped || walking) || AugmentChoiceOpen
                ? "" : (prepped ? "prep" : "walk") + (golden ? " golden" : "") + "|" + RiftText.LocaleCode;
            if (key == "")
            {
                if (treasurerPlate) { Destroy(treasurerPlate.gameObject); treasurerPlate = null; treasurerPlateKey = ""; }
                return;
            }
            if (!treasurerPlateLayer) treasurerPlateLayer = ScreenLayer("Treasurer announcement", canvas.transform, true);
            // The plate is rebuilt only on a key change or if it was destroyed, but it is
            // repositioned every frame.
            if (key != treasurerPlateKey || !treasurerPlate)
            {
                if (treasurerPlate) Destroy(treasurerPlate.gameObject);
                treasurerPlate = BuildTreasurerPlate(golden);
                treasurerPlateKey = key;
            }
            // World corners 0 and 3 are the bottom-left and bottom-right of the clock's parent, so
            // their midpoint is its bottom centre. The plate is then centred horizontally there
            // and placed 8 lower.
            var parentRect = (RectTransform)waveClock.rectTransform.parent;
            parentRect.GetWorldCorners(treasurerCorners);
            var center = treasurerPlateLayer.InverseTransformPoint((treasurerCorners[0] + treasurerCorners[3]) * 0.5f);
            // Встык под цифрой волны.
            treasurerPlate.anchoredPosition = new Vector2(
                center.x - treasurerPlate.sizeDelta.x * 0.5f,
                center.y - 8f);
        }

        RectTransform BuildTreasurerPlate(bool golden)
        {
            var card = ModernPanel(
                "Treasurer plate", treasurerPlateLayer, 0, 0,
                10, 54f,
                golden ? TreasurerGold : SurfaceLine, 12,
                new Vector2(0.5f, 0.5f));
            var surface = card.GetComponent<HeroCardSurface>();
            surface.raycastTarget = false;
            surface.stroke = golden ? 1.8f : 1.2f;
            if (golden)
            {
                surface.top = new Color32(0x2E, 0x1E, 0x3E, 0xFA);
                surface.bottom = new Color32(0x16, 0x0E, 0x22, 0xFA);
            }
            // The rim is a 48 circle (radius 24) with no stroke. The portrait inside is inset by 2
            // to 44.
            var portraitHost = CardRect("Treasurer portrait rim", card, 6, 3f, 48f, 48f);
            var frame = portraitHost.gameObject.AddComponent<HeroCardSurface>();
            frame.radius = 24f;
            frame.stroke = 0f;
            frame.top = frame.bottom = golden ? TreasurerGold : new Color32(0xC4, 0xA6, 0x68, 0xFF);
            frame.raycastTarget = false;
            var picture = CardRect("Treasurer portrait", frame.transform, 2f, 2f, 44f, 44f);
            var portrait = picture.gameObject.AddComponent<RoundPicture>();
            portrait.texture = Resources.Load<Texture2D>(TreasurerPortraitPicture);
            portrait.raycastTarget = false;
            var text = MeasuredText(card,
                RiftText.Get(golden ? "battle.treasurer.announce_golden" : "battle.treasurer.announce"),
                62f, 27f, 21, golden ? TreasurerGold : Cream);
            text.name = "Treasurer plate text";
            // Плашка встаёт под цифру волны и не должна лезть за экран: длинный текст ужимается.
            var availableText = Mathf.Min(ui.rect.width * 0.42f, 560f) - 44f - 18f - 22f;
            if (text.rectTransform.sizeDelta.x > availableText)
            {
                // The font shrinks in proportion but never below 15: text 448 wide against a 336
                // budget gives floor(21 × 0.75) = 15.
                text.fontSize = Mathf.Max(15,
                    Mathf.FloorToInt(21f * availableText / text.rectTransform.sizeDelta.x));
                // The width is re-measured at the new size, plus 2 of slack.
                text.rectTransform.sizeDelta = new Vector2(
                    Mathf.Ceil(text.preferredWidth) + 2f, text.rectTransform.sizeDelta.y);
            }
            // The card width is 62 for the portrait column, plus the text, plus 22 of right
            // padding.
            card.sizeDelta = new Vector2(62f + text.rectTransform.sizeDelta.x + 22f, 54f);
            return card;
        }

    #region Tutorial

        bool TutorialActive => tutorialStep > 0 && !home && simulation != null;

        /// <summary>
        /// Returns true only when it has started the tutorial. With no account, or with the device
        /// flag set, it returns false.
        /// </summary>
        bool TutorialOnEntry()
        {
            if (AccountClient.TutorialDoneOnDevice || account == null) return false;
            // Данные сервера важнее отметки устройства: переустановившему приложение туториал не нужен.
            if (account.Ready)
            {
                // A player the server knows as done or experienced skips the tutorial. Only a
                // non-empty TutorialState also writes the device flag.
                if (account.TutorialState != "" || account.PlayedBefore)
                {
                    if (account.TutorialState != "") { PlayerPrefs.SetInt("tutorial.done", 1); PlayerPrefs.Save(); }
                    return false;
                }
            }
            // An account that is not Ready yet still gets the tutorial.
            StartTutorial(true);
            return true;
        }

        void StartTutorialFromMenu() => StartTutorial(false);

        /// <summary>
        /// Drops any online session and resets the view, camera and battle bookkeeping before
        /// building a training Simulation. The simulation, state and world must exist before the
        /// HUD is built at the end.
        /// </summary>
        void StartTutorial(bool fromEntry)
        {
            ResetPlayersPanel();
            // В обучающей схватке эмоция Морра всегда под рукой, иначе урок не встретился бы.
            battleEmoteSlots = TutorialEmotes(account?.Progress);
            SaveTrainingProgress(true);
            ResetBattleResults();
            Time.timeScale = 1f;
            HideMainScreen();
            HideLoginScreen();
            CloseModal();
            network?.Dispose();
            network = null; online = false;
            queuedFormat = 0; home = false; started = true;
            playerId = "you"; viewedPlayerId = "";
            accumulator = 0f;
            movingUid = -1; firstHeroPlaced = false;
            ResetCameraGesture();
            profileTraining = null; trainingSaved = true;
            mapIndex = 0;
            // The fixed TutorialSeed makes the scripted battle play out the same way each time.
            simulation = new Simulation(TutorialSeed, mapIndex, training: true);
            // Ник с главного экрана; без него — «Вы».
            var me = simulation.AddPlayer("you", account?.HasNickname == true ? account.Nickname : "Вы", false,
                BotDifficulty.Low);
            var appearance = account?.Progress.appearance;
            // Without saved appearance, the player falls back to "avatar_1" and an empty frame.
            me.avatar = appearance?.avatar ?? "avatar_1";
            me.frame = appearance?.frame ?? "";
            // Скины, купленные в магазине, действуют и в обучающем бою.
            me.skins = SkinCatalog.MatchChoices(account?.Progress);
            simulation.AddPlayer(TutorialOpponentId, null, bot: true, BotDifficulty.Low);
            simulation.BeginTutorial(TutorialScript.FirstBattle());
            // The state is read only after BeginTutorial has loaded the script into the
            // simulation.
            state = simulation.State;
            ResetWorld();
            cameraTopDown = false;
            // Подсказка уже горит на первом шаге: камера встаёт в боевой план сразу, а не через кадр.
            FitBattleCamera(presentationSafeArea);
            alliancesCollapsed = false;
            alliancePage = 0;
            uiKey = "";
            tutorialCells = TutorialScript.Cells(Catalog.Maps[mapIndex]);
            tutorialFromEntry = fromEntry;
            // Reward and "bran_winter" ownership are recorded before the battle begins.
            tutorialRewardedBefore = account != null && account.TutorialRewarded;
            tutorialSkinOwnedBefore = SkinCatalog.Owns(account?.Snapshot?.progress, "bran_winter");
            tutorialFinishSent = false;
            tutorialAsking = tutorialPausedForDialog = false;
            tutorialCell = tutorialMoveCell = -1;
            // Step 1 is entered before BuildHud, so the HUD is built for it.
            GoTutorial(1);
            BuildHud();
        }

        /// <summary>
        /// Entering a step resets watching, its start time and the highlighted cell. Step 4 shows
        /// Bran's range if he is on the board, and any other step hides a shown range.
        /// </summary>
        void GoTutorial(int step)
        {
            tutorialStep = step;
            tutorialWatching = false;
            tutorialStepAt = Time.unscaledTime;
            tutorialCell = -1;
            uiKey = "";
            if (step == 4)
            {
                // Дальность Брана показывается на этом шаге.
                var bran = Me?.heroes.Find(h => h.id == "bran" && !h.bench);
                if (bran != null) { rangeHeroUid = bran.uid; UpdateRangeView(); }
            }
            else if (rangeHeroUid >= 0)
                HideRange();
            if (step == 18)
            {
                var mira = Me?.heroes.Find(h => h.id == "mira");
                // Mira's slot is recorded so step 18 can detect a move. It is -1 when she is
                // missing or on the bench.
                tutorialMiraFrom = mira == null || mira.bench ? -1 : mira.slot;
                tutorialMoveCell = -1;
            }
            // Reaching the last step opens the finish screen, and UpdateTutorial then stops
            // advancing.
            if (step == TutorialSteps) ShowTutorialFinish();
        }

        // Слоты эмоций обучающей схватки: «Морр» занимает пустой слот (или первый),
        // остальные слоты остаются как есть.
        static string[] TutorialEmotes(ProfileProgress progress)
        {
            var emotes = ProfileCatalog.EquippedEmotes(progress);
            if (!emotes.Contains("morr_like"))
            {
                var empty = Array.IndexOf(emotes, "");
                // If no slot is empty, slot 0 is replaced.
                emotes[empty >= 0 ? empty : 0] = "morr_like";
            }
            return emotes;
        }

        float TutorialShownFor => Time.unscaledTime - tutorialStepAt;
        Hero TutorialHero(string id) => Me?.heroes.Find(h => h.id == id);

        // Первая свободная клетка из сценария — подсказка только на ней, ни на одной занятой.
        int TutorialFreeCell(int skip = -1)
        {
            // Cells are tried in script order, skipping `skip`. The result is -1 when no player
            // exists or every cell holds a hero on the board.
            foreach (var cell in tutorialCells)
                if (cell != skip && Me != null && !Me.heroes.Any(h => !h.bench && h.slot == cell))
                    return cell;
            return -1;
        }

        void UpdateTutorial()
        {
            // Step 0 means no tutorial: in a running battle the later hints update, otherwise they
            // are hidden.
            if (tutorialStep == 0) { if (!home && started && state != null) UpdateLaterHints(); else HideLaterHint(); return; }
            // Leaving the battle or losing the simulation ends the tutorial.
            if (home || simulation == null || state == null || !started) { StopTutorial(); return; }
            // Пока экран просит имя, шаги стоят.
            if (tutorialAsking || tutorialStep == TutorialSteps) return;
            var me = Me;
            if (me == null) return;
            AdvanceTutorial(me);
            // The step may have just become final or been stopped, so nothing is painted then.
            if (tutorialStep == TutorialSteps || tutorialStep == 0) return;
            PaintTutorial(DescribeTutorial(me));
        }

        /// <summary>
        /// Checks the current step's goal and moves on when it is met. Steps not listed here (1, 4,
        /// 6, 12, 16, 19) move only on a tap.
        /// </summary>
        void AdvanceTutorial(Player me)
        {
            var bran = TutorialHero("bran");
            var lira = TutorialHero("lira");
            var mira = TutorialHero("mira");
            var prep = state.phase == "prep";
            if (tutorialWatching)
            {
                // Watching steps follow a combat round: 11 and 26 resume when prep returns.
                if (tutorialStep == 11 && prep) GoTutorial(12);
                else if (tutorialStep == 26 && prep) GoTutorial(27);
                else if (tutorialStep == 30 && me.inventory.Count > 0) GoTutorial(31);
                else if (tutorialStep == 30 && prep) GoTutorial(me.heroes.Any(h => h.item != "") ? TutorialSteps : 30);
                return;
            }
            switch (tutorialStep)
            {
                case 2:
                    // After Bran is bought, a free-placement map with Bran on the bench goes to
                    // step 3 for placing him, and otherwise to step 4.
                    if (bran != null) { CloseModal(); GoTutorial(FreePlacementMap && bran.bench ? 3 : 4); }
                    else if (tavernOpen) GoTutorial(3);
                    break;
                case 3:
                    if (bran != null && !bran.bench) { CloseModal(); GoTutorial(4); }
                    else if (FreePlacementMap && bran != null) { if (tavernOpen) CloseModal(); }
                    else if (!tavernOpen) GoTutorial(2);
                    break;
                case 5:
                    // The step is done once two heroes stand on the board.
                    if (me.heroes.Count(h => !h.bench) >= 2) { CloseModal(); GoTutorial(6); }
                    // На свободном поле призыв закрывается, когда Лира сидит в лавке.
                    else if (FreePlacementMap && tavernOpen && TutorialHero("lira")?.bench == true) CloseModal();
                    break;
                case 7:
                    if (battleEmotesSent > 0) GoTutorial(8);
                    break;
                case 8:
                    if (cameraTopDown) GoTutorial(9);
                    break;
                case 9:
                    if (!cameraTopDown) GoTutorial(10);
                    break;
                case 10:
                    if (!prep) GoTutorial(11);
                    break;
                case 11:
                    // Step 11 waits at least 5 s before it starts watching the fight.
                    if (TutorialShownFor >= 5f) tutorialWatching = true;
                    break;
                case 13:
                    if (damageOpen) GoTutorial(14);
                    break;
                case 14:
                    if (!damageOpen) GoTutorial(15);
                    break;
                case 20:
                    if (alliancesCollapsed) GoTutorial(21);
                    break;
                case 21:
                    if (!alliancesCollapsed) GoTutorial(22);
                    break;
                case 22:
                    if (codexRace >= 0) GoTutorial(23);
                    break;
                case 23:
                    if (codexRace >= 0 && bookSort == 1) GoTutorial(24);
                    break;
                case 24:
                    if (codexRace >= 0 && bookTab == 1) GoTutorial(25);
                    break;
                case 25:
                    if (codexRace < 0) GoTutorial(26);
                    break;
                case 27:
                    if (ViewedPlayer?.id == TutorialOpponentId) GoTutorial(28);
                    break;
                case 28:
                    if (ViewedPlayer?.id == playerId) GoTutorial(29);
                    break;
                case 15:
                    // The step waits until Bran reaches 2 stars.
                    if (bran is { stars: >= 2 }) { CloseModal(); GoTutorial(16); }
                    break;
                case 17:
                    if (mira != null)
                    {
                        CloseModal();
                        // Мира в лавке или свободное поле — шаг перемещения; иначе сразу дальше.
                        GoTutorial(mira.bench || FreePlacementMap ? 18 : 19);
                    }
                    break;
                case 18:
                    // The move counts once Mira is on the board in a slot other than the recorded
                    // one, or if she no longer exists.
                    if (mira == null || (!mira.bench && mira.slot != tutorialMiraFrom))
                        { movingUid = -1; GoTutorial(19); }
                    break;
                case 26:
                    if (!prep) tutorialWatching = true;
                    break;
                case 29:
                    // The step needs tavern level 2 or higher.
                    if (me.tavern >= 2) { CloseModal(); GoTutorial(30); }
                    break;
                case 30:
                    if (!prep) tutorialWatching = true;
                    break;
                case 31:
                    // Step 31 stays at least 6 s and finishes directly if an item is already
                    // equipped.
                    if (prep && TutorialShownFor >= 6f)
                        GoTutorial(me.heroes.Any(h => h.item != "") ? TutorialSteps : 32);
                    break;
                case 32:
                    if (me.heroes.Any(h => h.item != "")) { CloseModal(); GoTutorial(TutorialSteps); }
                    break;
            }
        }

        /// <summary>
        /// Taps advance only steps 1, 4, 6, 12, 16, 19 and, during prep, 31. Taps within 0.45 s of
        /// a step change are ignored, so one tap cannot skip two steps.
        /// </summary>
        void OnTutorialShadeTap()
        {
            if (tutorialAsking || tutorialStep == 0 || tutorialWatching) return;
            if (TutorialShownFor < 0.45f) return;
            if (tutorialStep == 1) GoTutorial(2);
            else if (tutorialStep == 4) GoTutorial(5);
            else if (tutorialStep == 6) GoTutorial(7);
            else if (tutorialStep == 12) GoTutorial(13);
            else if (tutorialStep == 16) GoTutorial(17);
            else if (tutorialStep == 19) GoTutorial(20);
            else if (tutorialStep == 31 && state.phase == "prep") GoTutorial(32);
        }

    #endregion
    }
}
