/*
 * Lays out the phone version of the mode-selection dialog and fits two kinds of phone text.
 * BindPhoneModes runs only under the phone layout and restyles the existing solo and group mode
 * panels. It moves existing tabs, cards and buttons into new containers, adds labels bound through
 * homeLocalization, and keeps the plate, thumbnails, seat notes, training view and bot chips in
 * fields that it clears at the start of each call. PhonePassLineFit picks a font size for
 * phonePassLevel from measured text, may switch it to a two-line wrap class, stores the result in
 * phoneFitMemo and reruns itself once 400 ms later. PhoneCjkWrap hooks a label so PhoneCjkPhrases
 * rewrites its text whenever the text changes or the label attaches to a panel;
 * PhoneCjkWrapWhilePhone does this at most once per label.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        // ---- Phone score line size fit ----
        // Shrinks the line from 18 down to 13. Below 15 it wraps to two lines when the column has
        // room for them, picking the largest size that still fits.
        private void PhonePassLineFit(bool again)
        {
            Label label = phonePassLevel;
            // A label that is not on a panel has no layout to measure, so nothing is changed.
            if (label == null || label.panel == null)
            {
                return;
            }
            string text = label.text;
            float width = label.contentRect.width;
            float styleSize = label.resolvedStyle.fontSize;
            // Layout and style resolve after attachment, so NaN or tiny values mean the fit has to
            // wait for a later pass; the style is left untouched.
            if (string.IsNullOrEmpty(text) || float.IsNaN(width) || width < 10f || float.IsNaN(styleSize) || styleSize < 1f)
            {
                return;
            }
            // When PhoneFitKept reports true for this width, text and the 18 to 13 range, a first
            // call stops here; only the delayed rerun (again true) goes on to remeasure.
            bool lowered = PhoneFitKept(label, width, text, 18f, 13f);
            if (lowered && !again)
            {
                return;
            }
            // Measures the text on a single line at the current resolved size, with neither axis
            // constrained.
            float natural = label.MeasureTextSize(text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x;
            if (float.IsNaN(natural) || natural < 1f)
            {
                return;
            }
            // unit is line width per point of font size, so one measurement predicts the width at
            // any size; for example, 180 wide at size 18 gives a unit of 10.
            float unit = natural / styleSize;
            // On the rerun, a memo whose unit is within 6% of the new one means the text metrics
            // have barely moved, so the current size is kept.
            if (lowered && phoneFitMemo.TryGetValue(label, out PhoneFitMemo cachedFit) && Mathf.Abs(cachedFit.unit - unit) <= cachedFit.unit * .06f)
            {
                return;
            }
            // Takes the largest size that still fits one line in the width less 2, rounded down to
            // a half point and capped at 18. For example, width 202 and unit 14 give 200/14 =
            // 14.29; doubled that is 28.57, floored to 28, then halved to 14.
            float size = Mathf.Min(18f, Mathf.Floor((width - 2f) / unit * 2f) / 2f);
            // Only sizes under 15 turn on wrapping; sizes from 15 to 18 stay on one line.
            bool wrap = size < 15f;
            if (wrap)
            {
                // Wrapped measurement needs the wrap class applied and white-space resolved to
                // Normal. Until then the class is added and the method returns without setting a
                // size or scheduling the rerun.
                if (!label.ClassListContains("phone-pass-level--wrap") || label.resolvedStyle.whiteSpace != WhiteSpace.Normal)
                {
                    label.AddToClassList("phone-pass-level--wrap");
                    return;
                }
                // Height of one line at the resolved size, measured from a sample string.
                float lineHeight = label.MeasureTextSize("Ag", 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).y;
                if (float.IsNaN(lineHeight) || lineHeight < 1f)
                {
                    return;
                }
                VisualElement column = label.parent;
                if (column == null)
                {
                    return;
                }
                // Free height for the label is the column's content height plus 4, less the
                // label's own margins, less each displayed in-flow sibling with its margins.
                float height = column.contentRect.height + 4f - label.resolvedStyle.marginTop - label.resolvedStyle.marginBottom;
                foreach (VisualElement sibling in column.Children())
                {
                    // Hidden and absolutely positioned siblings take no room in the column's flow.
                    if (sibling == label || sibling.resolvedStyle.display == DisplayStyle.None || sibling.resolvedStyle.position == Position.Absolute)
                    {
                        continue;
                    }
                    // A sibling that is not laid out yet makes the free height unknown, so the fit
                    // is abandoned for now.
                    if (float.IsNaN(sibling.layout.height))
                    {
                        return;
                    }
                    height -= sibling.layout.height + sibling.resolvedStyle.marginTop + sibling.resolvedStyle.marginBottom;
                }
                // With less than one line of room, the method stops without storing anything or
                // changing the size.
                if (float.IsNaN(height) || height < lineHeight)
                {
                    return;
                }
                // 13 is the fallback when no size from 15 down to 13 fits.
                size = 13f;
                // Tries 15, 14.5, 14, 13.5 and 13 in that order, so the first match is the largest
                // size that fits.
                for (float s = 15f; s >= 13f; s -= .5f)
                {
                    // Measuring at the resolved size with the width scaled by styleSize/s stands
                    // in for measuring at size s. For example, width 200, resolved size 18 and s
                    // of 15 measure against 240.
                    float wrapped = label.MeasureTextSize(text, width * styleSize / s, VisualElement.MeasureMode.Exactly, 0f, VisualElement.MeasureMode.Undefined).y;
                    // A size is accepted when the text takes at most about two lines (2.5 line
                    // heights) and its height, scaled back to size s, fits the free height with
                    // 0.5 of slack.
                    if (!float.IsNaN(wrapped) && wrapped <= lineHeight * 2.5f && wrapped * s / styleSize <= height + .5f)
                    {
                        size = s;
                        break;
                    }
                }
            }
            else
            {
                // A one-line size drops the wrap class that an earlier pass may have set.
                label.RemoveFromClassList("phone-pass-level--wrap");
            }
            // Records width, text and range through PhoneFitKeep; the memo keeps size, wrap flag
            // and unit for the 6% check on later passes, and GetValue creates it on first use.
            PhoneFitKeep(label, width, text, 18f, 13f);
            PhoneFitMemo cachedSize = phoneFitMemo.GetValue(label, _ => new PhoneFitMemo());
            cachedSize.size = size;
            cachedSize.wrap = wrap;
            cachedSize.unit = unit;
            // A size within a quarter point of the resolved one is left alone, so no inline size
            // is set that would change nothing.
            if (Mathf.Abs(size - styleSize) > .25f)
            {
                label.style.fontSize = size;
            }
            // Only a first pass schedules the rerun, so each unforced call is followed by at most
            // one delayed pass.
            if (!again)
            {
                label.schedule.Execute(() => PhonePassLineFit(true)).StartingIn(400);
            }
        }

        private void BindPhoneModes()
        {
            // Clearing every phone-modes field first means that any early return below leaves no
            // references to elements from an earlier bind.
            phoneModesPlate = null; phoneModesPlateText = phoneModesSeatsNote = phoneModesGroupSeatsNote = null; phoneModesSoloThumb = phoneModesGroupThumb = phoneModesBotRow = null;
            phoneModesBotChips.Clear();
            phoneModesTraining = null; phoneModesTrainingFitLevel = 0; phoneModesTrainingFitKey = null; phoneModesTrainingFitPending = phoneModesTrainingChipsTight = false;
            // Off the phone layout nothing is built, so the fields stay null and the chip list
            // stays empty.
            if (!PhoneLayout.Active) { return; }
            VisualElement head = Find<VisualElement>("dialogCard").Q(null, "dialog-heading");
            Button close = Find<Button>("closeDialog");
            Label title = Find<Label>("dialogTitle");
            VisualElement soloPanel = root.Q("modePanel");
            VisualElement groupPanel = root.Q("groupModePanel");
            // The phone-modes class on the solo panel marks a dialog that was already built.
            // Without this check, a second call would add every glyph, plate, label and chip
            // again.
            if (head == null || close == null || title == null || soloPanel == null || groupPanel == null || soloPanel.ClassListContains("phone-modes"))
            {
                return;
            }

            // A small emblem in the heading, before the title
            ProfileEmblem glyph = new ProfileEmblem { emblem = ProfileEmblem.Crossed, name = "phoneModesGlyph" };
            glyph.AddToClassList("phone-modes-glyph");
            // Inserting at the title's index places the glyph just before the title.
            head.Insert(head.IndexOf(title), glyph);
            // A plate in the heading, before the close button, that names the choices about to be
            // committed to. The dialog title stays as it is.
            phoneModesPlate = new VisualElement { name = "phoneModesPlate", pickingMode = PickingMode.Ignore };
            phoneModesPlate.AddToClassList("phone-modes-plate");
            ProfileEmblem plateCrest = new ProfileEmblem { emblem = ProfileEmblem.Rift };
            plateCrest.AddToClassList("phone-modes-plate-crest");
            phoneModesPlate.Add(plateCrest);
            phoneModesPlateText = new Label { name = "phoneModesPlateText", pickingMode = PickingMode.Ignore, enableRichText = false };
            phoneModesPlateText.AddToClassList("phone-modes-plate-text");
            phoneModesPlate.Add(phoneModesPlateText);
            // The plate likewise goes just before the close button; its text is filled elsewhere
            // through phoneModesPlateText.
            head.Insert(head.IndexOf(close), phoneModesPlate);

            foreach (VisualElement panel in new[] { soloPanel, groupPanel })
            {
                // The same steps run for both panels, and prefix keeps the names of the added
                // elements distinct between them.
                bool group = panel == groupPanel;
                string prefix = group ? "pmGroup" : "pmSolo";
                panel.AddToClassList("phone-modes");
                // Reads from the panel's width and switches to the narrow layout below 1000px.
                panel.RegisterCallback<GeometryChangedEvent>(evt => panel.EnableInClassList("phone-modes--narrow", evt.newRect.width < 1000f));

                VisualElement categories = panel.Q(null, "mode-categories");
                foreach (string category in PhoneModesCategories)
                {
                    // Tab names come from the category with its first letter upper-cased; for
                    // example, "ranked" gives categoryRanked in the solo panel and groupCatRanked
                    // in the group panel.
                    string pascal = char.ToUpper(category[0]) + category.Substring(1);
                    Button tab = panel.Q<Button>((group ? "groupCat" : "category") + pascal);
                    if (tab == null) { continue; }
                    // Adding an existing tab to the categories element moves it to the end, so the
                    // tabs that exist end up in PhoneModesCategories order.
                    categories.Add(tab);
                    tab.AddToClassList("phone-modes-tab");
                    VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
                    icon.AddToClassList("phone-modes-tab-icon");
                    tab.Add(icon);
                    // Ranked and casual use crests as-is. Private and training use the phone
                    // textures; where those don't load, a drawn glyph takes their place.
                    if (category == "ranked" || category == "casual")
                    {
                        ProfileEmblem tabEmblem = new ProfileEmblem { emblem = category == "ranked" ? ProfileEmblem.Rift : ProfileEmblem.Crossed };
                        tabEmblem.AddToClassList("phone-modes-tab-emblem");
                        icon.Add(tabEmblem);
                    }
                    else
                    {
                        Texture2D tabGraph = Resources.Load<Texture2D>(category == "private" ? "UI/Toolkit/Phone/phone-mode-private" : "UI/Toolkit/Phone/phone-mode-training");
                        VisualElement tabArt;
                        // Resources.Load returns null when the texture is not found, which selects
                        // the drawn PhoneModeGlyph instead.
                        if (tabGraph != null)
                        {
                            tabArt = new VisualElement { pickingMode = PickingMode.Ignore };
                            tabArt.style.backgroundImage = new StyleBackground(tabGraph);
                        }
                        else
                        {
                            tabArt = new PhoneModeGlyph { kind = category == "private" ? PhoneModeGlyph.ShieldKey : PhoneModeGlyph.Dummy };
                        }
                        tabArt.name = prefix + "Tab" + pascal + "Art";
                        tabArt.AddToClassList("phone-modes-tab-emblem");
                        tabArt.AddToClassList("phone-modes-tab-art");
                        icon.Add(tabArt);
                    }
                    VisualElement rule = new VisualElement { pickingMode = PickingMode.Ignore };
                    rule.AddToClassList("phone-modes-tab-rule");
                    tab.Add(rule);
                    VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                    copy.AddToClassList("phone-modes-tab-copy");
                    tab.Add(copy);
                    (string titleKey, string lineKey) = PhoneModesTabKeys[category];
                    copy.Add(PhoneModesLabel(prefix + "Tab" + pascal + "Title", "phone-modes-tab-title", titleKey));
                    copy.Add(PhoneModesLabel(prefix + "Tab" + pascal + "Line", "phone-modes-tab-line", lineKey));
                }

                // Card names follow the same pattern, for example format8 or groupFormat8; cards
                // that do not exist are skipped.
                foreach (int choice in new[] { 8, 4, 2 })
                {
                    Button card = panel.Q<Button>((group ? "groupFormat" : "format") + choice);
                    if (card == null) { continue; }
                    card.AddToClassList("phone-modes-card");
                    VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                    copy.AddToClassList("phone-modes-card-copy");
                    card.Add(copy);
                    copy.Add(PhoneModesLabel(prefix + "Format" + choice + "Title", "phone-modes-card-title", PhoneModesFormatTitles[choice]));
                    // Both lines get no localization key here, so their text is set elsewhere;
                    // PhoneModesFitLine is applied to each.
                    Label line1 = PhoneModesLabel(prefix + "Format" + choice + "Line1", "phone-modes-card-line", null);
                    PhoneModesFitLine(line1);
                    copy.Add(line1);
                    Label line2 = PhoneModesLabel(prefix + "Format" + choice + "Line2", "phone-modes-card-line", null);
                    PhoneModesFitLine(line2);
                    copy.Add(line2);
                    card.Add(PhoneModesState(prefix + "Format" + choice));
                }

                // The confirm button may be absent, and the null-conditional call then does
                // nothing.
                panel.Q<Button>(group ? "groupModeConfirm" : "confirmMode")?.AddToClassList("phone-modes-confirm");
            }

            // From here on, elements are looked up by name with no null checks, so each named
            // element has to exist in the dialog.
            Find<Label>("pvpNotice").AddToClassList("phone-modes-info");
            PhoneCjkWrap(Find<Label>("pvpNotice"));
            PhoneCjkWrap(Find<Label>("groupRankedOff"));
            // The tier label and the format notes are shown on the PC only.
            Find<Label>("groupRankedTier").AddToClassList("phone-modes-pc-only");
            foreach (int choice in new[] { 8, 4, 2 })
            {
                Find<Label>("groupFormat" + choice + "Note").AddToClassList("phone-modes-pc-only");
            }
            Find<Label>("groupRankedOff").AddToClassList("phone-modes-info");
            // PhoneModesPrivate builds each panel's private options from the named controls,
            // returns the thumbnail and hands back the seat note through the out parameter.
            phoneModesSoloThumb = PhoneModesPrivate(Find<VisualElement>("privateOptions"), "pmSolo", "capacity", "soloArenaPrev", "soloArenaName", "soloArenaNext", "soloBot", out phoneModesSeatsNote);
            phoneModesGroupThumb = PhoneModesPrivate(Find<VisualElement>("groupPrivateView"), "pmGroup", "groupCapacity", "groupArenaPrev", "groupArenaName", "groupArenaNext", "groupBot", out phoneModesGroupSeatsNote);
            // The join code gets a row of its own (.phone-modes-row), placed above the info line.
            VisualElement join = Find<VisualElement>("privateOptions").Q(null, "join-code");
            if (join != null)
            {
                join.AddToClassList("phone-modes-row");
                join.AddToClassList("phone-modes-join");
                Label joinRowLabel = Find<Label>("locHomeHomeScreen30");
                joinRowLabel.AddToClassList("phone-modes-row-label");
                PhoneCjkWrap(joinRowLabel);
                VisualElement joinBody = new VisualElement { pickingMode = PickingMode.Ignore };
                joinBody.AddToClassList("phone-modes-row-body");
                join.Add(joinBody);
                // Add moves the existing room-join element and the two labels into the new row
                // body.
                joinBody.Add(Find<VisualElement>("privateOptions").Q(null, "room-join"));
                joinBody.Add(Find<Label>("joinCodeNote"));
                joinBody.Add(Find<Label>("roomError"));
                Find<Button>("joinByCode").AddToClassList("phone-modes-chip");
                VisualElement infoLine = Find<VisualElement>("privateOptions").Q(null, "phone-modes-infoline");
                if (infoLine != null)
                {
                    // Moves the join row to just before the info line in the same parent; if there
                    // is no info line, the row stays where it is.
                    join.parent.Insert(join.parent.IndexOf(infoLine), join);
                }
            }
            // Training format cards: title, line and state.
            VisualElement trainingOptions = Find<VisualElement>("trainingOptions");
            trainingOptions.AddToClassList("phone-modes-training");
            foreach (int choice in new[] { 2, 4, 8 })
            {
                // Training cards are looked up by name in the solo view, so all three must exist.
                Button card = Find<Button>("trainingFormat" + choice);
                card.AddToClassList("phone-modes-card");
                card.AddToClassList("phone-modes-card--training");
                VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-modes-card-copy");
                card.Add(copy);
                copy.Add(PhoneModesLabel("pmSoloTraining" + choice + "Title", "phone-modes-card-title", PhoneModesFormatTitles[choice]));
                copy.Add(PhoneModesLabel("pmSoloTraining" + choice + "Line", "phone-modes-card-line", PhoneModesTrainingLines[choice]));
                card.Add(PhoneModesState("pmSoloTraining" + choice));
            }
            // Opponent AI level chips. #aiDifficulty (SliderInt) stays as is; clicking a chip
            // writes into it.
            phoneModesBotRow = new VisualElement { name = "phoneModesBotRow" };
            phoneModesBotRow.AddToClassList("phone-modes-row");
            phoneModesBotRow.AddToClassList("phone-modes-row--bots");
            phoneModesBotRow.Add(PhoneModesLabel("pmSoloTrainingBotsLabel", "phone-modes-row-label", "menu.modes.phone_bots"));
            VisualElement botChips = new VisualElement { pickingMode = PickingMode.Ignore };
            botChips.AddToClassList("phone-modes-chips");
            phoneModesBotRow.Add(botChips);
            for (int level = 0; level < PhoneModesLevelKeys.Length; level++)
            {
                // The loop variable is copied because a lambda that captured level directly would
                // see its final value.
                int botLevel = level;
                Button chip = new Button(() =>
                {
                    SliderInt difficulty = Find<SliderInt>("aiDifficulty");
                    // A new slider value is only assigned when it differs. Clicking the chip for
                    // the current value sets draftDifficulty and calls RefreshModeOptions
                    // directly, so every click refreshes the options.
                    if (difficulty.value != botLevel)
                    {
                        difficulty.value = botLevel;
                    }
                    else
                    {
                        draftDifficulty = botLevel;
                        RefreshModeOptions();
                    }
                })
                { name = "phoneModesBot" + level };
                chip.AddToClassList("phone-modes-chip");
                PhoneModesChipDecor(chip);
                Label chipLabel = PhoneModesLabel("pmSoloTrainingBot" + level, "phone-modes-chip-text", PhoneModesLevelKeys[level]);
                chip.Add(chipLabel);
                // A change in chip text size queues another training fit.
                chipLabel.RegisterCallback<GeometryChangedEvent>(_ => PhoneModesTrainingFitLater());
                botChips.Add(chip);
                phoneModesBotChips.Add(chip);
            }
            // PhoneModesMarkFirst is applied to the chip container once all chips are in it.
            PhoneModesMarkFirst(botChips);

            // Bot opponent right after the training format cards.
            VisualElement formats = trainingOptions.Q(null, "training-formats");
            // Inserting one past the formats element places the bot row right after the training
            // cards.
            trainingOptions.Insert(trainingOptions.IndexOf(formats) + 1, phoneModesBotRow);
            // The PC difficulty section is hidden by class only; the #aiDifficulty slider inside
            // it still holds the value the chips write.
            Find<VisualElement>("difficultySettings").AddToClassList("phone-modes-pc-only");
            Find<Label>("locHomeHomeScreen10").AddToClassList("phone-modes-pc-only");

            // Below the training strip: the note, then the further options.
            VisualElement foot = new VisualElement { pickingMode = PickingMode.Ignore };
            foot.AddToClassList("phone-modes-training-foot");
            trainingOptions.Add(foot);
            Label noteLabel = Find<Label>("locHomeHomeScreen9");
            // The note label is wrapped as an info line, and the existing option row is moved into
            // the foot after it.
            foot.Add(PhoneModesInfoLine(noteLabel));
            VisualElement optionRow = trainingOptions.Q(null, "training-option-row");
            foot.Add(optionRow);
            foreach (string option in new[] { "withoutAI", "tutorialOption" })
            {
                Button button = Find<Button>(option);
                button.AddToClassList("phone-modes-chip");
                button.AddToClassList("phone-modes-option");
            }

            // Kept so later training fits can reach this view; each of its geometry changes queues
            // one.
            phoneModesTraining = trainingOptions;
            trainingOptions.RegisterCallback<GeometryChangedEvent>(_ => PhoneModesTrainingFitLater());

            // The group training view gets the same cards as the solo one, locked, each marked as
            // usable for solo only.
            VisualElement groupTraining = Find<VisualElement>("groupTrainingView");
            groupTraining.AddToClassList("phone-modes-training");
            VisualElement groupFormats = new VisualElement { pickingMode = PickingMode.Ignore };
            groupFormats.AddToClassList("training-formats");
            // Index 0 puts the locked cards above the view's existing content.
            groupTraining.Insert(0, groupFormats);
            foreach (int choice in new[] { 2, 4, 8 })
            {
                // Plain elements that ignore picking, so locked cards cannot be clicked.
                VisualElement card = new VisualElement { name = "pmGroupTraining" + choice, pickingMode = PickingMode.Ignore };
                card.AddToClassList("battle-format");
                card.AddToClassList("phone-modes-card");
                card.AddToClassList("phone-modes-card--training");
                card.AddToClassList("phone-modes-card--locked");
                VisualElement art = new VisualElement { pickingMode = PickingMode.Ignore };
                art.AddToClassList("format-art");
                // Art class per size: 2 is duel, 4 is four, and any other value is eight.
                art.AddToClassList(choice == 4 ? "battle-four" : choice == 2 ? "battle-duel" : "battle-eight");
                card.Add(art);
                VisualElement copy = new VisualElement { pickingMode = PickingMode.Ignore };
                copy.AddToClassList("phone-modes-card-copy");
                card.Add(copy);
                copy.Add(PhoneModesLabel("pmGroupTraining" + choice + "Title", "phone-modes-card-title", PhoneModesFormatTitles[choice]));
                copy.Add(PhoneModesLabel("pmGroupTraining" + choice + "Line", "phone-modes-card-line", PhoneModesTrainingLines[choice]));
                VisualElement state = PhoneModesState("pmGroupTraining" + choice);
                card.Add(state);
                // The reason label inside the state element is bound to the solo-only text.
                homeLocalization.Bind(state.Q<Label>(null, "phone-modes-card-reason"), "menu.modes.phone_solo_only", "text");
                groupFormats.Add(card);
            }
            Label groupTrainingNote = Find<Label>("groupTrainingNote");
            groupTraining.Add(PhoneModesInfoLine(groupTrainingNote));
            // A "leave the group and train" chip, placed before the confirm button.
            Button groupTrainingSolo = Find<Button>("groupTrainingSolo");
            groupTrainingSolo.AddToClassList("phone-modes-outline");
            groupTrainingSolo.Add(PhoneModesLabel("pmGroupTrainingLeave", "phone-modes-outline-text", "menu.modes.phone_leave_and_train"));
            Button groupConfirm = Find<Button>("groupModeConfirm");
            // Moves the chip so it sits immediately before the group confirm button, in the same
            // parent.
            groupConfirm.parent.Insert(groupConfirm.parent.IndexOf(groupConfirm), groupTrainingSolo);
        }
        private Label PhoneModesLabel(string name, string className, string key)
        {
            // Non-interactive plain-text label. A null key skips binding so the caller can fill
            // the text, and every label gets CJK wrapping.
            Label label = new Label { name = name, pickingMode = PickingMode.Ignore, enableRichText = false };
            label.AddToClassList(className);
            if (key != null)
            {
                homeLocalization.Bind(label, key, "text");
            }
            PhoneCjkWrap(label);
            return label;
        }

        // ---- Japanese character-wise wrapping ----
        // Rewraps the label's text on every change and whenever it is attached to a panel.
        private static void PhoneCjkWrap(TextElement label)
        {
            // A null label is ignored.
            if (label == null)
            {
                return;
            }
            // Rewrap writes PhoneCjkPhrases(value) into the label. When the result equals the
            // current text nothing is written, which also ends the chain once a write's own change
            // event brings back an unchanged value.
            void Rewrap(string value)
            {
                string wrapped = PhoneCjkPhrases(value);
                if (string.Equals(wrapped, label.text, StringComparison.Ordinal))
                {
                    return;
                }
                // Off a panel, the change callback is removed around the write so the assignment
                // does not re-enter through OnChange; the attach handler rewraps again once the
                // label joins a panel.
                if (label.panel == null)
                {
                    label.UnregisterValueChangedCallback(OnChange);
                    label.text = wrapped;
                    label.RegisterValueChangedCallback(OnChange);
                    return;
                }
                // On a panel the write is direct, and the resulting change event calls Rewrap
                // again with the new text.
                label.text = wrapped;
            }

            void OnChange(ChangeEvent<string> evt) => Rewrap(evt.newValue);

            void OnAttach(AttachToPanelEvent _) => Rewrap(label.text);

            // Each call registers a new pair of handlers, so wrapping the same label twice
            // attaches two pairs; PhoneCjkWrapWhilePhone prevents that.
            label.RegisterValueChangedCallback(OnChange);
            label.RegisterCallback<AttachToPanelEvent>(OnAttach);
            // Rewraps the current text at once instead of waiting for the next change or attach.
            Rewrap(label.text);
        }

        // Wraps each label only once; repeated calls are no-ops.
        internal static void PhoneCjkWrapWhilePhone(TextElement label)
        {
            // phoneCjkWrapped records each label already hooked, and a label found there is not
            // hooked again.
            if (label == null || phoneCjkWrapped.TryGetValue(label, out _))
            {
                return;
            }
            phoneCjkWrapped.Add(label, null);
            PhoneCjkWrap(label);
        }

        private static bool PhoneCjkPause(char c)
        {
            // True for the listed full-width and ASCII pause and closing marks.
            return "・、。，．：；！？）」』】〕〉》］｝,.;:!?)".IndexOf(c) >= 0;
        }

        private static bool PhoneCjkOpening(char c)
        {
            // True for the listed full-width and ASCII opening brackets.
            return "（「『【〔〈《［｛(".IndexOf(c) >= 0;
        }

        private static bool PhoneCjkHiragana(char c)
        {
            // Tests for the Hiragana block, U+3041 through U+309F inclusive.
            return c >= '\u3041' && c <= '\u309F';
        }
    }
}
