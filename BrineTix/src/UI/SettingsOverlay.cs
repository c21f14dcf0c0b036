using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// The in-run settings home: one window, the places are tabs. The overlay
    /// does not share a parent element with anything it may replace: it owns
    /// a document root of its own.
    /// </summary>
    public sealed class SettingsOverlay : MonoBehaviour
    {
        const int SortingOrder = 200;

        UIDocument document;

        public SettingsWindow Window { get; private set; }
        public bool IsOpen => Window != null && Window.IsOpen && isActiveAndEnabled;

        /// <summary>
        /// Whether the owning session is still in the state this overlay was opened in.
        /// When it returns false the window is closed.
        /// </summary>
        public Func<bool> Valid;

        public static SettingsOverlay Create(Transform parent)
        {
            var go = new GameObject("Settings overlay");
            // Inactive while components are added, so UIDocument is not enabled before its panel
            // settings are set.
            go.SetActive(false);
            go.transform.SetParent(parent, false);

            var settings = Resources.Load<PanelSettings>("UI/Toolkit/LoginPanelSettings");
            // A copy keeps the sortingOrder change off the loaded asset. It falls back to fresh
            // settings if the asset is absent.
            var panelSettings = settings
                ? Instantiate(settings)
                : ScriptableObject.CreateInstance<PanelSettings>();
            panelSettings.name = "Settings overlay panel";
            panelSettings.sortingOrder = SortingOrder;

            var document = go.AddComponent<UIDocument>();
            document.panelSettings = panelSettings;

            var overlay = go.AddComponent<SettingsOverlay>();
            overlay.document = document;
            overlay.Window = new SettingsWindow();
            // Closing the window hides the overlay. The check covers an overlay that has already
            // been destroyed.
            overlay.Window.Closed += () =>
            {
                if (overlay)
                    overlay.gameObject.SetActive(false);
            };
            return overlay;
        }

        public void Open(SettingsPlace place)
        {
            PhoneLayout.Apply(document, true);
            gameObject.SetActive(true);
            // Applied again once the document is active and its root is live.
            PhoneLayout.Apply(document, true);

            var root = document.rootVisualElement;
            // Moves the window under this document's own root if it currently lives anywhere else.
            if (Window.parent != root)
            {
                Window.RemoveFromHierarchy();
                root.Add(Window);
            }

            Window.Open(place, "general");
        }

        public void Close()
        {
            if (Window != null)
                Window.Close();
        }

        void Update()
        {
            if (Window == null || !Window.IsOpen)
                return;
            // Checked every frame while open. Closing also deactivates the overlay through Closed.
            if (Valid != null && !Valid())
            {
                Window.Close();
                return;
            }
            // Esc goes back a level.
            if (EscapeKey.Down && !Window.OpenedThisFrame && EscapeKey.Take())
                Window.Back();
        }
    }
}
