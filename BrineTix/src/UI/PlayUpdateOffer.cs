/*
 * Builds a modal card over a shade, borrowing the language picker's classes and its optional style
 * sheet. The card's texts come from a localization scope, and the downloaded flag picks which keys
 * it binds. The action button hands off to PlayUpdate and then closes the offer, as does the later
 * button. Close runs its teardown once: it detaches the element, disposes the scope and raises
 * Closed.
 */
using System;
using BrineTix.Content;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// The platform's update offer: a centered card with a title, a note, an action (install, or
    /// restart once the update is downloaded) and a button to leave it for later.
    /// </summary>
    public sealed class PlayUpdateOffer : VisualElement
    {
        /// <summary>
        /// This scope owns the text bindings and is disposed only in Close.
        /// </summary>
        readonly LocalizedUIToolkitScope scope;
        readonly PrimaryButton action;
        /// <summary>
        /// lastSafe and lastPanel are passed by ref to ScreenInsets.Pad on every geometry change,
        /// so they persist between calls for this element alone.
        /// </summary>
        Rect lastSafe;
        Vector2 lastPanel;
        /// <summary>
        /// This flag makes Close idempotent and cancels the deferred focus if the offer closes
        /// first.
        /// </summary>
        bool closed;

        public event Action Closed;

        public PlayUpdateOffer(bool downloaded)
        {
            name = "playUpdateOffer";
            AddToClassList("localization-language-shade");
            var sheet = Resources.Load<StyleSheet>("Localization/LanguagePicker");
            // If the sheet is missing, the offer still builds, just without those styles.
            if (sheet != null) styleSheets.Add(sheet);
            var card = new VisualElement { name = "playUpdateOfferCard" };
            card.AddToClassList("localization-language-card");
            Add(card);
            var title = new Label { name = "playUpdateOfferTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);
            var note = new Label { name = "playUpdateOfferText", enableRichText = false };
            note.AddToClassList("localization-language-note");
            card.Add(note);
            action = new PrimaryButton { name = "playUpdateOfferAction" };
            action.style.marginTop = 8f;
            card.Add(action);
            var later = new StandardButton { name = "playUpdateOfferLater" };
            later.style.marginTop = 8f;
            card.Add(later);

            scope = new LocalizedUIToolkitScope(this);
            // With downloaded true the title, note and action bind update.play.ready,
            // update.play.downloaded and update.play.restart. With downloaded false they bind
            // update.pc.title, update.play.available and update.pc.install.
            scope.Bind(title, downloaded ? "update.play.ready" : "update.pc.title");
            scope.Bind(note, downloaded ? "update.play.downloaded" : "update.play.available");
            scope.Bind(action, downloaded ? "update.play.restart" : "update.pc.install");
            scope.Bind(later, "update.pc.later");

            action.clicked += () =>
            {
                // Close runs right after either call returns, whatever that call goes on to do.
                if (downloaded) PlayUpdate.Instance.CompleteUpdate();
                else PlayUpdate.Instance.StartFlexible(UpdateRequiredScreen.OpenStore);
                Close();
            };
            later.clicked += Close;
            // Pointer-down events are stopped here, so presses on the shade or card do not
            // propagate further.
            RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
            RegisterCallback<GeometryChangedEvent>(_ => ScreenInsets.Pad(this, 24, 24, ref lastSafe, ref lastPanel));
            // Focus waits for a scheduler pass after attaching, and is skipped if Close ran in the
            // meantime.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() => { if (!closed) action.Focus(); }));
        }

        /// <summary>Removes the sheet, releases its localization bindings and reports it
        /// closed.</summary>
        public void Close()
        {
            // Repeated calls, such as a second click, return here. Closed therefore fires at most
            // once, and the scope is disposed once.
            if (closed) return;
            closed = true;
            RemoveFromHierarchy();
            scope.Dispose();
            Closed?.Invoke();
        }
    }
}
