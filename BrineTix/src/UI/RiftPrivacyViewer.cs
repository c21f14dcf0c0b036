/*
 * Builds a modal privacy-policy window over a host element. The constructor loads a stylesheet,
 * fills a scroll view with one label per paragraph of the locale's text asset, and adds a site
 * button and a close button whose texts are bound to localization keys. Open attaches the viewer
 * and records it as Current. Close removes it, clears Current only while it still points here,
 * disposes the localization scope and raises Closed. Key and navigation events are caught in the
 * trickle-down phase, so page keys, arrows and Escape scroll or close the window before child
 * elements see them.
 */
using System;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // In-app privacy policy window: the Privacy/PrivacyPolicy_{language} Resources asset shown as
    // "@style text" paragraphs, with an optional button that opens the policy site
    public sealed class RiftPrivacyViewer : VisualElement
    {
        /// <summary>
        /// Shape that JsonUtility fills from the AccountEnvironment asset; only privacyUrl is read,
        /// and it stays empty when the key is absent.
        /// </summary>
        [Serializable]
        sealed class Environment
        {
            public string privacyUrl = "";
        }

        readonly LocalizedUIToolkitScope scope;
        readonly ScrollView scroll;
        readonly Button close;
        readonly Button site;
        readonly string url;
        /// <summary>
        /// Kept between GeometryChangedEvent callbacks and handed by reference to ScreenInsets.Pad.
        /// </summary>
        Rect lastSafe;
        Vector2 lastPanel;
        /// <summary>
        /// Set once by Close, so repeated closes do nothing and the deferred focus call skips a
        /// viewer that is already closed.
        /// </summary>
        bool closed;

        public event Action Closed;

        public static RiftPrivacyViewer Current { get; private set; }

        // Adds a viewer on top of the host and makes it the current one
        public static RiftPrivacyViewer Open(VisualElement host, Action closed = null)
        {
            var viewer = new RiftPrivacyViewer();
            // Current is replaced without closing any earlier viewer, which stays in its host.
            Current = viewer;
            if (closed != null) viewer.Closed += closed;
            host.Add(viewer);
            viewer.BringToFront();
            return viewer;
        }

        // The active locale picks the asset: "ru" gets the Russian text, everything else the
        // English one
        public static string Language
            => LocalizationSettings.HasSettings && LocalizationSettings.SelectedLocale?.Identifier.Code == "ru"
                ? "ru" : "en";

        // The policy site's address from the AccountEnvironment resource: HTTPS only, HTTP too in
        // development. Empty = hide the button.
        public static string SiteUrl
        {
            get
            {
                var envAsset = Resources.Load<TextAsset>("AccountEnvironment");
                // A missing asset and a JSON without privacyUrl both give "", which Uri.TryCreate
                // rejects, so the site button is hidden.
                var address = (envAsset
                    ? JsonUtility.FromJson<Environment>(envAsset.text)?.privacyUrl ?? "" : "").Trim();
                if (!Uri.TryCreate(address, UriKind.Absolute, out var uri)) return "";
                // For example, an "http" address passes only when AccountClient.Development is
                // true, and any other scheme gives "".
                return uri.Scheme == "https" || (AccountClient.Development && uri.Scheme == "http")
                    ? address : "";
            }
        }

        public RiftPrivacyViewer()
        {
            name = "privacyViewer";
            AddToClassList("privacy-shade");
            var sheet = Resources.Load<StyleSheet>("UI/Toolkit/Components/Consent");
            if (sheet != null) styleSheets.Add(sheet);
            var window = new VisualElement { name = "privacyCard" };
            window.AddToClassList("privacy-card");
            Add(window);
            var title = new Label { name = "privacyTitle" };
            title.AddToClassList("privacy-title");
            window.Add(title);
            scroll = new ScrollView(ScrollViewMode.Vertical) { name = "privacyScroll" };
            scroll.AddToClassList("privacy-scroll");
            scroll.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            scroll.verticalScrollerVisibility = ScrollerVisibility.Auto;
            scroll.mouseWheelScrollSize = 120;
            window.Add(scroll);
            var hint = ScrollHint.Attach(scroll);
            if (hint != null) hint.Chevron = false;
            Fill(Language);
            var buttons = new VisualElement { name = "privacyButtons" };
            buttons.AddToClassList("privacy-buttons");
            window.Add(buttons);
            // The URL is read once here, so the button's visibility and target do not change for
            // the life of this viewer.
            url = SiteUrl;
            // Secondary button for the site link; hidden when there is no URL
            site = new StandardButton { name = "privacySite", compact = true };
            site.AddToClassList("privacy-button");
            site.clicked += () => { if (url != "") Application.OpenURL(url); };
            site.EnableInClassList("is-hidden", url == "");
            buttons.Add(site);
            close = new PrimaryButton { name = "privacyClose" };
            close.AddToClassList("privacy-button");
            buttons.Add(close);
            close.clicked += Close;
            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "privacy.title");
            scope.Bind(close, "common.close");
            scope.Bind(site, "privacy.open_site");
            RegisterCallback<KeyDownEvent>(OnKey, TrickleDown.TrickleDown);
            RegisterCallback<NavigationMoveEvent>(OnMove, TrickleDown.TrickleDown);
            RegisterCallback<NavigationCancelEvent>(evt => { if (EscapeKey.Take()) Close(); evt.StopPropagation(); });
            RegisterCallback<GeometryChangedEvent>(_ => ScreenInsets.Pad(this, 24f, 20f, ref lastSafe, ref lastPanel));
            // Focus is deferred through the scheduler so it runs after the attach; the closed
            // check covers a Close that happens before the scheduled call runs.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() => { if (!closed) close.Focus(); }));
        }

        void Fill(string language)
        {
            scroll.Clear();
            var asset = Resources.Load<TextAsset>("Privacy/PrivacyPolicy_" + language);
            var text = asset ? asset.text.Replace("\r\n", "\n") : "";
            if (text == "")
            {
                Debug.LogError("[Privacy] Resources/Privacy/PrivacyPolicy_" + language + " is missing");
                return;
            }
            // Numbers the block names as privacyBlock0, privacyBlock1 and so on, in document
            // order.
            var index = 0;
            // blank-line separated paragraphs; tags style the block, the marker is stripped
            foreach (var raw in text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var body = raw.Trim('\n');
                if (body == "") continue;
                var style = "p";
                // Tag parsing, traced: "@h2 Data we collect" gives style "h2" with body "Data we
                // collect". A bare "@h2" with no space, or "@ text" with the space at index 1,
                // gives style "p" and an empty body.
                if (body.StartsWith("@"))
                {
                    var space = body.IndexOf(' ');
                    style = space > 1 ? body.Substring(1, space - 1) : "p";
                    body = space > 1 ? body.Substring(space + 1) : "";
                }
                if (style == "li") body = "•  " + body;
                var label = new Label(body)
                {
                    name = "privacyBlock" + index++,
                    enableRichText = true,
                    pickingMode = PickingMode.Ignore
                };
                label.AddToClassList("privacy-block");
                // The tag becomes a modifier class, so the stylesheet decides how each kind of
                // block looks.
                label.AddToClassList("privacy-block--" + style);
                scroll.Add(label);
            }
        }

        void OnKey(KeyDownEvent evt)
        {
            if (evt.keyCode == KeyCode.Escape)
            {
                // EscapeKey.Take decides whether this press closes the window; the event is
                // stopped either way, so it never reaches elements behind the viewer.
                if (EscapeKey.Take())
                {
                    Close();
                }
                evt.StopPropagation();
                return;
            }
            // PageUp/PageDown page through the whole document
            float delta = evt.keyCode == KeyCode.PageDown ? Page()
                : evt.keyCode == KeyCode.PageUp ? -Page() : 0f;
            if (delta != 0f)
            {
                ScrollBy(delta);
                evt.StopPropagation();
            }
        }

        void OnMove(NavigationMoveEvent evt)
        {
            if (evt.direction == NavigationMoveEvent.Direction.Down)
            {
                ScrollBy(140f);
                evt.StopPropagation();
            }
            else if (evt.direction == NavigationMoveEvent.Direction.Up)
            {
                ScrollBy(-140f);
                evt.StopPropagation();
            }
        }

        float Page()
        {
            float view = scroll.contentViewport.resolvedStyle.height;
            // One page is 85% of the viewport, for example 600 gives 510. The value 400 is used
            // while the height is NaN or zero, before layout has resolved.
            return float.IsNaN(view) || view <= 0f ? 400f : view * 0.85f;
        }

        void ScrollBy(float delta)
        {
            // The largest valid offset: 2000 of content in a 600 viewport allows 1400. Content
            // shorter than the viewport gives 0, so the offset stays pinned at the top.
            float excess = Mathf.Max(0f, scroll.contentContainer.layout.height
                - scroll.contentViewport.layout.height);
            scroll.scrollOffset = new Vector2(0, Mathf.Clamp(scroll.scrollOffset.y + delta, 0f, excess));
        }

        public void Close()
        {
            if (closed) return;
            closed = true;
            // Only clears Current when it still refers to this viewer, so closing an older viewer
            // leaves a newer one registered.
            if (Current == this)
            {
                Current = null;
            }
            RemoveFromHierarchy();
            scope.Dispose();
            // Raised last, after the viewer has left the hierarchy and its localization scope is
            // disposed.
            Closed?.Invoke();
        }
    }
}
