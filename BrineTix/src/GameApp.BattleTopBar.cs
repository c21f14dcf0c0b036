/*
 * Builds the battle screen's tavern offer cards and top resource bar, and keeps the bar's HP, gold
 * and wave clock readouts fitted in place without a rebuild. TavernOffer lays out one card per
 * offer slot and wires its hire button to BuyTavernOffer, which checks for room, marks the slot
 * pending when online and sends a buy command. BuildBattleTopBar sizes text through MeasuredText
 * and places the right-hand items leftward from the settings button: HP, an optional rift counter,
 * gold, then the guild basket. It records goldRight, hpFollowers and the shown values, which
 * UpdateHpInPlace and UpdateGoldInPlace later use to slide items when a value's width changes.
 * Settings open through one overlay that EnsureSettingsOverlay creates on first use.
 */
using System;
using System.Linq;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace BrineTix
{
    public sealed partial class GameApp : MonoBehaviour
    {
        /// <summary>
        /// Builds one 380x530 card for offer slot index; a null or empty id marks the slot sold,
        /// which gets a grey backdrop, grey frame and a sold label instead of hero art. Cards step
        /// 405 units from x=55, so index 2 starts at 865, and the buy button is kept in
        /// tavernBuyButtons[index] for later updates.
        /// </summary>
        void TavernOffer(Transform panel, Player p, int index)
        {
            var id = p.offers[index];
            var sold = string.IsNullOrEmpty(id);
            var def = sold ? null : Catalog.Hero(id);
            var card = CardRect("Tavern offer " + index, panel, 55f + index * 405, 177f, 380f, 530f);
            var artFrame = SkinPicture("Tavern hall", card, "tavern-hall", 5f, 5f, 370f, 520f);
            if (!sold)
            {
                var race = Balance.Data.races[def.race].id;
                // The humans race uses the "race-alliance" sigil; every other race uses "race-"
                // plus its own id.
                var sigil = "race-" + (race == "humans" ? "alliance" : race);
                var hallBackdrop = Resources.Load<Texture2D>("UI/Battle/tavern-" + race);
                artFrame.texture = hallBackdrop;
                artFrame.name = "Tavern race backdrop " + race;
                TavernCover(artFrame, 370f, 520f);
                // The portrait bounds are centered across the 380-wide card, so (380 - width) / 2
                // is the left inset.
                var boundsSize = HeroArtworkLayout.TavernSize * TavernArtScale;
                var artBounds = CardRect("Tavern portrait bounds " + id, card,
                    (380f - boundsSize.x) * 0.5f, TavernArtTop, boundsSize.x, boundsSize.y);
                Artwork("Tavern artwork " + id, artBounds, TavernArtwork(def, OwnerSkin(p, def)));
                TavernFade(card);
                var rarityPanel = CardRect("Tavern rarity", card, 89f, 14f, 202f, 37f);
                var rarityPlate = rarityPanel.gameObject.AddComponent<HeroCardSurface>();
                rarityPlate.radius = 7f;
                rarityPlate.stroke = 1f;
                rarityPlate.border = ItemRarityColor(def.rarity);
                rarityPlate.top = new Color(0.015f, 0.025f, 0.045f, 0.95f);
                rarityPlate.bottom = new Color(0.025f, 0.04f, 0.06f, 0.95f);
                rarityPlate.raycastTarget = false;
                var gem = CardIcon("Tavern rarity gem", rarityPanel, RarityGemIcon,
                    HeroPanelIcon.Symbol.Diamond, 9f, 6f, 25f, 25f, ItemRarityColor(def.rarity));
                // The gem is tinted 20% toward white only when CardIcon returned a RawImage.
                if (gem is RawImage art) art.color = Color.Lerp(ItemRarityColor(def.rarity), Color.white, 0.2f);
                HudText(rarityPanel, BattleRarityName(def.rarity).ToUpperInvariant(),
                    35f, 0f, 155f, 36f, 18, ItemRarityColor(def.rarity), TextAnchor.MiddleCenter);
                BrineTix.Localization.LocalizedUGUIFont.SetRole(HudText(card,
                    BattleHeroName(def), 20f, 389f, 340f, 42f, 31, White, TextAnchor.MiddleCenter),
                    BrineTix.Localization.RiftFontRole.Heading);
                var race2 = HudText(card, BattleRaceName(def.race), 0f, 425f, 160f, 36f, 24,
                    new Color(.95f, .95f, .9f), TextAnchor.MiddleLeft);
                race2.name = "Tavern race label";
                var raceWidth = race2.preferredWidth;
                var raceStart = (330f - raceWidth) * 0.5f;
                race2.rectTransform.anchoredPosition = new Vector2(raceStart + 50f, -425f);
                race2.rectTransform.sizeDelta = new Vector2(raceWidth + 1f, 36f);
                SkinPicture("Tavern race icon", card, sigil, raceStart, 423f, 40f, 40f).uvRect =
                    new Rect(.1f, .1f, 0.8f, 0.8f);
                var raceColor = new Color(.72f, .68f, .49f, 0.8f);
                HudBox("Tavern race left line", card, raceStart - 32f, 443f, 20f, 1f, raceColor).GetComponent<Image>().raycastTarget = false;
                HudBox("Tavern race right line", card, raceStart + 50f + raceWidth + 12f, 443f, 20f, 1f,
                    raceColor).GetComponent<Image>().raycastTarget = false;
                // While the tavern is frozen, every unsold card gets the chains overlay.
                if (p.tavernFrozen)
                    SkinPicture("Tavern chains " + index, card, "tavern-chains", 5f, 163f, 370f, 219f).raycastTarget = false;
            }
            else
            {
                artFrame.color = new Color(.5f, .53f, .56f);
                TavernCover(artFrame, 370f, 520f);
                TavernFade(card);
            }
            var frameColor = sold ? new Color(.62f, .65f, .67f) : ItemRarityColor(def.rarity);
            TavernFrame("Tavern rarity frame " + index, card, 0f, 0f, 380f, 530f, frameColor);
            if (!sold) GuildBadges(card, p, def, index);

            // A pending slot shows an ellipsis and no price; the click handler checks pending
            // again at click time because the button outlives the moment it was built.
            var pending = !sold && TavernOfferPending(index);
            var buy = TavernAction("Tavern buy " + index, card, 16f, 463f, 348f, 57f,
                delegate { if (!sold && !TavernOfferPending(index)) BuyTavernOffer(index); },
                TavernBuyEnabled(p, index), Color.gray, !sold);
            tavernBuyButtons[index] = buy;
            var label = HudText(buy.transform, sold ? RiftText.Get("battle.guild.sold") : pending ? "…" : RiftText.Get("battle.guild.hire"),
                0f, 2f, 348f, 53f, 24, sold ? Muted : new Color(.12f, .065f, .018f),
                TextAnchor.MiddleCenter);
            label.fontStyle = FontStyle.Bold;
            if (pending) label.name = "Tavern buy pending";
            if (!sold && !pending)
            {
                var priceText = HudText(buy.transform, Catalog.HeroCost(id).ToString(), 0f, 7f, 47f, TavernArtTop, 25, Ink, TextAnchor.MiddleLeft);
                var labelWidth = label.preferredWidth;
                var priceWidth = priceText.preferredWidth;
                // Centers the row label, 14 gap, 34 coin, 10 gap, price inside the 348-wide
                // button. Example: label 80 and price 20 give start (348 - 158) / 2 = 95, coin at
                // 189 and price at 95 + 80 + 58 = 233.
                var start = (348f - labelWidth - 14f - 34f - 10f - priceWidth) * 0.5f;
                label.rectTransform.anchoredPosition = new Vector2(start, -2f);
                label.rectTransform.sizeDelta = new Vector2(labelWidth + 1f, 53f);
                TavernCoin(buy.transform, start + labelWidth + 14f, 11f, 34f);
                priceText.rectTransform.anchoredPosition = new Vector2(start + labelWidth + 58f, -7f);
            }
        }

        /// <summary>
        /// Returns at once if the slot is already pending or the index is out of range.
        /// RetargetTavern picks targetSlot first; with no free slot the buy is refused unless the
        /// hero merges with one already owned. Online play records the offered id with a deadline 5
        /// seconds of unscaled time ahead, so the button stays pending until the server answers or
        /// the deadline passes.
        /// </summary>
        void BuyTavernOffer(int index)
        {
            if (TavernOfferPending(index)) return;
            var p = Me;
            if (p == null || index < 0 || index >= p.offers.Length) return;
            RetargetTavern();
            if (targetSlot < 0 && !TavernMerges(p, p.offers[index]))
            {
                Refuse(RiftText.Get("battle.guild.no_room"));
                return;
            }
            if (online && index < p.offers.Length)
            {
                tavernPendingOffer[index] = p.offers[index];
                tavernPendingUntil[index] = UnityEngine.Time.unscaledTime + 5f;
            }
            // A negative targetSlot sends the hero to the bench with slot clamped to 0; otherwise
            // targetBench decides.
            Send(new Command { type = "buy", index = index, bench = targetSlot < 0 || targetBench, slot = Mathf.Max(0, targetSlot) });
            GameAudio.Play("hero_buy");
            // Clears the pad choice and retargets after the send, then reopens the tavern so the
            // cards redraw with the new pending state.
            tavernPadChosen = false;
            RetargetTavern();
            OpenTavern();
        }

        /// <summary>
        /// Uses the localized heading font when one is set, else TutorialSerif.
        /// </summary>
        UnityEngine.Font Serif => BrineTix.Localization.LocalizedUGUIFont.CurrentHeadingFont ? BrineTix.Localization.LocalizedUGUIFont.CurrentHeadingFont : TutorialSerif;

        /// <summary>
        /// The box is centered on centerY with height 1.6 times size, so size 25 at centerY 33
        /// spans 13 to 53; its width then shrinks to the preferred width, rounded up, plus 2. face
        /// only acts as a switch: when set, the heading font role is applied, not the font passed
        /// in.
        /// </summary>
        Text MeasuredText(Transform parent, string value, float x, float centerY, int size,
            Color color, UnityEngine.Font face = null)
        {
            var text = HudText(parent, value, x, centerY - size * 0.8f, 10f, size * 1.6f, size,
                color, TextAnchor.MiddleLeft);
            if (face) BrineTix.Localization.LocalizedUGUIFont.SetRole(text, BrineTix.Localization.RiftFontRole.Heading);
            text.horizontalOverflow = HorizontalWrapMode.Overflow;
            text.rectTransform.sizeDelta = new Vector2(Mathf.Ceil(text.preferredWidth) + 2f, size * 1.6f);
            return text;
        }

        /// <summary>
        /// The button starts 10 wide and 44 tall, centered on centerY, and grows to fit the caption
        /// inset by 6 with 12 of padding, plus the key hint width and 4 when a hint is created. It
        /// returns the caption text, and BarTextWidth reads the width back from its parent.
        /// </summary>
        Text BarTextButton(string name, Transform parent, string caption, float x, float centerY,
            int size, Action action, HotkeyAction? hotkey = null)
        {
            var button = CardButton(name, parent, x, centerY - 22f, 10f,
                44f, Color.clear, action, true);
            var text = MeasuredText(button.transform, caption, 6f, 22f, size, Cream);
            var width = text.rectTransform.sizeDelta.x + 12f;
            if (hotkey is { } action2 && KeyHint(button.transform, action2, width - 2f, 11f, false) is { } key)
                width += key.sizeDelta.x + 4f;
            ((RectTransform)button.transform).sizeDelta = new Vector2(width, 44f);
            return text;
        }

        /// <summary>
        /// Expects text parented directly to a BarTextButton button; gives that button's width less
        /// its 12 padding, key hint included.
        /// </summary>
        static float BarTextWidth(Text text) =>
            ((RectTransform)text.transform.parent).sizeDelta.x - 12f;

        /// <summary>
        /// Adds a clear hit box, centered on the control unless left or top are given; as first
        /// sibling it sits behind the control's other children.
        /// </summary>
        RectTransform TouchArea(Component control, float width, float height,
            float? left = null, float? top = null)
        {
            var target = (RectTransform)control.transform;
            var area = HudBox("Touch area", target,
                left ?? (target.rect.width - width) * .5f,
                top ?? (target.rect.height - height) * .5f,
                width, height, Color.clear);
            area.SetAsFirstSibling();
            return area;
        }

        void BarDividerLine(Transform parent, float x, float centerY, float height = 30f)
        {
            HudBox("Bar divider", parent, x, centerY - height * .5f, 1.5f, height,
                BarDivider).GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// Same layout as the full overload, with the created text and icon discarded.
        /// </summary>
        float ResourceItem(RectTransform top, string asset, string iconName,
            string valueName, string value, Color color, float right, float centerY)
        {
            Text unused;
            RawImage unusedIcon;
            return ResourceItem(top, asset, iconName, valueName, value, color, right, centerY,
                out unused, out unusedIcon);
        }

        /// <summary>
        /// Lays out [32 icon][8 gap][value] so the value ends at right, and returns the icon's left
        /// edge for the next item to the left. Example: value width 50 and right 1000 give
        /// itemStart 910, icon 910 to 942 and value from 950.
        /// </summary>
        float ResourceItem(RectTransform top, string asset, string iconName,
            string valueName, string value, Color color, float right, float centerY,
            out Text text, out RawImage picture)
        {
            text = MeasuredText(top, value, 0f, centerY, 25, color);
            text.name = valueName;
            var valueWidth = text.rectTransform.sizeDelta.x;
            var itemStart = right - valueWidth - 8f - 32f;
            text.rectTransform.anchoredPosition = new Vector2(
                itemStart + 32f + 8f, text.rectTransform.anchoredPosition.y);
            picture = SkinPicture(iconName, top, asset,
                itemStart, centerY - 16f, 32f, 32f);
            return itemStart;
        }

        /// <summary>
        /// Acts only when gold differs from goldShown. The value keeps its right edge at goldRight,
        /// and the icon moves by the same offset so it stays beside the value. Items further left
        /// are not moved; BuildGuildBasket leaves room for a value as wide as "9999".
        /// </summary>
        void UpdateGoldInPlace()
        {
            var p = ViewedPlayer;
            if (p == null || !goldValue || p.gold == goldShown) return;
            goldShown = p.gold;
            goldValue.text = p.gold.ToString();
            var field = goldValue.rectTransform;
            field.sizeDelta = new Vector2(Mathf.Ceil(goldValue.preferredWidth) + 2f, field.sizeDelta.y);
            var newStart = goldRight - field.sizeDelta.x;
            var grew = newStart - field.anchoredPosition.x;
            field.anchoredPosition = new Vector2(newStart, field.anchoredPosition.y);
            if (goldIcon) goldIcon.rectTransform.anchoredPosition += new Vector2(grew, 0f);
        }

        /// <summary>
        /// top holds the canvas width, not a vertical position. The left side carries the exit flag
        /// and a control strip, the center a 340-wide wave plaque with the clock below it, and the
        /// right side settings, HP, gold and the guild basket.
        /// </summary>
        void BuildBattleTopBar(RectTransform overlay, Player player)
        {
            float top = ui.rect.width, center = 33f;
            var bar = CardRect("Battle resources", overlay, 0f, 0f, top, 102f);
            ModernPanel("Battle top bar", bar, 10f, 2f, top - 20f, BarHeight, SurfaceLine, 14f)
                .GetComponent<HeroCardSurface>().raycastTarget = false;
            var exit = CardButton("Match flag", bar, 16f, 2f, 98f, 98f, Color.clear, ExitMenu, true);
            var mark = CardRect("Match pennant", exit.transform, 28f, 0f, 56f, 88f);
            var exitPlate = mark.gameObject.AddComponent<HudPlate>();
            exitPlate.point = 18f;
            exitPlate.radius = 0f;
            exitPlate.raycastTarget = false;
            exit.targetGraphic = exitPlate;
            SkinPicture("Exit flag", mark, "match-flag", 6f, 10f, 44f, 44f);

            // The strip runs from x=116 to 12 short of the plaque, whose left edge is half the
            // width less 170. Example: width 1920 gives safeWidth 790 and contentWidth 662; the
            // Max keeps the later scale above zero.
            var safeWidth = top * .5f - 170f;
            var contentWidth = Mathf.Max(1f, safeWidth - 116f - 12f);
            var placeIcon = CardRect("Battle top bar controls", bar, 116f, 0f, contentWidth, BarHeight);
            float cx = 0f;
            var mapDef = MapAssetLibrary.Get(mapIndex);
            if (mapDef && !string.IsNullOrEmpty(mapDef.locationTitle))
            {
                var mapName = RiftText.Content("map." + Catalog.Maps[mapIndex].id, "location_title",
                    mapDef.locationTitle).ToLowerInvariant();
                // Lowercases the title and capitalizes only its first letter, so "ABC DEF" becomes
                // "Abc def".
                if (mapName.Length > 0) mapName = char.ToUpperInvariant(mapName[0]) + mapName.Substring(1);
                var place = MeasuredText(placeIcon, mapName, cx, center, 28, Cream, Serif);
                place.name = "Location title";
                cx += place.rectTransform.sizeDelta.x + 12f;
                MeasuredText(placeIcon, "•", cx, center, 16, Gold).name = "Location dot";
                cx += 18f;
            }
            cameraModeLabel = BarTextButton("Camera mode", placeIcon, CameraModeCaption, cx, center,
                21, ToggleCameraMode, HotkeyAction.Camera);
            cx += BarTextWidth(cameraModeLabel) + 16f;
            BarDividerLine(placeIcon, cx, center, 26f);
            var damage = BarTextButton("Hero damage", placeIcon, RiftText.Get("battle.damage.action"),
                cx + 10f, center, 21, delegate { OpenDamage(true); }, HotkeyAction.Damage);
            // Shrinks the whole strip when its contents exceed contentWidth and moves it down by
            // center times (1 - d). Example: 800 units needed in 662 gives d of about 0.83 and a
            // shift of about 5.7.
            var d = Mathf.Min(1f, contentWidth / (cx + 10f + BarTextWidth(damage) + 12f));
            placeIcon.localScale = new Vector3(d, d, 1f);
            placeIcon.anchoredPosition = new Vector2(116f, -center * (1f - d));

            var wave = CardRect("Wave plaque", bar, top * .5f - 170f, 0f, 340f, 98f);
            var wavePlate = wave.gameObject.AddComponent<HudPlate>(); wavePlate.taper = 26f; wavePlate.radius = 22f;
            wavePlate.raycastTarget = false;
            // The wave number shown is at least 1, even before the first wave.
            var title = MeasuredText(wave, RiftText.Get("battle.wave.title", Math.Max(1, state.wave)), 0f, 30f, 31, Cream, Serif);
            title.name = "Wave title";
            var titleWidth = title.rectTransform.sizeDelta.x;
            var titleX = (340f - titleWidth) * .5f;
            title.rectTransform.anchoredPosition = new Vector2(titleX, title.rectTransform.anchoredPosition.y);
            foreach (var side in new[] { -1, 1 })
            {
                var x = side < 0 ? titleX - 26f : titleX + titleWidth + 14f;
                CardSymbol("Wave diamond", wave, HeroPanelIcon.Symbol.Diamond, x, 23f,
                    12f, 15f, Gold);
                var lineStart = side < 0 ? x - 44f : x + 18f;
                HudBox("Wave line", wave, lineStart, 30f, 38f, 1f,
                    BarDivider).GetComponent<Image>().raycastTarget = false;
            }
            var localCount = MeasuredText(wave, RiftText.Get("battle.field.count",
                player.heroes.Count(h => !h.bench), FieldLimit(player)), 0f, 70f, 19, Cream);
            localCount.name = "Field count";
            var countWidth = localCount.rectTransform.sizeDelta.x;
            // The 34 offset is the 28-wide icon plus a 6 gap, centered together with the count.
            var counterStart = (340f - countWidth - 34f) * .5f;
            SkinPicture("Field heroes icon", wave, "field-heroes", counterStart, 56f, 28f, 28f);
            localCount.rectTransform.anchoredPosition = new Vector2(counterStart + 34f,
                localCount.rectTransform.anchoredPosition.y);

            var clock = ModernPanel("Wave clock plate", bar, top * .5f - 130f,
                100f, 260f, 34f,
                Color.clear, 17f);
            clock.GetComponent<HeroCardSurface>().raycastTarget = false;
            waveClock = HudText(clock, "", 12f, 0f, 236f, WaveClockHeight, WaveClockFont,
                Cream, TextAnchor.MiddleCenter);
            waveClock.name = "WaveClock";
            waveClock.horizontalOverflow = HorizontalWrapMode.Overflow;
            waveClock.verticalOverflow = VerticalWrapMode.Overflow;
            // Clearing the fitted text makes the next FitWaveClock call size the new label even
            // when its text is unchanged.
            waveClockFitted = null;

            var settings = CardButton("Settings menu", bar, top - 124f, 2f, 106f, 74f,
                Color.clear, OpenSettings, true);
            SkinPicture("Settings gear", settings.transform, "settings-gear", 35f, center - 2f - 19f, 38f, 38f);
            BarDividerLine(bar, top - 110f, center);

            // Counts children before the HP item. The loop below skips the first child created
            // after that point and collects each later active child, so UpdateHpInPlace can slide
            // all of them along with the HP value's left edge.
            int rightLength = bar.childCount;
            var rightAnchor = bar;
            // Falls back to the crystal-gem picture when no hp-icon texture is in Resources.
            var hpIcon = Resources.Load<Texture2D>("UI/Battle/hp-icon") ? "hp-icon" : "crystal-gem";
            var healthText = Math.Max(0, player.hp).ToString() + MaxHpText(player);
            var hpItemStart = ResourceItem(rightAnchor, hpIcon, "HP icon", "HP value",
                healthText, WorldArt.Hex("42E4B8"), top - 128f, center, out hpValue, out RawImage unusedPicture);
            hpShown = Math.Max(0, player.hp);
            BarDividerLine(bar, hpItemStart - 18f, center);
            // Gold ends 36 left of the HP item, with the divider halfway at 18.
            goldRight = hpItemStart - 36f;
            goldShown = player.gold;
            riftCounterValue = null; riftCounterIcon = null;
            // When the rift counter is shown, gold moves left to the edge BuildRiftCounter
            // returns.
            if (RiftCounterShown) goldRight = BuildRiftCounter(bar, center, goldRight);
            ResourceItem(bar, "tavern-coin", "Gold gem", "Gold value", player.gold.ToString(),
                Gold, goldRight, center, out goldValue, out goldIcon);
            // Once the match has ended, or while spectating, only the augments button is placed,
            // without the basket.
            if (started) BuildGuildBasket(bar, center, state.phase != "ended" && !IsSpectating);
            hpFollowers.Clear();
            for (int i = rightLength + 1; i < bar.childCount; i++)
            {
                var child = bar.GetChild(i);
                if (child.gameObject.activeSelf) hpFollowers.Add((RectTransform)child);
            }
        }

        /// <summary>
        /// Acts only when the clamped HP changes. shift is old width minus new width, so the
        /// value's right edge stays fixed while its followers and goldRight move with its left
        /// edge. Example: 14 units growing to 28 gives shift -14, moving everything to its left 14
        /// units left.
        /// </summary>
        void UpdateHpInPlace()
        {
            var p = ViewedPlayer;
            if (p == null || !hpValue) return;
            int health = Math.Max(0, p.hp);
            if (health == hpShown) return;
            hpShown = health;
            hpValue.text = health.ToString() + MaxHpText(p);
            var field = hpValue.rectTransform;
            var oldWidth = field.sizeDelta.x;
            var newWidth = Mathf.Ceil(hpValue.preferredWidth) + 2f;
            field.sizeDelta = new Vector2(newWidth, field.sizeDelta.y);
            var shift = oldWidth - newWidth;
            if (shift == 0f) return;
            field.anchoredPosition += new Vector2(shift, 0f);
            foreach (var follower in hpFollowers)
                if (follower) follower.anchoredPosition += new Vector2(shift, 0f);
            goldRight += shift;
        }

        void BuildGuildBasket(RectTransform top, float center, bool basket = true)
        {
            // Room for the wallet's textual value.
            var valueProbe = MeasuredText(top, "9999", 0f, center, 25, Gold);
            // The probe only measures width and is destroyed at once; basketRight then sits past
            // an 8 gap, a 32 icon and an 18 margin left of gold.
            var valueWidth = valueProbe.rectTransform.sizeDelta.x;
            valueProbe.gameObject.SetActive(false);
            Destroy(valueProbe.gameObject);
            var basketRight = goldRight - valueWidth - 8f - 32f - 18f;
            BarDividerLine(top, basketRight, center, 30f);
            var left = basketRight - 2f;
            if (!basket)
            {
                BuildTopAugmentsButton(top, center, left);
                return;
            }
            var width = 96f;
            if (riftCounterValue)
            {
                // Keep the basket inside its free lane too on narrow screens.
                var roomUp = Mathf.Clamp( (left - (ui.rect.width * .5f + 170f + 4f)) * .5f,
                    BarHeight, 96f);
                width = roomUp;
            }
            if (riftCounterValue)
            {
                // Keeps at least BarHeight plus 0.5 of the free lane beside the basket, but never
                // narrows it below 50.
                var freeWidth = left - (ui.rect.width * .5f + 170f + 4f);
                var minimumRift = BarHeight;
                if (freeWidth - width < minimumRift + 0.5f)
                    width = Mathf.Max(50f, freeWidth - minimumRift - 0.5f);
            }
            var guild = CardButton("Guild basket", top, left - width, 2f,
                width, 96f, Color.clear, OpenGuild, true);
            SkinPicture("Guild basket icon", guild.transform, Resources.Load<Texture2D>("UI/Battle/dock-shop") ? GuildBasketPicture : "tavern-coin",
                (width - 42f) * .5f, center - 2f - 21f, 42f, 42f);
            // Centers the key hint under the basket icon.
            var key = KeyHint(guild.transform, HotkeyAction.Guild, 0f, center - 2f + 21f + 4f, false);
            if (key) key.anchoredPosition = new Vector2((width - key.sizeDelta.x) * .5f, key.anchoredPosition.y);
            BuildTopAugmentsButton(top, center, left - width);
        }

        /// <summary>
        /// Skips work when the text is what was last fitted. The font resets to WaveClockFont; text
        /// wider than 416 gets a smaller size, floored and no lower than WaveClockMinFont, so 520
        /// units gives floor(24 x 416 / 520) = 19. The plate is then resized around its own center:
        /// a plate at x=830 and width 260 (center 960) set to width 300 moves to x=810.
        /// </summary>
        void FitWaveClock()
        {
            if (!waveClock || waveClock.text == waveClockFitted) return;
            waveClockFitted = waveClock.text;
            var plate = (RectTransform)waveClock.rectTransform.parent;
            waveClock.fontSize = WaveClockFont;
            var natural = waveClock.preferredWidth;
            const float horizontalGap = 416f;
            if (natural > horizontalGap)
            {
                waveClock.fontSize = Mathf.Max(WaveClockMinFont,
                    Mathf.FloorToInt(24f * horizontalGap / natural));
                natural = waveClock.preferredWidth;
            }
            var width = Mathf.Clamp(Mathf.Ceil(natural) + 24f, WaveClockMinWidth, WaveClockMaxWidth);
            var centerX = plate.anchoredPosition.x + plate.sizeDelta.x * .5f;
            plate.sizeDelta = new Vector2(width, plate.sizeDelta.y);
            plate.anchoredPosition = new Vector2(centerX - width * .5f, plate.anchoredPosition.y);
            waveClock.rectTransform.sizeDelta = new Vector2(width - 24f, WaveClockHeight);
        }

        /// <summary>
        /// Ignored on the home screen. opening is true unless settings are open and the overlay is
        /// showing. A new open plays a sound only when no modal was up and closes any modal; a
        /// repeat call destroys the current shade and reuses the open window, updating its place. A
        /// new transparent full-screen shade then becomes the modal in both cases.
        /// </summary>
        void OpenSettings()
        {
            if (home) return;
            var opening = !(settingsOpen && settingsOverlay && settingsOverlay.IsOpen);
            if (opening)
            {
                if (!modal) GameAudio.Play("ui_open");
                CloseModal();
            }
            else if (modal) Destroy(modal);
            var scrim = HudBox("Settings window", ui, 0f, 0f, ui.rect.width, ui.rect.height,
                Color.clear);
            FullScreenModalShade(scrim, Color.clear);
            modal = scrim.gameObject; settingsOpen = true;
            EnsureSettingsOverlay();
            var place = IsTraining ? BrineTix.UI.SettingsPlace.Training
                : BrineTix.UI.SettingsPlace.OnlineMatch;
            if (opening) settingsOverlay.Open(place);
            else settingsOverlay.Window.SetPlace(place);
        }

        /// <summary>
        /// Builds the overlay once. Its Closed event calls CloseModal only while settingsOpen, and
        /// Valid reports the overlay usable only off the home screen with settings open.
        /// </summary>
        void EnsureSettingsOverlay()
        {
            if (settingsOverlay) return;
            settingsOverlay = BrineTix.UI.SettingsOverlay.Create(transform);
            var window = settingsOverlay.Window;
            window.Closed += delegate { if (settingsOpen) CloseModal(); };
            window.EmotesChanged += UpdateBattleEmotes;
            window.TrainingSpeedChanged += delegate { ApplyTrainingSpeed(); };
            window.TrainingPreparationChanged += ApplyTrainingPreparation;
            settingsOverlay.Valid = delegate { return !home && settingsOpen; };
        }

        /// <summary>
        /// Closes only the overlay; the modal field and settingsOpen are left as they are.
        /// </summary>
        void HideBattleSettings()
        {
            if (settingsOverlay) settingsOverlay.Close();
        }

        /// <summary>
        /// Read through BattlePreferences on each access; LoadTrainingSettings refreshes those
        /// stored values.
        /// </summary>
        int trainingSpeed => BattlePreferences.TrainingSpeed;
        int trainingPreparation => BattlePreferences.TrainingPreparation;
        void LoadTrainingSettings() => BattlePreferences.Reload();

        /// <summary>
        /// Training is a local simulation that is neither online nor on the home screen.
        /// </summary>
        bool IsTraining => !home && !online && simulation != null;

        bool IsTrainingPaused => IsTraining && simulation.Paused;
    }
}
