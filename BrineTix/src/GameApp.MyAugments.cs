/*
 * Turns pair and class bonus settings into localized text for the battle screen. It also builds
 * three pieces of in-battle UI: the top-bar augments button with its count, glow and countdown;
 * the modal list of an owner's taken augments; and a latency readout. BuildTopAugmentsButton
 * creates the button and caches its parts, and UpdateTopAugmentsButton then refreshes them on
 * later calls. UpdateTopAugmentsButton rebuilds the open list through OpenMyAugments whenever
 * MyAugmentsKey no longer matches the key stored at the last build. UpdatePingIndicator creates
 * its layer lazily through EnsurePingLayer and keeps a stall count that resets whenever the room
 * code and token change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix {
    public sealed partial class GameApp : MonoBehaviour {
        /// <summary>
        /// Any unbenched hero with the id is enough, so extra copies of the same hero don't change
        /// the answer.
        /// </summary>
        private static bool PairOnField(Player p, string heroId) {
            foreach (Hero h in p.heroes) if (!h.bench && h.id == heroId) return true;
            return false;
        }
        /// <summary>
        /// Counts the pair's listed ids that have an unbenched hero on the field; a two-hero pair
        /// with only the first member fielded gives 1.
        /// </summary>
        private static int PairCount(Player p, int pair) {
            int n = 0;
            foreach (string id in Marks.Pairs[pair].heroes) if (PairOnField(p, id)) n++;
            return n;
        }
        /// <summary>
        /// The number of heroes the pair lists, which is the most PairCount can return.
        /// </summary>
        private static int PairTop(int pair) { return Marks.Pairs[pair].heroes.Length; }
        /// <summary>
        /// Whether the bonus is on comes from Marks.PairActive, not from comparing PairCount with
        /// PairTop.
        /// </summary>
        private static bool PairLit(Player p, int pair) { return Marks.PairActive(p, pair); }
        /// <summary>
        /// Returns indices, in Marks.Pairs order, of pairs with at least one member on the field; a
        /// null player gives an empty list rather than null.
        /// </summary>
        private static List<int> ActivePairs(Player p) {
            List<int> list = new List<int>();
            if (p == null) return list;
            for (int i = 0; i < Marks.Pairs.Length; i++) if (PairCount(p, i) > 0) list.Add(i);
            return list;
        }
        /// <summary>
        /// Returns the first listed member whose id differs from the hero's. It returns null for a
        /// null hero, for a pairIndex outside Marks.Pairs, or when no other id is listed.
        /// </summary>
        private static HeroDef PairPartner(HeroDef hero) {
            if (hero == null || hero.pairIndex < 0 || hero.pairIndex >= Marks.Pairs.Length) return null;
            foreach (string id in Marks.Pairs[hero.pairIndex].heroes) if (id != hero.id) return Catalog.Hero(id);
            return null;
        }
        /// <summary>
        /// Sums over every class whose bonusType is "destroyers" and where the player has a step;
        /// each adds kills times that step's power, capped at its extra. With 5 kills, power 0.02
        /// and extra 0.08, it adds min(0.08, 0.10) = 0.08. No kills or a null player gives 0.
        /// </summary>
        private static float DestroyerPercent(Player p) {
            if (p == null || p.destroyerKills <= 0) return 0f;
            float p2 = 0f;
            for (int k = 0; k < Marks.Classes.Length; k++) {
                ClassConfig c = Marks.Classes[k];
                if (c.bonusType != "destroyers") continue;
                // A negative step means no threshold is reached, and such a class adds nothing.
                int step = Marks.Step(p, k);
                if (step >= 0) p2 += Math.Min(c.extra[step], p.destroyerKills * c.power[step]);
            }
            return p2;
        }
        private static string MarkTitle(string name, int shown, int top) { return RiftText.Get("battle.alliances.tile_title", name, shown, top); }
        private static string ClassStepLine(int cls, int step) { return ClassStepLineOf(cls, step, false); }
        /// <summary>
        /// The tip flag switches only the key prefix, so tooltips and step lines share one choice
        /// of key suffix and the same arguments.
        /// </summary>
        private static string ClassStepLineOf(int cls, int step, bool tip) {
            string prefix = tip ? "bonus.tip." : "bonus.step.";
            ClassConfig c = Marks.Classes[cls];
            int th = c.thresholds[step]; float power = c.power[step]; float extra = c.extra[step];
            // Guardians use "guardians_top" on the last threshold; earlier steps use
            // "guardians_control" when extra is positive and "guardians" otherwise. Hunters turn
            // gold when extra rounds above zero. Destroyers use the team key from teamFromStep
            // onward, but only when teamFromStep is not negative. Any other bonusType is custom.
            string key = c.bonusType switch {
                "guardians" => step != c.thresholds.Length - 1 ? extra > 0f ? "guardians_control" : "guardians" : "guardians_top",
                "hunters" => Math.Round(extra) > 0d ? "hunters_gold" : "hunters",
                "destroyers" => c.teamFromStep >= 0 && step >= c.teamFromStep ? "destroyers_team" : "destroyers",
                _ => "custom",
            };
            // Custom classes take their text from the class's own content entry, with
            // bonusDescription passed along.
            if (key == "custom") return RiftText.Content("class." + c.id, "bonus_description", c.bonusDescription);
            if (key == "guardians_control") return RiftText.Get(prefix + key, th, MarkPercent(power), MarkPercent(extra));
            if (key == "guardians_top") return RiftText.Get(prefix + key, th, MarkPercent(power), MarkPercent(extra), MarkPercent(0.29999995f));
            // Extra is shown here as a rounded whole number, the same rounding the key choice
            // tested.
            if (key == "hunters_gold") return RiftText.Get(prefix + key, th, MarkPercent(power), (int)Math.Round(extra));
            if (key == "guardians" || key == "hunters") return RiftText.Get(prefix + key, th, MarkPercent(power));
            // Only the destroyer keys reach this line, and they get threshold, power and extra as
            // percents.
            return RiftText.Get(prefix + key, th, MarkPercent(power), MarkPercent(extra));
        }
        private static string[] ClassStepLines(int cls) { return ClassStepLinesOf(cls, false); }
        private static string[] ClassTipLines(int cls) { return ClassStepLinesOf(cls, true); }
        /// <summary>
        /// One line per threshold in order, so entry i describes step i.
        /// </summary>
        private static string[] ClassStepLinesOf(int cls, bool tip) {
            string[] r = new string[Marks.Classes[cls].thresholds.Length];
            for (int i = 0; i < r.Length; i++) r[i] = ClassStepLineOf(cls, i, tip);
            return r;
        }
        private static string PairEffect(int pair) {
            PairConfig c = Marks.Pairs[pair];
            // Unknown pair bonus types fall back to the pair's own content text.
            string key = c.bonusType switch { "bossDamage" => "boss_damage", "range" => "range", "attackSpeed" => "attack_speed", "woundedDamage" => "wounded_damage", "slowedDamage" => "slowed_damage", "ultimateCharge" => "ultimate_charge", "overheat" => "overheat", "weaken" => "weaken", _ => "custom" };
            if (key == "custom") return RiftText.Content("pair." + c.id, "bonus_description", c.bonusDescription);
            if (key == "boss_damage") return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power));
            // Range is shown as a plain number; every other effect except ultimate charge formats
            // power as a percent.
            if (key == "range") return RiftText.Get("bonus.pair_effect." + key, MarkNumber(c.power));
            if (key == "attack_speed") return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power));
            if (key == "wounded_damage") return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power), MarkPercent(c.extra));
            if (key == "slowed_damage") return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power));
            if (key == "ultimate_charge") return RiftText.Get("bonus.pair_effect." + key, (int)Math.Round(c.power));
            if (key == "overheat") return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power), MarkPercent(c.extra));
            // Only "weaken" reaches this line: its power is shown as a percent and its extra as a
            // plain number.
            return RiftText.Get("bonus.pair_effect." + key, MarkPercent(c.power), MarkNumber(c.extra));
        }
        private static string PairLine(int pair) { return RiftText.Get("bonus.pair_both", PairEffect(pair)); }
        /// <summary>
        /// Returns an empty string for a null player or a lit pair. Otherwise it names the first
        /// listed member not on the field. If every member is fielded but the pair is still unlit,
        /// the result is also empty.
        /// </summary>
        private static string PairMissingLine(Player p, int pair) {
            if (p == null || PairLit(p, pair)) return "";
            foreach (string id in Marks.Pairs[pair].heroes) if (!PairOnField(p, id)) return RiftText.Get("battle.alliances.pair_missing", PairName(pair), BattleHeroName(Catalog.Hero(id)));
            return "";
        }
        private static string DestroyerNowLine(Player p) { return RiftText.Get("bonus.destroyers_now", MarkPercent(DestroyerPercent(p))); }
        /// <summary>
        /// Recruit and legend augments fit only if FreeBenchUI or FreeFieldUI returns an index of 0
        /// or more. Every other kind fits, and so does everything while Me is null.
        /// </summary>
        private bool AugmentFitsUI(string kind) { return (kind != "recruit" && kind != "legend") || Me == null || FreeBenchUI() >= 0 || FreeFieldUI() >= 0; }
        /// <summary>
        /// A null augment config counts as fitting.
        /// </summary>
        private bool AugmentFitsUI(AugmentConfig a) { return a == null || AugmentFitsUI(a.kind); }
        /// <summary>
        /// Open only during the prep phase, for a local player with hp above 0 and at least one
        /// pending offer.
        /// </summary>
        private bool AugmentChoiceOpen { get => Me != null && Me.hp > 0 && Me.augmentOffers != null && Me.augmentOffers.Length > 0 && state != null && state.phase == "prep"; }
        /// <summary>
        /// Only the first offer's tier decides whether the choice shows as mighty.
        /// </summary>
        private bool AugmentChoiceMighty { get { if (!AugmentChoiceOpen) return false; AugmentConfig offer = Augments.Get(Me.augmentOffers[0]); return offer != null && offer.tier > 0; } }
        /// <summary>
        /// Clamped at zero, so an expired deadline reads 0 and never a negative number.
        /// </summary>
        private float AugmentSecondsLeft { get => state == null ? 0f : Mathf.Max(0f, state.augmentUntil - state.time); }

        // The result backdrop art fills each ornate panel, clipped to its rounded shape, with a
        // gold outline on top.
        private RectTransform OrnateWindow(string name, Transform parent, float x, float y, float width, float height, float scale = 1f) {
            // Children are drawn in creation order: the masked backdrop first, then the gold
            // outline over it. The scale applies to the window root, so every child shrinks with
            // it.
            RectTransform win = CardRect(name, parent, x, y, width, height);
            win.localScale = Vector3.one * scale;
            RectTransform back = CardRect("Result backdrop crop", win, 0f, 0f, width, height);
            HeroCardSurface crop = back.gameObject.AddComponent<HeroCardSurface>();
            crop.top = crop.bottom = Color.white;
            crop.radius = 10f;
            crop.stroke = 0f;
            crop.raycastTarget = false;
            // The rounded surface acts only as the clip shape; hiding the mask graphic keeps its
            // white fill from covering the artwork.
            back.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            ResultArtwork(back, "result-backdrop", 0f, 0f, width, height);
            RectTransform gold = CardRect("Result gold outline", win, 0f, 0f, width, height);
            gold.gameObject.AddComponent<ResultFrameSurface>().raycastTarget = false;
            return win;
        }
        /// <summary>
        /// Only shrinks, never enlarges. For a 1600×900 ui and a 1700×700 window, min(1, 1504/1700
        /// ≈ 0.885, 819/700 ≈ 1.17) gives about 0.885.
        /// </summary>
        private float OrnateScale(float width, float height) {
            return Mathf.Min(1f, Mathf.Min(ui.rect.width * 0.94f / width, ui.rect.height * 0.91f / height));
        }
        /// <summary>
        /// The line and the 20-unit diamond are both centered across the window. The line spans y
        /// to y+4 and the jewel spans y−8 to y+12, so both centers sit at y+2.
        /// </summary>
        private void OrnateRule(Transform parent, float y, float windowWidth, float width = 470f) {
            Graphic line = CardRect("Result separator", parent, (windowWidth - width) * 0.5f, y, width, 4f).gameObject.AddComponent<PlayerDividerSurface>();
            line.color = new Color(1f, 0.81f, 0.43f);
            line.raycastTarget = false;
            CardSymbol("Result separator jewel", parent, HeroPanelIcon.Symbol.Diamond, (windowWidth - 20f) * 0.5f, y - 8f, 20f, 20f, Gold);
        }
        // The picked augment's name, followed by the class, race or hero it was taken for.
        private static string AugmentPickTitle(AugmentPick pick) {
            AugmentConfig a = Augments.Get(pick.id);
            string title = AugmentName(a);
            // With an unknown augment or no param, only the name is returned; a param that matches
            // no class or race also leaves it bare.
            if (a == null || string.IsNullOrEmpty(pick.param)) return title;
            string word = null;
            if (a.kind == "banner") {
                int cls = Array.FindIndex(Marks.Classes, c => c.id == pick.param);
                if (cls >= 0) word = ClassName(cls);
            } else if (a.kind == "blood") {
                int race = Array.FindIndex(Balance.Data.races, r => r.id == pick.param);
                if (race >= 0) word = BattleRaceName(race);
            } else if (a.kind == "legend") {
                word = BattleHeroName(Catalog.Hero(pick.param));
            }
            return string.IsNullOrEmpty(word) ? title : title + " · " + word;
        }

        /// <summary>
        /// The list follows the player being viewed and falls back to the local player.
        /// </summary>
        private Player AugmentsOwner => ViewedPlayer ?? Me;
        /// <summary>
        /// Counts as open only while the stored window still exists inside the current modal, so
        /// another dialog replacing the modal reads as closed.
        /// </summary>
        private bool MyAugmentsOpen => myAugmentsWindow && modal && myAugmentsWindow.IsChildOf(modal.transform);
        /// <summary>
        /// The bar counts as shown only while a choice is open, the bar layer is active and the
        /// expanded choice window is absent.
        /// </summary>
        private bool AugmentBarShown { get => AugmentChoiceOpen && (bool)augmentLayer && augmentLayer.gameObject.activeSelf && !augmentWindow; }

        private void BuildTopAugmentsButton(RectTransform top, float center, float right) {
            // All cached references and shown values are cleared first, and the -1 values force
            // the first update to write the texts. If the button is skipped, topAugmentsButton
            // stays null and updates leave the button alone.
            topAugmentsButton = topAugmentsGlow = topAugmentsTimerPlate = null;
            topAugmentsCount = topAugmentsTimer = null;
            topAugmentsCountShown = topAugmentsSecondsShown = -1;
            float freeWidth = right - (ui.rect.width * 0.5f + 170f + 4f); // the column between the round-status block and the turn block
            float width = Mathf.Min(96f, freeWidth);
            // When the free column is narrower than BarHeight, no button is built.
            if (width < BarHeight) return;
            Button b = CardButton("Top augments", top, right - width, 2f, width, 96f, Color.clear, TopAugmentsPressed, true);
            topAugmentsButton = (RectTransform)b.transform;
            // The 42-unit icon is centered across the tile and vertically on center − 2.
            float iconX = (width - 42f) * 0.5f, iconY = center - 2f - 42f * 0.5f;
            RectTransform glow = CardRect("Top augments glow", b.transform, iconX - 8f, iconY - 8f, 58f, 58f);
            // Rings are built from the widest (ring 6, spread 13.2) inward, so inner rings draw on
            // top. Border alpha falls by 0.7 per ring: 0.55 for ring 1, 0.385 for ring 2, and so
            // on. Only ring 1 gets a fill, at alpha 0.16.
            for (int ring = 6; ring >= 1; ring--) {
                float spread = ring * 2.2f;
                HeroCardSurface halo = CardRect("Top augments glow ring", glow, -spread, -spread, 58f + 2f * spread, 58f + 2f * spread).gameObject.AddComponent<HeroCardSurface>();
                halo.top = halo.bottom = new Color(1f, 0.78f, 0.36f, ring == 1 ? 0.16f : 0f);
                halo.border = new Color(1f, 0.8f, 0.4f, 0.55f * Mathf.Pow(0.7f, ring - 1));
                halo.radius = 12f + spread;
                halo.stroke = 2.4f;
                halo.raycastTarget = false;
            }
            CanvasGroup glowGroup = glow.gameObject.AddComponent<CanvasGroup>();
            // The glow rings must not catch clicks meant for the button; the glow only shows
            // while a choice waits.
            glowGroup.blocksRaycasts = false;
            glowGroup.interactable = false;
            topAugmentsGlow = glow;
            // Starts hidden; the update switches it on while the bar is shown.
            glow.gameObject.SetActive(false);
            AugmentBarPicture(b.transform, "Top augments icon", iconX, iconY, 42f);
            // A gold-edged count badge sits on the icon's corner, nudged half a step out of it
            // so the icon stays readable behind it.
            HeroCardSurface countPlate = DockSurface("Top augments count plate", b.transform,
                iconX + 42f - 24f * 0.55f, iconY + 42f - 16.8f, 24f, 24f,
                new Color(0.06f, 0.1f, 0.18f), new Color(0.02f, 0.04f, 0.09f), 12f);
            countPlate.stroke = 1.4f;
            countPlate.border = AugmentGoldEdge;
            // The text box is wider than its 24-unit plate and shifted 4 left, so it stays
            // centered while overflow lets longer counts spill past the edges.
            topAugmentsCount = HudText(countPlate.transform, "", -4f, 0f, 32f, 24f,
                17, Gold, TextAnchor.MiddleCenter);
            topAugmentsCount.name = "Top augments count";
            topAugmentsCount.fontStyle = FontStyle.Bold;
            topAugmentsCount.horizontalOverflow = HorizontalWrapMode.Overflow;
            // The countdown rides under the tile in a dark plate with a gold border, no wider
            // than the tile.
            float plateWidth = Mathf.Min(width, 64f);
            float plateHeight = 26f;
            HeroCardSurface timerPlate = DockSurface("Top augments timer", b.transform,
                (width - plateWidth) * 0.5f, iconY + 42f + 6f, plateWidth, plateHeight, new Color(0.05f, 0.09f, 0.16f, 0.96f), new Color(0.02f, 0.04f, 0.09f, 0.96f), plateHeight * 0.5f);
            timerPlate.stroke = 1.6f;
            timerPlate.border = AugmentGoldEdge;
            topAugmentsTimer = HudText(timerPlate.transform, "", 0f, 0f, plateWidth, plateHeight, 18, Cream, TextAnchor.MiddleCenter);
            topAugmentsTimer.name = "Top augments timer text";
            topAugmentsTimer.horizontalOverflow = HorizontalWrapMode.Overflow;
            topAugmentsTimerPlate = (RectTransform)timerPlate.transform;
            timerPlate.gameObject.SetActive(false);
            // Fills in the count right away instead of waiting for the next update.
            UpdateTopAugmentsButton();
        }

        // While the choice bar is up the button expands it; otherwise it opens the list of
        // taken augments.
        private void TopAugmentsPressed() {
            if (AugmentBarShown) AugmentExpand(); else OpenMyAugments();
        }

        // Keeps the count, the glow and the countdown current, and rebuilds the open list
        // when its contents change.
        private void UpdateTopAugmentsButton() {
            // Does nothing on the home screen or without a battle state or local player.
            if (home || state == null || Me == null) return;
            if (topAugmentsButton) {
                // A null owner shows 0. Each text is reassigned only when its value changes.
                int count = AugmentsOwner?.augments.Count ?? 0;
                if (count != topAugmentsCountShown) {
                    topAugmentsCountShown = count;
                    topAugmentsCount.text = count.ToString();
                }
                bool glow = AugmentBarShown;
                // The glow and the timer plate switch together. Resetting the shown seconds forces
                // the timer text to be written on the next glowing update.
                if (topAugmentsGlow.gameObject.activeSelf != glow) {
                    topAugmentsGlow.gameObject.SetActive(glow);
                    topAugmentsTimerPlate.gameObject.SetActive(glow);
                    topAugmentsSecondsShown = -1;
                }
                if (glow) {
                    // The pulse swings between 0.44 and 1.0, giving a scale of about 0.992 to
                    // 1.02. It uses unscaled time, so it keeps moving when the time scale is
                    // changed.
                    float pulse = (0.72f + 0.28f * Mathf.Sin(Time.unscaledTime * 4.2f));
                    topAugmentsGlow.localScale = Vector3.one * (0.97f + 0.05f * pulse);
                    topAugmentsGlow.GetComponent<CanvasGroup>().alpha = pulse;
                    // Rounds up, so 0.2 seconds left reads 1 and 0 appears only once no time
                    // remains.
                    int secs = Mathf.CeilToInt(AugmentSecondsLeft);
                    if (secs != topAugmentsSecondsShown) {
                        topAugmentsSecondsShown = secs;
                        topAugmentsTimer.text = RiftText.Get("battle.augment.timer", secs);
                    }
                }
            }
            if (MyAugmentsOpen && MyAugmentsKey() != myAugmentsKey) OpenMyAugments(true);
        }
        /// <summary>
        /// The key holds the owner id, the localized heading and each pick's id=param in order. A
        /// change of owner, language or picks therefore gives a new key, and a missing owner gives
        /// an empty key.
        /// </summary>
        private string MyAugmentsKey() {
            Player p = AugmentsOwner;
            if (p == null) return "";
            StringBuilder key = new StringBuilder(p.id).Append('|').Append(RiftText.Get("battle.augment.taken"));
            foreach (AugmentPick pick in p.augments) key.Append('|').Append(pick.id).Append('=').Append(pick.param);
            return key.ToString();
        }
        private void OpenMyAugments(bool rebuilt = false) {
            Player p = AugmentsOwner;
            if (home || p == null) return;
            // A fresh open plays the sound only when no modal exists, then closes any current
            // modal. A rebuild skips both steps.
            if (!rebuilt && !MyAugmentsOpen) { if (!(bool)modal) GameAudio.Play("ui_open", 1f); CloseModal(); }
            RectTransform m = Modal("", "", true);
            // Pressing off the window closes it.
            Button closeModal = m.GetChild(0).gameObject.AddComponent<Button>();
            closeModal.transition = Selectable.Transition.None;
            closeModal.onClick.AddListener(CloseModal);

            // Stored for UpdateTopAugmentsButton to compare against.
            myAugmentsKey = MyAugmentsKey();
            float windowWidth = MyAugmentsWidth;
            float detailTop = 104f;
            float textLeft = 128f;
            // Text starts at 128 and leaves the 28-unit row margin plus 18 units of right padding.
            float textWidth = windowWidth - textLeft - 28f - 18f;
            // Rows are laid out here at a placeholder height, then moved into the window and sized
            // once the total height is known.
            RectTransform rows = CardRect("My augments rows", m, 0f, 0f, windowWidth, 10f);
            float y = 0f;
            if (p.augments.Count == 0) {
                Text empty = HudText(rows, RiftText.Get("battle.augment.none"), 28f, 0f, windowWidth - 56f,
                    90f, 24, Muted, TextAnchor.MiddleCenter);
                empty.name = "My augments empty";
                empty.fontStyle = FontStyle.Normal;
                y = 90f;
            }
            for (int i = 0; i < p.augments.Count; i++) {
                AugmentPick pick = p.augments[i];
                AugmentConfig a = Augments.Get(pick.id);
                // Unknown augment ids get no row, though they still count in the key and in the
                // empty check.
                if (a == null) continue;
                // The description is created and measured before its row exists, because the row's
                // height depends on the wrapped text.
                Text desc = HudText(rows, AugmentDescription(a), 0f, 0f, textWidth, 1f, 20, CardSilver, TextAnchor.UpperLeft);
                desc.name = "My augment description";
                desc.fontStyle = FontStyle.Normal;
                desc.horizontalOverflow = HorizontalWrapMode.Wrap;
                desc.verticalOverflow = VerticalWrapMode.Overflow;
                desc.lineSpacing = 1.05f;
                desc.rectTransform.sizeDelta = new Vector2(textWidth, 10f);
                float descHeight = Mathf.Ceil(desc.preferredHeight) + 2f;
                // A row is at least 88 tall; otherwise 48 for the heading, plus the text, plus 14.
                // A preferred height of 61.3 becomes 62 + 2 = 64, giving a row of 126.
                float rowHeight = Mathf.Max(88f, 48f + descHeight + 14f);
                RectTransform row = CardRect("My augment " + i, rows, 28f, y, windowWidth - 56f, rowHeight);
                HeroCardSurface rowSurface = row.gameObject.AddComponent<HeroCardSurface>();
                rowSurface.top = new Color(0.06f, 0.12f, 0.21f, 0.96f);
                rowSurface.bottom = new Color(0.03f, 0.07f, 0.14f, 0.96f);
                rowSurface.border = a.tier > 0 ? new Color(0.74f, 0.5f, 1f, 0.7f) : AugmentTileEdge;
                rowSurface.radius = 6f;
                rowSurface.stroke = 1.4f;
                rowSurface.raycastTarget = false;
                float iconY = (rowHeight - 64f) * 0.5f;
                // The mighty frame is 72 square behind the 64-unit icon, 4 units larger on each
                // side. It is built first so the picture draws over it.
                if (a.tier > 0) {
                    HeroCardSurface spine = DockSurface("My augment mighty frame", row, 12f, iconY - 4f, 72f, 72f,
                        MightyEdgeTop, MightyEdgeBottom, 7f);
                    spine.stroke = 2f;
                    spine.border = Gold;
                }
                SkinPicture("My augment picture", row, AugmentIcon(a.id), 16f, iconY, 64f, 64f);
                Text name = HudText(row, AugmentPickTitle(pick), textLeft - 28f, 12f,
                    textWidth, 34f, 24, a.tier > 0 ? new Color(1f, 0.86f, 0.55f) : Color.white, TextAnchor.MiddleLeft);
                name.name = "My augment name";
                BrineTix.Localization.LocalizedUGUIFont.SetRole(name, BrineTix.Localization.RiftFontRole.Heading);
                FitLine(name, textWidth, 24, 16);
                // Moved into its finished row, 48 units below the row's top, at its measured
                // height.
                desc.transform.SetParent(row, false);
                desc.rectTransform.anchoredPosition = new Vector2(textLeft - 28f, -48f);
                desc.rectTransform.sizeDelta = new Vector2(textWidth, descHeight);
                // Rows are 10 units apart.
                y += rowHeight + 10f;
            }
            // The bottom margin is the row gap only, so the window hugs the last row.
            if (p.augments.Count > 0) y -= 10f;
            // The 104-unit heading area, the rows and a 30-unit bottom margin.
            float containerHeight = detailTop + y + 30f;
            // Tall windows shrink to fit 860 units: 1075 tall gives 0.8. The window is centered in
            // a 1600×900 frame and kept at least 20 from the top.
            float fit = Mathf.Min(1f, 860f / containerHeight);
            RectTransform win = OrnateWindow("My augments window", m, (1600f - windowWidth * fit) * 0.5f,
                Mathf.Max(20f, (900f - containerHeight * fit) * 0.5f), windowWidth, containerHeight, fit);
            myAugmentsWindow = win;
            HeroCardSurface innerBg = CardRect("My augments veil", win, 0f, 0f, windowWidth, containerHeight).gameObject.AddComponent<HeroCardSurface>();
            innerBg.top = new Color(0.035f, 0.075f, 0.14f, 0.86f);
            innerBg.bottom = new Color(0.02f, 0.045f, 0.09f, 0.9f);
            innerBg.radius = 10f;
            innerBg.stroke = 0f;
            // Index 1 puts the veil above the masked backdrop and below the gold outline.
            innerBg.transform.SetSiblingIndex(1);
            bool mine = p.id == playerId;
            // Another player's list names its owner in the heading.
            AugmentTitle(win, mine ? RiftText.Get("battle.augment.taken") : RiftText.Get("battle.augment.taken_of", BattlePlayerName(p)),
                90f, windowWidth - 90f, 48f, 32);
            OrnateRule(win, 86f, windowWidth, 420f);
            Button close = BattleClose("Close my augments", win, windowWidth - 24f - 48f, 22f, 48f, CloseModal);
            TouchArea(close, 88f, 80f);
            // The rows are moved into the finished window, pushed below the heading area and sized
            // to their content height.
            rows.SetParent(win, false);
            rows.anchoredPosition = new Vector2(0f, -detailTop);
            rows.sizeDelta = new Vector2(windowWidth, y);
        }

        // The connection readout: latency and stalls of the current battle, colored by quality.
        private bool PingShown => BattlePreferences.ShowPing && online && !home && started && state != null && ui;
        private void UpdatePingIndicator() {
            bool shown = PingShown;
            // Latency is only probed while the readout is shown.
            if (account) account.LatencyProbe = shown;
            // Stalls are fetched before the visibility check, so this runs on every call.
            int stalls = network != null ? network.TakeStalls() : 0;
            if (!shown) {
                if (pingLayer) pingLayer.gameObject.SetActive(false);
                return;
            }
            float now = Time.unscaledTime;
            string battle = roomCode + token;
            // The room code plus token identifies the battle; a new one resets the stall count and
            // the flash.
            if (battle != pingBattle) { pingBattle = battle; battleStalls = 0; stallFlashUntil = 0f; }
            // Stalls count only when no resume is pending, the link isn't lost, more than 1 second
            // has passed since pingArmedAt and the battle hasn't ended. Each counted batch flashes
            // red for 1.5 seconds and forces an immediate text refresh.
            if (stalls > 0 && !resumePending && !LinkLost && now - pingArmedAt > 1f && state.phase != "ended") { battleStalls += stalls; stallFlashUntil = now + 1.5f; pingRefreshAt = 0f; }
            // A late frame marks the link as delayed until it runs clean again.
            bool delayed = network != null && !resumePending && network.SinceLastFrame > 0.2 && state.phase != "ended";
            EnsurePingLayer();
            if (!pingLayer.gameObject.activeSelf) pingLayer.gameObject.SetActive(true);
            int latency = account ? account.LatencyMilliseconds : -1;
            // Text rewrites are throttled to once per PingTextRefresh; color still updates on
            // every call.
            if (now >= pingRefreshAt) {
                pingRefreshAt = now + PingTextRefresh;
                string baseText = latency >= 0 ? RiftText.Get("battle.ping.latency", latency) : RiftText.Get("battle.ping.unknown");
                string text = battleStalls > 0 ? RiftText.Get("battle.ping.stalls", baseText, battleStalls) : baseText;
                if (pingText.text != text) pingText.text = text;
            }
            // Delayed answers and fresh stall marks both light it hot.
            Color want = (delayed || now < stallFlashUntil) ? PingRed : latency < 0 ? Muted : latency <= PingGood ? PingGreen : latency <= PingFair ? PingYellow : PingRed;
            if (pingText.color != want) pingText.color = want;
        }
        private void EnsurePingLayer() {
            // Built once; pingLaidFor is zeroed so the layout below runs on the first call.
            if (!pingLayer) {
                pingLayer = new GameObject("Battle ping", typeof(RectTransform)).GetComponent<RectTransform>();
                pingLayer.SetParent(ui, false);
                // As the first sibling it draws beneath the rest of the UI.
                pingLayer.SetAsFirstSibling();
                // Bottom-left anchors and pivot place the layer by its lower-left corner, measured
                // from the ui's lower-left corner.
                pingLayer.anchorMin = pingLayer.anchorMax = pingLayer.pivot = Vector2.zero;
                RectTransform tr = new GameObject("Battle ping text", typeof(RectTransform), typeof(RiftUGUIText)).GetComponent<RectTransform>();
                tr.SetParent(pingLayer, false);
                tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = tr.offsetMax = Vector2.zero;
                pingText = tr.GetComponent<Text>();
                pingText.font = font;
                LocalizedUGUIFont.Attach(pingText);
                pingText.alignment = TextAnchor.MiddleRight;
                pingText.raycastTarget = false;
                pingText.horizontalOverflow = HorizontalWrapMode.Overflow;
                pingText.verticalOverflow = VerticalWrapMode.Overflow;
                Outline outline = pingText.gameObject.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.75f);
                outline.effectDistance = new Vector2(1.5f, -1.5f);
                pingLaidFor = Vector2.zero;
                pingRefreshAt = 0f;
            }
            Vector2 size = ui.rect.size;
            // Layout is redone only when the ui size changes.
            if (size == pingLaidFor) return;
            pingLaidFor = size;
            // For a width of 1600 at scale 1: inset 35.2, area 1529.6, gap ≈ 237.1, and right ≈
            // 1432.3. The width is then ≈ 521.6 and the left edge ≈ 910.7. The font is 19, clamped
            // to 14–24.
            float dock = size.x;
            float scale = DockHeight / 228f;
            float inset = dock * 0.022f, area = dock - inset * 2f;
            float gap = area * 0.155f, side = 14f * scale, right = inset + area - side - gap * 0.5f;
            float width = gap * 2.2f, height = 28f * scale;
            pingLayer.anchoredPosition = new Vector2(right - width, 0f);
            pingLayer.sizeDelta = new Vector2(width, height);
            pingText.fontSize = Mathf.Clamp(Mathf.RoundToInt(19f * scale), 14, 24);
        }
    }
}
