/*
 * Adapts the chest-opening screen and the daily chest dialog to the phone layout. BindPhoneChests
 * sets the chest effect strengths and, on phones, wraps the header's counter, title and subtitle
 * in decorated rows. The phoneChestBackdrop field doubles as the phone flag that PhoneChestSummary
 * and ChestLight check. ShowPhoneDailySeries opens "chestPanel" and builds the day's three battle
 * slots, the current chest and the next chest from the account's daily series.
 * TickPhoneDailySeries then keeps that dialog's countdown label up to date while it stays open.
 */
using System;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        void BindPhoneChests()
        {
            // Both phone fields are cleared first so that on a non-phone layout they stay null,
            // which turns PhoneChestSummary and ChestLight into no-ops.
            phoneChestBackdrop = null;
            phoneChestCounterRow = null;
            // Phone styling also needs chestLayer; without it the effects run at full strength and
            // nothing is restructured.
            bool phone = PhoneLayout.Active && chestLayer != null;
            if (chestFx != null)
            {
                // On phones the rays drop to 0.12, the beam to 0.35 and the glow to 0.6 of their
                // full value.
                chestFx.rayStrength = phone ? 0.12f : 1f;
                chestFx.beamStrength = phone ? 0.35f : 1f;
                chestFx.glowStrength = phone ? 0.6f : 1f;
            }
            if (!phone) return;
            chestLayer.AddToClassList("phone-chests");
            // An existing backdrop is reused so that binding again does not add a second one.
            phoneChestBackdrop = chestShade.Q<ChestBackdrop>();
            if (phoneChestBackdrop == null)
            {
                phoneChestBackdrop = new ChestBackdrop();
                chestShade.Add(phoneChestBackdrop);
            }
            phoneChestCounterRow = chestHeader.Q(className: "phone-chest-counter-row");
            // A counter row that already exists means the header was restructured on an earlier
            // bind, so the method stops before it builds the rows a second time.
            if (phoneChestCounterRow != null) return;
            var titleLabel = chestHeader.Q<Label>("chestOpenTitle");
            var subLabel = chestHeader.Q<Label>("chestOpenSubtitle");
            // Adding chestCounter and the two labels to the new rows moves them out of their old
            // parents, because a UI Toolkit element has only one parent.
            phoneChestCounterRow = PhoneChestBox("phone-chest-counter-row");
            phoneChestCounterRow.Add(new ChestRule(false));
            phoneChestCounterRow.Add(chestCounter);
            phoneChestCounterRow.Add(new ChestRule(true));
            var title = PhoneChestBox("phone-chest-title");
            title.Add(new ChestPlate(false));
            title.Add(titleLabel);
            var subPlate = PhoneChestBox("phone-chest-subplate");
            subPlate.Add(new ChestPlate(true));
            subPlate.Add(subLabel);
            var subRow = PhoneChestBox("phone-chest-sub-row");
            subRow.Add(new ChestRule(false));
            subRow.Add(subPlate);
            subRow.Add(new ChestRule(true));
            chestHeader.Add(phoneChestCounterRow);
            chestHeader.Add(title);
            chestHeader.Add(subRow);
        }

        /// <summary>
        /// Containers ignore picking so pointer events reach the elements beneath them.
        /// </summary>
        static VisualElement PhoneChestBox(string className)
        {
            var e = new VisualElement { pickingMode = PickingMode.Ignore };
            e.AddToClassList(className);
            return e;
        }

        void PhoneChestSummary(bool summary)
        {
            // Does nothing when BindPhoneChests ran on a non-phone layout, because the backdrop is
            // then null.
            if (phoneChestBackdrop != null) phoneChestBackdrop.Summary = summary;
        }

        /// <summary>On phones, a chest colour warmed halfway toward a bright highlight.</summary>
        Color ChestLight(Color quality) =>
            phoneChestBackdrop != null ? Color.Lerp(quality, new Color(1f, 0.8f, 0.42f), 0.5f) : quality;

        static Color PhoneRewardColor(string reward, int rarity)
        {
            // Coin rewards get the gold colour whatever their rarity. Rarities 1 to 4 each have
            // their own colour, and any other value, such as 0, falls back to grey.
            if (reward == "coins") return new Color(1f, 0.78f, 0.36f);
            switch (rarity)
            {
                case 1: return new Color(0.36f, 0.82f, 0.46f);
                case 2: return new Color(0.26f, 0.6f, 1f);
                case 3: return new Color(0.68f, 0.38f, 1f);
                case 4: return new Color(1f, 0.74f, 0.26f);
                default: return new Color(0.66f, 0.72f, 0.78f);
            }
        }

        void ShowPhoneDailySeries()
        {
            // The dialog opens with an empty third argument, and the phone content is then built
            // into its panel.
            ShowDialog("chestPanel", RiftText.Get("home.daily_chest"), "");
            BuildPhoneDailySeries();
        }

        void BuildPhoneDailySeries()
        {
            var panel = Find<VisualElement>("chestPanel");
            if (panel == null) return;
            panel.AddToClassList("phone-daily-panel");
            // Any earlier series view is removed so that a rebuild replaces it instead of stacking
            // a second one.
            panel.Q("phoneDailySeries")?.RemoveFromHierarchy();

            // A default DailySeries stands in until the account is ready. A null results string
            // counts as empty, so every slot shows as ahead.
            var series = account.Ready ? account.DailySeries : new DailySeries();
            var results = series.results ?? "";

            var root = PhoneDailyBox("phone-daily");
            root.name = "phoneDailySeries";
            // Only the root takes pointer events. Every child created by PhoneDailyBox or
            // PhoneDailyText ignores them.
            root.pickingMode = PickingMode.Position;
            var body = PhoneDailyBox("phone-daily-body");
            root.Add(body);

            var battles = PhoneDailyBox("phone-daily-battles");
            body.Add(battles);
            battles.Add(PhoneDailyText("phone-daily-heading", RiftText.Get("menu.dailychest.battles_today")));
            var slots = PhoneDailyBox("phone-daily-slots");
            battles.Add(slots);
            // Each of the three slots reads one character of results. For example, "WL" gives a
            // win, a loss and then an ahead slot, because a missing or unknown character counts as
            // ahead.
            for (int i = 0; i < 3; i++)
            {
                char c = i < results.Length ? results[i] : '-';
                var kind = c == 'W' ? SeriesMark.Kind.Win : c == 'L' ? SeriesMark.Kind.Loss : SeriesMark.Kind.Ahead;
                var slot = PhoneDailyBox("phone-daily-slot");
                slot.AddToClassList(kind == SeriesMark.Kind.Loss ? "is-loss" : kind == SeriesMark.Kind.Win ? "is-win" : "is-ahead");
                slot.Add(new SeriesMark(kind));
                slot.Add(PhoneDailyText("phone-daily-slot-label", RiftText.Get(
                    kind == SeriesMark.Kind.Loss ? "menu.dailychest.slot_loss" : kind == SeriesMark.Kind.Win ? "menu.dailychest.slot_win" : "menu.dailychest.slot_ahead")));
                slots.Add(slot);
            }

            body.Add(PhoneDailyBox("phone-daily-divider"));
            var chestRow = PhoneDailyBox("phone-daily-chests");
            body.Add(chestRow);
            var quality = series.Quality;
            // A negative quality index is clamped to 0, so the next chest offered is then
            // DailyQualities[1].
            int index = Math.Max(0, ChestLoot.QualityIndex(quality));
            // The arrow and the next chest appear only while the series is unfinished and a higher
            // daily quality exists; the highest quality shows alone.
            var next = !series.Complete && index + 1 < ChestLoot.DailyQualities.Length
                ? ChestLoot.DailyQualities[index + 1] : null;
            chestRow.Add(PhoneDailyChest(quality, RiftText.Get(series.Complete ? "menu.dailychest.day_result" : "menu.dailychest.now")));
            if (next != null)
            {
                chestRow.Add(new SeriesArrow());
                chestRow.Add(PhoneDailyChest(next, RiftText.Get("menu.dailychest.on_success")));
            }

            root.Add(PhoneDailyBox("phone-daily-rule"));
            var footer = PhoneDailyBox("phone-daily-footer");
            root.Add(footer);
            footer.Add(PhoneDailyText("phone-daily-rules", RiftText.Get("menu.dailychest.rule_short")));
            footer.Add(PhoneDailyBox("phone-daily-footer-divider"));
            var timer = PhoneDailyBox("phone-daily-timer");
            footer.Add(timer);
            var clock = new RiftIcon { icon = "clock" };
            clock.AddToClassList("phone-daily-clock");
            timer.Add(clock);
            var time = PhoneDailyText("phone-daily-time", RiftText.Get("menu.dailychest.next_series_in", UntilReset()));
            // This name is how TickPhoneDailySeries finds the countdown label again.
            time.name = "phoneDailyTime";
            timer.Add(time);

            var ok = new PrimaryButton { name = "phoneDailyOk", text = RiftText.Get("common.ok").ToUpper(RiftText.Culture) };
            ok.AddToClassList("phone-daily-ok");
            ok.clicked += CloseDialog;
            root.Add(ok);
            panel.Add(root);
        }

        void TickPhoneDailySeries()
        {
            // Stops unless the phone layout is active and the chest dialog is the open one; it
            // also skips quietly when the label is absent.
            if (!PhoneLayout.Active || dialog != "chestPanel") return;
            var time = Find<Label>("phoneDailyTime");
            if (time != null) time.text = RiftText.Get("menu.dailychest.next_series_in", UntilReset());
        }

        static VisualElement PhoneDailyBox(string className)
        {
            var f = new VisualElement { pickingMode = PickingMode.Ignore };
            f.AddToClassList(className);
            return f;
        }

        static Label PhoneDailyText(string className, string text)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList(className);
            return l;
        }

        static VisualElement PhoneDailyChest(string quality, string caption)
        {
            var frame = PhoneDailyBox("phone-daily-chest");
            // The quality string becomes part of two class names, for example
            // "phone-daily-chest--" + quality on the frame and "chest-" + quality on the picture.
            frame.AddToClassList("phone-daily-chest--" + quality);
            var art = PhoneDailyBox("phone-daily-chest-art");
            var glow = new StyleGlow();
            glow.AddToClassList("phone-daily-chest-glow");
            art.Add(glow);
            var pic = PhoneDailyBox("phone-daily-chest-picture");
            pic.AddToClassList("chest-" + quality);
            art.Add(pic);
            frame.Add(art);
            frame.Add(PhoneDailyText("phone-daily-chest-caption", caption));
            frame.Add(PhoneDailyText("phone-daily-chest-name", LocalizedChest(quality)));
            return frame;
        }
    }
}
