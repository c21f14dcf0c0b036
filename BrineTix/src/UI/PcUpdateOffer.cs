/*
 * Builds a modal card around an optional PcUpdatePanel, with a localized title and the language
 * picker's style sheet. It closes once, either from the panel's "later" callback or from a direct
 * Close call: it closes the panel, detaches itself, disposes the localization scope and then
 * raises Closed. The retry hook re-runs the PC update check with the current account's server
 * versions, or with 0 and empty strings when there is no account.
 */
using System;
using BrineTix.Content;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // PC update offer: a modal over the title screen. Pointer presses don't pass through it and the panel's
    // default button takes focus once attached. The verdict flow itself is PcUpdatePanel's.
    public sealed class PcUpdateOffer : VisualElement
    {
        readonly LocalizedUIToolkitScope scope;
        readonly PcUpdatePanel panel;
        Rect lastSafe;
        Vector2 lastPanel;
        /// <summary>
        /// Set by the first Close so that later calls, and a focus callback already scheduled, do
        /// nothing.
        /// </summary>
        bool closed;

        public event Action Closed;

        public PcUpdateOffer()
        {
            name = "pcUpdateOffer";
            AddToClassList("localization-language-shade");

            var sheet = Resources.Load<StyleSheet>("Localization/LanguagePicker");
            if (sheet != null) styleSheets.Add(sheet);

            var card = new VisualElement { name = "pcUpdateOfferCard" };
            card.AddToClassList("localization-language-card");
            Add(card);

            var title = new Label { name = "pcUpdateOfferTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);

            panel = new PcUpdatePanel(required: false, laterClicked: Close);
            panel.RetryCheck = () => { var account = AccountClient.Current; PcUpdate.Instance.Check(false, account?.ServerApiVersion ?? 0, account?.ServerRulesKey ?? "", account?.ServerMapVersion ?? ""); };
            card.Add(panel);

            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "update.pc.title");

            RegisterCallback<PointerDownEvent>(_ => _.StopPropagation());
            RegisterCallback<GeometryChangedEvent>(_ =>
                ScreenInsets.Pad(this, 24f, 24f,
                    ref lastSafe, ref lastPanel));
            // Focus is deferred to a scheduled callback after attach; if Close runs before the
            // callback fires, the flag stops it from focusing a detached panel.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() =>
            {
                if (closed) return;
                panel.DefaultFocus.Focus();
            }));
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            panel.Close();
            RemoveFromHierarchy();
            // The scope is disposed only after the element leaves the hierarchy, so the bound
            // title no longer updates.
            scope.Dispose();
            Closed?.Invoke();
        }
    }
}
