using System;
using System.Globalization;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// One window that holds the whole patch history. Pointer presses do not
    /// reach what lies behind it.
    /// </summary>
    public sealed class PatchNotesWindow : VisualElement
    {
        private readonly LocalizedUIToolkitScope scope;
        private readonly BalanceNotes notes;
        private readonly Label text;
        private readonly Action closedAction;
        private Rect lastSafe;
        private Vector2 lastPanel;
        private bool closed;
        /// <summary>
        /// Last height the text was fitted to. The text has to be taller
        /// than the scroller for it to scroll at all, and the wrap width
        /// is only known after layout, so the height is measured once the
        /// column is laid out.
        /// </summary>
        private float fittedHeight;
        private string shownLocale = "";

        /// <summary>
        /// notes must not be null, since publishedAt and For are read from it. onClosed may be
        /// null.
        /// </summary>
        public PatchNotesWindow(BalanceNotes notes, Action onClosed)
        {
            this.notes = notes;
            closedAction = onClosed;
            name = "patchNotes";
            AddToClassList("localization-language-shade");

            StyleSheet picker = Resources.Load<StyleSheet>(
                "Localization/LanguagePicker");
            if (picker != null)
            {
                styleSheets.Add(picker);
            }

            // The same sheet the maintenance screen uses, which supplies the card classes.
            StyleSheet cast = Resources.Load<StyleSheet>(
                "UI/Toolkit/Home/Maintenance");
            if (cast != null)
            {
                styleSheets.Add(cast);
            }

            VisualElement card = new() { name = "patchNotesCard" };
            card.AddToClassList("localization-language-card");
            card.AddToClassList("patch-notes-card");
            Add(card);

            Label title = new() { name = "patchNotesTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);

            Label subtitle = new() { name = "patchNotesSubtitle" };
            subtitle.AddToClassList("patch-notes-subtitle");
            card.Add(subtitle);

            // The whole history sits in one area rather than growing past
            // the screen, so it scrolls on its own.
            ScrollView scroll = new(ScrollViewMode.Vertical)
            {
                name = "patchNotesScroll",
            };
            scroll.AddToClassList("patch-notes-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            card.Add(scroll);
            text = new Label { name = "patchNotesText" };
            // The notes are shown as written, so markup-looking text is not interpreted.
            text.enableRichText = false;
            text.AddToClassList("patch-notes-text");
            text.selection.isSelectable = true;
            scroll.Add(text);
            // The width is known only after layout, so fitting runs again on every size change.
            text.RegisterCallback<GeometryChangedEvent>(_ => FitText());

            Button ok = new PrimaryButton { name = "patchNotesClose" };
            ok.clicked += Close;
            card.Add(ok);

            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "patch_notes.title", nameof(Label.text));
            scope.Bind(ok, "common.ok", nameof(Label.text));
            // Without a parsable publish time, the subtitle is hidden rather than left empty. The
            // date is day.month.year, with invariant digits.
            if (MaintenanceInfo.TryTime(notes.publishedAt, out DateTime date))
            {
                scope.Bind(subtitle, "patch_notes.subtitle", nameof(Label.text),
                    date.ToLocalTime().ToString("dd.MM.yyyy",
                        CultureInfo.InvariantCulture));
            }
            else
            {
                subtitle.AddToClassList("is-hidden");
            }

            Refresh();
            // Close removes this handler. Refresh also returns once closed, in case a call is
            // already on its way.
            RiftText.Changed += Refresh;
            // Picks up a locale change that raised no event, and waits while
            // a language switch is still under way.
            schedule.Execute(() =>
            {
                // Polled every 500 ms. Nothing is refreshed while RiftText.Switching is set.
                if (shownLocale != RiftText.LocaleCode && !RiftText.Switching)
                {
                    Refresh();
                }
            }).Every(500);

            RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
            RegisterCallback<KeyDownEvent>(evt =>
            {
                // Escape closes the window and stops there, so nothing behind also reacts to the
                // key.
                if (evt.keyCode == UnityEngine.KeyCode.Escape)
                {
                    Close();
                    evt.StopPropagation();
                }
            });

            // Held inside the screen's safe area, so the close button is not
            // under a phone strip.
            RegisterCallback<GeometryChangedEvent>(_ => ScreenInsets.Pad(this,
                24, 24,
                ref lastSafe, ref lastPanel));

            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() =>
            {
                if (!closed)
                {
                    ok.Focus();
                }
            }));
        }

        /// <summary>
        /// Does nothing after Close. Otherwise it reloads the notes for the current locale and fits
        /// them again.
        /// </summary>
        private void Refresh()
        {
            if (closed)
            {
                return;
            }

            // Recorded before the text is set, so the poll compares against the locale actually
            // shown.
            shownLocale = RiftText.LocaleCode;
            text.text = RiftText.Typeset(notes.For(shownLocale));
            FitText();
        }

        private void FitText()
        {
            // Before the first layout the width is NaN or zero; fitting waits for the
            // GeometryChangedEvent instead.
            float width = text.contentRect.width;
            if (float.IsNaN(width) || width <= 0f)
            {
                return;
            }

            // Wrapped at the exact width, with no limit on height.
            float height = text.MeasureTextSize(text.text, width,
                MeasureMode.Exactly, 0, MeasureMode.Undefined).y;
            // Setting minHeight changes the geometry, which calls FitText again. The half-pixel
            // tolerance ends that loop once the height has settled.
            if (UnityEngine.Mathf.Abs(height - fittedHeight) < 0.5f)
            {
                return;
            }

            fittedHeight = height;
            text.style.minHeight = height;
        }

        public void Close()
        {
            if (closed)
            {
                return;
            }

            // Marked closed first, so Refresh and the deferred focus stop before the scope is
            // disposed.
            closed = true;
            RiftText.Changed -= Refresh;
            RemoveFromHierarchy();
            scope.Dispose();
            // Called last, after the window has left the hierarchy.
            closedAction?.Invoke();
        }
    }
}
