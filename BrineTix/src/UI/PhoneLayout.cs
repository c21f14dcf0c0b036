using System;
using System.Collections.Generic;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>
    /// The phone layout. While it is active every document that scales with the screen gets a
    /// PanelSettings whose reference resolution is the phone viewport: its own copy, made once on
    /// first use and cached, so two documents never share one copy. The copy is not saved with the
    /// scene. A document that owns its PanelSettings gets the viewport by a field write instead,
    /// and its authored value back off phone. Document roots and their panels are marked with the
    /// phone class and carry the phone style sheets. All of it is restored when the layout is no
    /// longer phone.
    /// </summary>
    public static class PhoneLayout
    {
        public const string Class = "phone";
        const string FontsSheet = "UI/Toolkit/Phone/PhoneFonts";
        const string LayoutSheet = "UI/Toolkit/Phone/PhoneLayout";
        const string ProfileSheet = "UI/Toolkit/Phone/PhoneProfile";
        const string PassSheet = "UI/Toolkit/Phone/PhonePass";
        const string QuestsSheet = "UI/Toolkit/Phone/PhoneQuests";
        const string ShopSheet = "UI/Toolkit/Phone/PhoneShop";
        const string CollectionSheet = "UI/Toolkit/Phone/PhoneCollection";
        const string ChestsSheet = "UI/Toolkit/Phone/PhoneChests";
        const string FriendsSheet = "UI/Toolkit/Phone/PhoneFriends";
        const string GroupSheet = "UI/Toolkit/Phone/PhoneGroup";
        const string ModesSheet = "UI/Toolkit/Phone/PhoneModes";
        const string ChatSheet = "UI/Toolkit/Phone/PhoneChat";
        /// <summary>
        /// The reference resolution the phone layout is authored against.
        /// </summary>
        public static readonly Vector2Int Reference = new Vector2Int(960, 540);
        public const float PhoneShortSideDp = 600f;

        /// <summary>
        /// Review override: null follows the platform rule, true forces the phone layout, false
        /// forces the PC layout. On desktop the -phone-layout command-line argument sets it to true.
        /// </summary>
        public static bool? ForceForReview;

        /// <summary>
        /// Scene settings mapped to their one phone copy.
        /// </summary>
        static readonly Dictionary<PanelSettings, PanelSettings> copies = new Dictionary<PanelSettings, PanelSettings>();
        /// <summary>
        /// Each phone copy mapped back to the scene settings it came from.
        /// </summary>
        static readonly Dictionary<PanelSettings, PanelSettings> sources = new Dictionary<PanelSettings, PanelSettings>();
        /// <summary>
        /// Owned settings mapped to the reference resolution first seen on them.
        /// </summary>
        static readonly Dictionary<PanelSettings, Vector2Int> authored = new Dictionary<PanelSettings, Vector2Int>();
        static StyleSheet[] sheets;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads in each play session, so no
        /// state carries over when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            ForceForReview = null;
            copies.Clear();
            sources.Clear();
            authored.Clear();
            sheets = null;
            localeMarked.Clear();
            // Mobile runs never read the command line, so the override stays null there.
            if (Application.isMobilePlatform) return;
            // Any failure reading the arguments leaves the override unset.
            try
            {
                if (Array.IndexOf(Environment.GetCommandLineArgs(), "-phone-layout") >= 0)
                    ForceForReview = true;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Whether this run is laid out for the phone.</summary>
        public static bool Active
        {
            get
            {
                if (ForceForReview is bool forced) return forced;
                return IsPhone(Application.isMobilePlatform, Screen.width, Screen.height, Screen.dpi);
            }
        }

        /// <summary>
        /// The whole rule in one test: a mobile platform whose short side, in density-independent
        /// pixels, is below the phone limit. A mobile platform that reports no dpi counts as a phone.
        /// </summary>
        public static bool IsPhone(bool mobile, int width, int height, float dpi)
        {
            if (!mobile) return false;
            // No dpi counts as a phone. This also keeps the division below from dividing by zero.
            if (dpi <= 0f) return true;
            // Short side in density-independent pixels, at 160 dpi per dp. For example, 1080 ×
            // 2400 at 440 dpi gives 1080 × 160 / 440 ≈ 393 dp, which is below 600, so it counts as
            // a phone.
            var shortSideDp = Mathf.Min(width, height) * 160f / dpi;
            return shortSideDp < PhoneShortSideDp;
        }

        /// <summary>
        /// The floor for phone type: sizes from 18 up stay, 15 and up become 18, 14 becomes 16,
        /// anything smaller becomes 15.
        /// </summary>
        public static float Floor(float size)
        {
            // For example, 16 becomes 18, 14.5 becomes 16 and 12 becomes 15.
            if (size >= 18f) return size;
            if (size >= 15f) return 18f;
            if (size >= 14f) return 16f;
            return 15f;
        }

        /// <summary>
        /// The floored size while the phone layout is active, else the size untouched.
        /// </summary>
        public static float FontSize(float size) => Active ? Floor(size) : size;

        /// <summary>
        /// Instantiate a UI prefab under <paramref name="parent"/> with its documents already laid
        /// out for the phone, so they are correct from their first frame. A PC run is a plain
        /// instantiate.
        /// </summary>
        public static GameObject Spawn(GameObject prefab, Transform parent)
        {
            if (!Active) return UnityEngine.Object.Instantiate(prefab, parent);
            // Inactive host, so the documents are set up before they are enabled.
            var host = new GameObject("Phone layout spawn");
            host.SetActive(false);
            var spawned = UnityEngine.Object.Instantiate(prefab, host.transform);
            foreach (var document in spawned.GetComponentsInChildren<UIDocument>(true))
                Apply(document);
            // With false, the instance keeps its local transform under the new parent.
            spawned.transform.SetParent(parent, false);
            // The spawned instance was already moved out of the host, so it survives this deferred
            // destroy.
            UnityEngine.Object.Destroy(host);
            return spawned;
        }

        /// <summary>
        /// Called by the scenes before their documents initialize.
        /// </summary>
        public static void Apply(UIDocument document, bool ownedSettings = false)
        {
            if (!document) return;
            var phone = Active;
            var current = document.panelSettings;
            // Other scale modes keep their settings untouched, but the root is still marked below.
            if (current && current.scaleMode == PanelScaleMode.ScaleWithScreenSize)
            {
                // A document that owns its PanelSettings gets the phone viewport by a field write,
                // not by re-assignment. Off phone, the authored value is restored.
                if (ownedSettings)
                {
                    // The authored value is recorded on the first call only and never refreshed.
                    // The first Apply must therefore see the asset's own value.
                    if (!authored.TryGetValue(current, out var owned)) authored[current] = owned = current.referenceResolution;
                    var wanted = phone ? Reference : owned;
                    // Written only when it differs from the wanted value.
                    if (current.referenceResolution != wanted) current.referenceResolution = wanted;
                }
                else
                {
                    var target = Wanted(current, phone);
                    if (target != current) document.panelSettings = target;
                }
            }
            // Mark the root, or queue the mark for when it reaches a panel.
            if (document.rootVisualElement is VisualElement root) Mark(root);
        }

        /// <summary>
        /// The PanelSettings a document should use: the scene's one on a PC (restoring it from a
        /// phone copy), else a copy carrying the phone reference resolution, made once per scene
        /// settings.
        /// </summary>
        static PanelSettings Wanted(PanelSettings current, bool phone)
        {
            // A document still holding a phone copy is traced back to the scene's settings, so the
            // one copy is reused instead of copying the copy again.
            var known = sources.TryGetValue(current, out var source) && source;
            // Not a known copy, so the current settings are the scene's own.
            if (!known) source = current;
            if (!phone) return source;
            // Already on its copy, so it keeps it.
            if (known) return current;
            // The copy is made again if it was never made or has been destroyed.
            if (!copies.TryGetValue(source, out var copy) || !copy)
            {
                copy = UnityEngine.Object.Instantiate(source);
                copy.name = source.name + " (phone)";
                // DontSave keeps the copy out of saved scenes and away from unused-asset
                // unloading.
                copy.hideFlags = HideFlags.DontSave;
                copy.referenceResolution = Reference;
                copies[source] = copy;
                // This reverse entry lets a later call trace a document's copy back to its source.
                sources[copy] = source;
            }
            return copy;
        }

        static bool Cjk
        {
            // Only exactly "ja" counts as Japanese. Any code starting with "zh" counts as Chinese.
            get { var code = RiftText.LocaleCode; return code == "ja" || code.StartsWith("zh", StringComparison.Ordinal); }
        }

        /// <summary>
        /// Weak references, so marked elements can still be collected once they leave the UI.
        /// </summary>
        static readonly List<WeakReference<VisualElement>> localeMarked = new List<WeakReference<VisualElement>>();

        /// <summary>
        /// The class on phone document roots and panels while the locale is Japanese or Chinese.
        /// It follows locale changes.
        /// </summary>
        public const string CjkClass = "phone-cjk";
        static bool localeHooked;

        static void MarkLocale(VisualElement element)
        {
            var cjk = Active && Cjk;
            // The class is set on every call, so it is cleared again off phone.
            element.EnableInClassList(CjkClass, cjk);
            // Off phone, with no hook yet, there is nothing to track.
            if (!Active && !localeHooked) return;
            var tracked = false;
            // Each element is tracked at most once.
            foreach (var weak in localeMarked)
                if (weak.TryGetTarget(out var kept) && kept == element) { tracked = true; break; }
            if (!tracked) localeMarked.Add(new WeakReference<VisualElement>(element));
            if (localeHooked) return;
            localeHooked = true;
            // One handler for the whole run re-applies the class to every live tracked element.
            RiftText.Changed += () =>
            {
                var cjk = Active && Cjk;
                // Collected elements are pruned before each pass.
                localeMarked.RemoveAll(weak => !weak.TryGetTarget(out _));
                foreach (var weak in localeMarked)
                    if (weak.TryGetTarget(out var kept)) kept.EnableInClassList(CjkClass, cjk);
            };
        }

        /// <summary>
        /// The phone class and the sheet stack on a document root and its panel, deferred until the
        /// root is attached to a panel. Off phone the same mark is stripped once the sheets have
        /// been loaded.
        /// </summary>
        static void Mark(VisualElement root)
        {
            var phone = Active;
            // Nothing to strip off phone while no sheet was ever loaded.
            if (!phone && sheets == null) return;
            root.EnableInClassList(Class, phone);
            var panel = root.panel?.visualTree;
            if (panel == null)
            {
                // The mark is deferred only on phone. The one-shot callback runs Mark again once a
                // panel exists.
                if (phone) root.RegisterCallbackOnce<AttachToPanelEvent>(_ => Mark(root));
                return;
            }
            panel.EnableInClassList(Class, phone);
            MarkLocale(root);
            MarkLocale(panel);
            // The sheets are loaded once, on the first phone mark that has a panel. Missing sheets
            // are logged and left out, so the array can be shorter than the list.
            if (phone && sheets == null)
            {
                var loaded = new List<StyleSheet>();
                foreach (var path in new[] { FontsSheet, LayoutSheet, ProfileSheet, PassSheet, QuestsSheet, ShopSheet, CollectionSheet, ChestsSheet, FriendsSheet, GroupSheet, ModesSheet, ChatSheet })
                {
                    var sheet = Resources.Load<StyleSheet>(path);
                    if (sheet) loaded.Add(sheet);
                    else Debug.LogError($"[PhoneLayout] style sheet missing: Resources/{path}");
                }
                sheets = loaded.ToArray();
            }
            // The Contains check keeps each sheet on a panel once, even when several documents
            // share that panel.
            foreach (var sheet in sheets)
            {
                var has = panel.styleSheets.Contains(sheet);
                if (phone && !has) panel.styleSheets.Add(sheet);
                else if (!phone && has) panel.styleSheets.Remove(sheet);
            }
        }
    }
}
