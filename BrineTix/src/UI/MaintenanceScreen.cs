/*
 * Builds a full-screen shade holding a card with a localized title, a note about when maintenance
 * ends, and two buttons that run the retry and training callbacks. Text goes through one
 * localization scope, which Show rebinds for the note and Close disposes. Show rewrites the note
 * only when the formatted end time differs from the last one shown. Close works once: it detaches
 * the screen, disposes the scope and blocks the deferred focus on the retry button.
 */
using System;
using System.Globalization;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    public sealed class MaintenanceScreen : VisualElement
    {
        private readonly LocalizedUIToolkitScope scope;
        private readonly global::UnityEngine.UIElements.Label note;
        private global::UnityEngine.Rect lastSafe;
        private global::UnityEngine.Vector2 lastPanel;
        /// <summary>
        /// Set only by Close. It guards against a second Close and against focusing after removal.
        /// </summary>
        private bool closed;
        /// <summary>
        /// Starts as null, so the first Show always binds the note, even when its result is the
        /// empty string.
        /// </summary>
        private string shownEnd;

        public MaintenanceScreen(Action retry, Action training)
        {
            name = "maintenanceScreen";
            AddToClassList("localization-language-shade");
            // Resources.Load returns null when the sheet is absent. The screen is then still
            // built, just without that styling.
            global::UnityEngine.UIElements.StyleSheet picker = global::UnityEngine.Resources.Load<global::UnityEngine.UIElements.StyleSheet>("Localization/LanguagePicker");
            if (picker != null)
            {
                styleSheets.Add(picker);
            }

            global::UnityEngine.UIElements.StyleSheet maintenance = global::UnityEngine.Resources.Load<global::UnityEngine.UIElements.StyleSheet>("UI/Toolkit/Home/Maintenance");
            if (maintenance != null)
            {
                styleSheets.Add(maintenance);
            }

            VisualElement card = new global::UnityEngine.UIElements.VisualElement { name = "maintenanceCard" };
            card.AddToClassList("localization-language-card");
            Add(card);

            global::UnityEngine.UIElements.Label title = new global::UnityEngine.UIElements.Label { name = "maintenanceTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);
            note = new global::UnityEngine.UIElements.Label { name = "maintenanceText" };
            note.AddToClassList("localization-language-note");
            card.Add(note);

            VisualElement buttons = new global::UnityEngine.UIElements.VisualElement();
            buttons.AddToClassList("maintenance-buttons");
            card.Add(buttons);

            global::UnityEngine.UIElements.Button again = new PrimaryButton { name = "maintenanceRetry" };
            // The null-conditional call lets a null callback leave the button doing nothing.
            again.clicked += () => retry?.Invoke();
            buttons.Add(again);

            global::UnityEngine.UIElements.Button pets = new StandardButton { name = "maintenanceTraining" };
            pets.clicked += () => training?.Invoke();
            buttons.Add(pets);

            // Adds the phone frame and class only when the phone layout is active. The frame goes
            // in at index 0, so it paints behind the title and buttons.
            PhoneDialogCard.Dress(card);

            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "maintenance.title", nameof(Label.text));
            scope.Bind(again, "maintenance.retry", nameof(Button.text));
            scope.Bind(pets, "maintenance.training", nameof(Button.text));

            // Stops pointer presses here, so nothing behind the shade reacts while it is shown.
            RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());

            // Keeps the card inside the screen's safe area.
            RegisterCallback<GeometryChangedEvent>(evt => ScreenInsets.Pad(this, 24, 24,
                ref lastSafe, ref lastPanel));

            // Focus is deferred until after attachment. If Close ran first, the retry button is
            // never focused.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() =>
            {
                if (!closed)
                {
                    again.Focus();
                }
            }));
        }

        public void Show(MaintenanceInfo info)
        {
            // A null info or an unparsable time gives "", which selects the late description.
            // Otherwise the end time is shown in local 24-hour form, for example "14:05", and
            // passed to the description text.
            string when = MaintenanceInfo.TryTime(info?.endsAt, out DateTime end)
                ? end.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
                : "";
            if (when == shownEnd)
            {
                return;
            }

            shownEnd = when;
            if (when == "")
            {
                scope.Bind(note, "maintenance.description_late", nameof(Label.text));
                return;
            }

            scope.Bind(note, "maintenance.description", nameof(Label.text), when);
        }

        public void Close()
        {
            if (closed)
            {
                return;
            }

            closed = true;
            RemoveFromHierarchy();
            // The scope is disposed after the element leaves the hierarchy. The closed check keeps
            // a second call from disposing it again.
            scope.Dispose();
        }
    }
}
