/*
 * Builds a full-screen consent card inside a scroll view: a required privacy checkbox with a
 * button that opens the policy, an optional marketing checkbox with a hint, and a continue button.
 * Continue stays disabled until privacy is checked, and the marketing box starts from the stored
 * PrivacyConsent.Marketing value. All text is bound to localization keys through one
 * LocalizedUIToolkitScope. Continuing stores the consent, detaches the prompt, disposes the scope
 * and raises Confirmed, after which the closed flag turns later actions into no-ops. ScreenInsets
 * keeps the prompt padded inside the safe area on each geometry change.
 */
using System;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// 同意確認の全画面。プライバシーへの同意を必須とし、マーケティングの
    /// 受信は任意のチェックボックスで選ばせる。続行で同意を保存して閉じる。
    /// </summary>
    public sealed class RiftConsentPrompt : VisualElement
    {
        public event Action Confirmed;

        private readonly LocalizedUIToolkitScope scope;
        private readonly RiftCheckbox privacy;
        private readonly RiftCheckbox marketing;
        private readonly Button read;
        private readonly Button proceed;
        private Rect lastSafe;
        private Vector2 lastPanel;
        /// <summary>
        /// Set once on continue; it blocks a second continue, a policy open and the deferred focus
        /// after closing.
        /// </summary>
        private bool closed;

        public RiftConsentPrompt()
        {
            name = "consentPrompt";
            AddToClassList("localization-language-shade");
            AddToClassList("consent-shade");
            // A style sheet that fails to load is skipped.
            foreach (var path in new[] { "Localization/LanguagePicker", "UI/Toolkit/Components/Consent" })
            {
                var sheet = Resources.Load<StyleSheet>(path);
                if (sheet != null) styleSheets.Add(sheet);
            }
            var scroll = new ScrollView(ScrollViewMode.Vertical) { name = "consentScroll" };
            scroll.AddToClassList("consent-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            Add(scroll);
            var scrollHint = ScrollHint.Attach(scroll);
            if (scrollHint != null) scrollHint.Chevron = false;
            var card = new VisualElement { name = "consentCard" };
            card.AddToClassList("localization-language-card");
            card.AddToClassList("consent-card");
            scroll.Add(card);
            var title = new Label { name = "consentTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);
            var copy = new Label { name = "consentNote" };
            copy.AddToClassList("localization-language-note");
            card.Add(copy);
            var privacyRow = new VisualElement { name = "consentPrivacyRow" };
            privacyRow.AddToClassList("consent-row");
            card.Add(privacyRow);
            privacy = new RiftCheckbox("consentPrivacy");
            privacy.AddToClassList("consent-check");
            privacyRow.Add(privacy);
            read = new StandardButton { name = "consentRead", compact = true };
            read.AddToClassList("consent-read");
            privacyRow.Add(read);
            read.clicked += OpenPolicy;
            marketing = new RiftCheckbox("consentMarketing");
            marketing.AddToClassList("consent-check");
            card.Add(marketing);
            var hint = new Label { name = "consentMarketingHint" };
            hint.AddToClassList("consent-hint");
            card.Add(hint);
            proceed = new PrimaryButton { name = "consentContinue" };
            proceed.AddToClassList("consent-continue");
            card.Add(proceed);
            proceed.clicked += Continue;
            // The initial value is set without notification, and Refresh then disables proceed
            // because privacy starts unchecked.
            marketing.SetValueWithoutNotify(PrivacyConsent.Marketing);
            privacy.ValueChanged += _ => Refresh();
            Refresh();
            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "consent.title", "text");
            scope.Bind(copy, "consent.description", "text");
            scope.Bind(privacy.Caption, "consent.privacy", "text");
            scope.Bind(read, "consent.read", "text");
            scope.Bind(marketing.Caption, "consent.marketing", "text");
            scope.Bind(hint, "consent.marketing_hint", "text");
            scope.Bind(proceed, "consent.continue", "text");
            // lastSafe and lastPanel keep the previous inputs between geometry events.
            RegisterCallback<GeometryChangedEvent>(_ => ScreenInsets.Pad(this, 24f, 24f, ref lastSafe, ref lastPanel));
            // Focus is deferred to a scheduled callback after attach, and is skipped if the prompt
            // has closed by then.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() => { if (!closed) privacy.Focus(); }));
        }

        public bool PrivacyChecked => privacy.value;

        public bool MarketingChecked => marketing.value;

        private void Refresh() => proceed.SetEnabled(privacy.value);

        private void OpenPolicy()
        {
            if (closed || parent == null) return;
            // The viewer is opened on the parent rather than this element and receives a callback
            // that refocuses the read button.
            RiftPrivacyViewer.Open(parent, () => read.Focus());
        }

        private void Continue()
        {
            // Privacy is checked again here, not only through the disabled button.
            if (closed || !privacy.value) return;
            PrivacyConsent.Accept(marketing.value);
            closed = true;
            // Cleanup runs before Confirmed, so handlers see the prompt already detached.
            RemoveFromHierarchy();
            scope.Dispose();
            Confirmed?.Invoke();
        }
    }

    internal static class ScreenInsets
    {
        // safeArea をパネル座標へ換算し、その内側へ余白を取る。
        public static void Pad(VisualElement element, float x, float y, ref Rect lastSafe, ref Vector2 lastPanel)
        {
            var visual = element.panel?.visualTree;
            // Without a panel, or with a zero-sized screen, there is nothing to scale by.
            if (visual == null || Screen.width == 0 || Screen.height == 0) return;
            var panel = new Vector2(visual.resolvedStyle.width, visual.resolvedStyle.height);
            // NaN means layout has not resolved yet; if the safe area and panel size are
            // unchanged, the call sets nothing.
            if (float.IsNaN(panel.x) || float.IsNaN(panel.y) || (Screen.safeArea == lastSafe && panel == lastPanel)) return;
            lastSafe = Screen.safeArea;
            lastPanel = panel;
            float toX = panel.x / Screen.width, toY = panel.y / Screen.height;
            element.style.paddingLeft = x + lastSafe.xMin * toX;
            element.style.paddingRight = x + (Screen.width - lastSafe.xMax) * toX;
            // safeArea is in pixels measured from the bottom-left, so the top inset is the gap
            // above yMax and the bottom inset is yMin. For example, a 2400-pixel-wide screen in a
            // 1200-wide panel gives toX 0.5, and a safe xMin of 100 becomes a left padding of 24 +
            // 50 = 74.
            element.style.paddingTop = y + (Screen.height - lastSafe.yMax) * toY;
            element.style.paddingBottom = y + lastSafe.yMin * toY;
        }
    }
}
