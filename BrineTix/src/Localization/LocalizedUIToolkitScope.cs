/*
 * Keeps named UI Toolkit elements showing strings from the "RiftUI" table and applies a per-locale
 * font and typography stylesheet from "RiftFonts" to a screen root. The scope follows the root's
 * panel attachment: attaching subscribes to font, stylesheet and string change events, and
 * detaching unsubscribes and strips font overrides. Each binding holds an incoming string as
 * pending and writes it only once the loaded font and stylesheet match the selected locale
 * according to the manifest. When both assets line up, ApplyTypography flushes every binding.
 * Bindings are keyed by element name plus property, so names must be unique under the root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace BrineTix.Localization
{
    // Binds translated string-table entries to named UI Toolkit elements,
    // preserving layout by replacing element text instead of rebuilding elements.
    public sealed class LocalizedUIToolkitScope : IDisposable
    {
        private readonly VisualElement root;
        private readonly Dictionary<string, TextBinding> bindings = new Dictionary<string, TextBinding>();
        /// <summary>
        /// Fallback is disabled so the font comes only from the selected locale's table;
        /// FontChanged logs a null value instead of applying it.
        /// </summary>
        private readonly LocalizedAsset<FontAsset> font = new LocalizedAsset<FontAsset> { TableReference = "RiftFonts", TableEntryReference = "ui.body", FallbackState = UnityEngine.Localization.Settings.FallbackBehavior.DontUseFallback };
        private readonly LocalizedAsset<StyleSheet> typography = new LocalizedAsset<StyleSheet> { TableReference = "RiftFonts", TableEntryReference = "ui.styles", FallbackState = UnityEngine.Localization.Settings.FallbackBehavior.DontUseFallback };
        /// <summary>
        /// Set between Start and Stop; guards against subscribing to asset and string events twice.
        /// </summary>
        private bool attached;
        private bool disposed;
        private FontAsset loadedFont;
        private StyleSheet loadedTypography;
        /// <summary>
        /// The sheet actually present in root.styleSheets, tracked apart from loadedTypography so
        /// the previous sheet can be removed when a new one loads.
        /// </summary>
        private StyleSheet appliedTypography;

        // Raised when a localized target has been updated.
        public event Action<VisualElement> Updated;
        // Raised after typography and every pending glyph update are applied.
        public event Action FontUpdated;
        // True only when attached and typography matches the selected locale.
        public bool IsReady => attached && FontReady;
        private bool FontReady
        {
            get
            {
                if (loadedFont == null || loadedTypography == null) return false;
                var code = LocalizationSettings.SelectedLocale?.Identifier.Code;
                // For locale code "fr" the sheet must be named "RiftTypography_fr", and the font
                // name must equal the manifest's font for "fr".
                if (loadedTypography.name != "RiftTypography_" + code) return false;
                var locale = manifest.locales.FirstOrDefault(value => value.code == code);
                return locale != null && loadedFont.name == locale.font;
            }
        }
        private readonly LocaleManifest manifest;
        public LocalizedUIToolkitScope(VisualElement screenRoot)
        {
            manifest = LocaleManifest.Load();
            root = screenRoot ?? throw new ArgumentNullException(nameof(screenRoot));
            root.RegisterCallback<AttachToPanelEvent>(Attach);
            root.RegisterCallback<DetachFromPanelEvent>(Detach);
            // A root already on a panel gets no AttachToPanelEvent for that attachment, so Start
            // runs at once.
            if (root.panel != null) Start();
        }

        public void Bind(string elementName, string key, string property = "text", params object[] arguments)
        {
            // Searches root's subtree by name; zero or several matches both throw, so a name
            // always resolves to one element.
            var matches = root.Query<VisualElement>(elementName).ToList();
            if (matches.Count != 1)
                throw new ArgumentException($"Localization target must exist exactly once: {elementName} (found {matches.Count})");
            Bind(matches[0], key, property, arguments);
        }

        public void Bind(VisualElement target, string key, string property = "text", params object[] arguments)
        {
            if (disposed) throw new ObjectDisposedException(nameof(LocalizedUIToolkitScope));
            if (string.IsNullOrEmpty(target.name))
                throw new ArgumentException("Localized element must have a stable name");
            // Identity is name plus property, so "title:text" and "title:tooltip" are separate
            // bindings on one element.
            var identity = target.name + ":" + property;
            if (bindings.TryGetValue(identity, out var existing))
            {
                // A different element reusing a bound name is rejected, because Clear and identity
                // look elements up only by name.
                if (existing.Target != target)
                    throw new InvalidOperationException("Duplicate localization element name: " + target.name);
                // Rebinding the same element just swaps its key and arguments.
                existing.Update(key, arguments);
                return;
            }
            var binding = new TextBinding(this, target, key, property, arguments);
            bindings.Add(identity, binding);
            // A binding added while detached starts on the next Start.
            if (attached) binding.Start();
        }

        public void Clear(string elementName, string property = "text")
        {
            var identity = elementName + ":" + property;
            if (bindings.TryGetValue(identity, out var binding))
            {
                binding.Stop();
                ClearFont(binding.Target);
                bindings.Remove(identity);
            }
            // Blanks the first element with this name even when nothing was bound; Assign still
            // throws if the property does not fit the element.
            var target = root.Q(elementName);
            if (target != null) TextBinding.Assign(target, property, "");
        }

        private void Attach(AttachToPanelEvent evt)
        {
            // Only events whose target is the root itself start or stop the scope.
            if (evt.target == root) Start();
        }

        private void Detach(DetachFromPanelEvent evt)
        {
            if (evt.target == root) Stop();
        }

        private void Start()
        {
            // A disposed scope can never reattach.
            if (disposed || attached) return;
            attached = true;
            font.AssetChanged += FontChanged;
            typography.AssetChanged += TypographyChanged;
            // Subscribing begins the asset loads; results come back through FontChanged and
            // TypographyChanged.
            foreach (var binding in bindings.Values) binding.Start();
        }

        private void Stop()
        {
            if (!attached) return;
            attached = false;
            // Bindings are stopped before their fonts are cleared so no late string lands on a
            // half-reset element.
            foreach (var binding in bindings.Values) binding.Stop();
            foreach (var binding in bindings.Values) ClearFont(binding.Target);
            root.style.unityFontDefinition = StyleKeyword.Null;
            if (appliedTypography != null) root.styleSheets.Remove(appliedTypography);
            root.RemoveFromClassList("rift-typography");
            // Clearing the loaded assets makes FontReady false until both reload after the next
            // Start.
            appliedTypography = loadedTypography = null;
            loadedFont = null;
            font.AssetChanged -= FontChanged;
            typography.AssetChanged -= TypographyChanged;
        }

        private void FontChanged(FontAsset value)
        {
            if (!attached || disposed) return;
            if (value == null)
            {
                Debug.LogError("Missing RiftFonts/ui.body for selected locale");
                return;
            }
            // Font and stylesheet arrive separately; ApplyTypography does nothing until both match
            // the current locale.
            loadedFont = value;
            ApplyTypography();
        }

        private void TypographyChanged(StyleSheet value)
        {
            if (!attached || disposed) return;
            if (value == null)
            {
                Debug.LogError("Missing RiftFonts/ui.styles for selected locale");
                return;
            }
            loadedTypography = value;
            ApplyTypography();
        }

        private void ApplyTypography()
        {
            if (!FontReady) return;
            // The sheet is swapped only when it changed, so repeated font events never add it
            // twice.
            if (appliedTypography != loadedTypography)
            {
                if (appliedTypography != null) root.styleSheets.Remove(appliedTypography);
                root.styleSheets.Add(loadedTypography);
                appliedTypography = loadedTypography;
            }
            root.AddToClassList("rift-typography");
            root.style.unityFontDefinition = FontDefinition.FromSDFFont(loadedFont);
            // Writes strings that arrived while typography was still loading or mismatched.
            foreach (var binding in bindings.Values) binding.Flush();
            FontUpdated?.Invoke();
        }

        private static void ClearFont(VisualElement target)
        {
            // Drops per-element font overrides; for a TextField the inner TextElements are reset
            // as well.
            if (target is TextElement) target.style.unityFontDefinition = StyleKeyword.Null;
            if (target is TextField field)
                field.Query<TextElement>().ForEach(text => text.style.unityFontDefinition = StyleKeyword.Null);
        }

        // Releases observers, caches, and element registration.
        public void Dispose()
        {
            if (disposed) return;
            // Stop runs before the assets are disposed so their change handlers are removed first.
            Stop();
            disposed = true;
            font.Dispose();
            typography.Dispose();
            root.UnregisterCallback<AttachToPanelEvent>(Attach);
            root.UnregisterCallback<DetachFromPanelEvent>(Detach);
            bindings.Clear();
        }

        /// <summary>
        /// Ties one element property to one "RiftUI" entry and buffers its latest string until the
        /// owner's typography is ready.
        /// </summary>
        private sealed class TextBinding
        {
            public readonly VisualElement Target;
            private readonly string property;
            private readonly LocalizedUIToolkitScope owner;
            private readonly LocalizedString reference = new LocalizedString { FallbackState = UnityEngine.Localization.Settings.FallbackBehavior.DontUseFallback };
            private bool active;
            private string lastKey;
            private object[] lastArguments;
            private string pendingValue;
            private string pendingLocale;
            private bool hasPending;

            public TextBinding(LocalizedUIToolkitScope scope, VisualElement target, string key, string targetProperty, object[] arguments)
            {
                owner = scope;
                Target = target;
                property = targetProperty;
                // Only these four property names are accepted here; whether they fit the element's
                // type is checked later in Assign.
                if (property != "text" && property != "tooltip" && property != "label" && property != "placeholder")
                    throw new ArgumentException("Unsupported localized property: " + property);
                reference.TableReference = "RiftUI";
                reference.TableEntryReference = key;
                reference.Arguments = arguments;
                lastKey = key;
                lastArguments = arguments;
            }

            public void Update(string key, object[] arguments)
            {
                // Arguments are compared element by element, so a new array holding "a" and 3
                // equals the previous "a" and 3 and causes no restart.
                if (key == lastKey && Same(lastArguments, arguments)) return;
                bool wasActive = active;
                // Restarting an active binding resubscribes with the new entry; Stop also drops
                // any pending value for the old key.
                if (wasActive) Stop();
                lastKey = key;
                lastArguments = arguments;
                reference.Arguments = arguments;
                reference.TableEntryReference = key;
                if (wasActive) Start();
            }

            private static bool Same(object[] left, object[] right)
            {
                if (left == right) return true;
                // A null array and an empty array count as different.
                if (left == null || right == null || left.Length != right.Length) return false;
                for (int i = 0; i < left.Length; i++)
                    if (!Equals(left[i], right[i])) return false;
                return true;
            }

            public void Start()
            {
                if (active) return;
                active = true;
                reference.StringChanged += Changed;
            }

            public void Stop()
            {
                if (!active) return;
                active = false;
                // Discards a buffered string so it is not written after resubscription.
                hasPending = false;
                reference.StringChanged -= Changed;
            }

            private void Changed(string value)
            {
                if (!active) return;
                pendingValue = value;
                // Records the locale the string arrived for, so text from a previous locale is
                // never written after a switch.
                pendingLocale = LocalizationSettings.SelectedLocale?.Identifier.Code;
                hasPending = true;
                Flush();
            }

            public void Flush()
            {
                // Example: a string arrives for "de" while the loaded font still matches "fr"; it
                // stays pending until ApplyTypography flushes it once the "de" assets load.
                if (!active || !hasPending || !owner.FontReady || pendingLocale != LocalizationSettings.SelectedLocale?.Identifier.Code) return;
                Assign(Target, property, pendingValue);
                hasPending = false;
                owner.Updated?.Invoke(Target);
            }

            public static void Assign(VisualElement target, string property, string value)
            {
                // Every value, including the empty string used by Clear, passes through
                // RiftText.Typeset first.
                value = RiftText.Typeset(value);
                // Tooltip fits any element; label and placeholder only a TextField; text only a
                // TextElement; any other pairing throws.
                if (property == "tooltip") { target.tooltip = value; return; }
                if (target is TextField field && property == "label") { field.label = value; return; }
                if (target is TextField textField && property == "placeholder") { textField.textEdition.placeholder = value; return; }
                if (target is TextElement text && property == "text") { text.text = value; return; }
                throw new ArgumentException("Property is incompatible with target: " + target.name + "/" + property);
            }
        }
    }
}
