/*
 * A dropdown for choosing the UI language, offering a Follow System entry plus every locale in the
 * manifest, with a status line, an action button and a development host note that track
 * language-pack downloads. Each option's text comes from a caption label bound through a
 * LocalizedUIToolkitScope. Refresh keeps the dropdown disabled until every caption has been
 * updated under the currently selected locale. Choose handles a pick in one of two ways. With
 * saveImmediately it applies and saves the language through RiftLocaleSelection; otherwise it only
 * previews and shows the download size, and the owner commits later with ConfirmAsync.
 * ShowProgress is polled every 250 ms and rebuilds the status, action and host from the tracked
 * job or the pending selection, while FitCaption wraps long captions onto two lines on phones.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrineTix.Content;
using BrineTix.UI;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using UnityEngine.UIElements;
using Locale = UnityEngine.Localization.Locale;

namespace BrineTix.Localization
{
    /// <summary>Localized language dropdown, its download state, and its confirm action.</summary>
    public sealed class RiftLanguagePicker : VisualElement
    {
        /// <summary>
        /// Sentinel code for the Follow System entry; Selection reports it to callers as null.
        /// </summary>
        private const string SystemCode = "system";
        private readonly LocalizedUIToolkitScope scope;
        private readonly DropdownField select;
        private readonly Label status;
        private readonly Label host;
        private readonly Button action;
        /// <summary>
        /// One bound label per code; its localized text is what Caption turns into the option text.
        /// </summary>
        private readonly Dictionary<string, Label> captions = new Dictionary<string, Label>();
        /// <summary>
        /// For each code, the locale code that was selected when its caption last updated; Refresh
        /// compares these with the current locale to decide IsReady.
        /// </summary>
        private readonly Dictionary<string, string> captionLocales = new Dictionary<string, string>();
        private readonly Dictionary<string, string> nativeNames = new Dictionary<string, string>();
        /// <summary>
        /// Starts with SystemCode so Follow System is the first option; manifest codes are appended
        /// after it in manifest order.
        /// </summary>
        private readonly List<string> codes = new List<string> { SystemCode };
        /// <summary>
        /// Handler for the action button, replaced by ShowAction; null also hides the button.
        /// </summary>
        private Action actionClicked;
        private readonly StyleSheet sheet;
        /// <summary>
        /// True: a pick is applied and saved at once. False: a pick only previews, ConfirmAsync
        /// commits it, and the action and host labels are never added to the tree.
        /// </summary>
        private readonly bool saveImmediately;
        private bool attached;
        /// <summary>
        /// True while Choose is awaiting; it blocks a second Choose or a Preselect, stops Selected
        /// from re-reading the saved preference, and keeps the dropdown disabled.
        /// </summary>
        private bool changing;
        private string selection;
        /// <summary>
        /// Job reported through Track during the current choice; Choose's finally clears it.
        /// </summary>
        private ContentJob job;
        public event Action Changed;
        public bool IsReady { get; private set; }
        public bool Busy => changing;

        /// <summary>Locale code the player chose, or null for Follow System.</summary>
        public string Selection => selection == SystemCode ? null : selection;

        /// <summary>
        /// A saved "ui.locale" that is not in the manifest, including the empty default, leaves
        /// selection at SystemCode. In deferred mode SystemCode is then replaced by whatever
        /// RiftLocaleSelection.Resolve(null) returns, so the field shows a concrete locale.
        /// </summary>
        public RiftLanguagePicker(bool saveImmediately = true)
        {
            this.saveImmediately = saveImmediately;
            name = "languagePicker";
            AddToClassList("localization-language-picker");
            sheet = Resources.Load<StyleSheet>("Localization/LanguagePicker");
            if (sheet != null) styleSheets.Add(sheet);
            LocaleManifest manifest = LocaleManifest.Load();
            string saved = PlayerPrefs.GetString("ui.locale", "");
            selection = LocaleCodePolicy.Contains(saved, manifest.locales)
                ? LocaleCodePolicy.Resolve(saved, "", manifest.locales, manifest.fallback)
                : SystemCode;
            if (!saveImmediately && selection == SystemCode) selection = RiftLocaleSelection.Resolve(null);
            // The scope must exist before AddCaption runs, because each caption is bound through
            // it.
            scope = new LocalizedUIToolkitScope(this);
            AddCaption(SystemCode, "settings.language.system");
            foreach (LocaleSpecification locale in manifest.locales)
            {
                codes.Add(locale.code);
                nativeNames[locale.code] = locale.nativeName;
                AddCaption(locale.code, locale.displayKey);
            }
            // FieldCaption formats the closed field's text and Caption formats each menu item,
            // both from the caption labels.
            select = new DropdownField(codes, selection, FieldCaption, Caption) { name = "languageSelect" };
            select.AddToClassList("localization-language-select");
            Add(select);
            // On phones the field's text depends on its measured width, so it is refitted whenever
            // that width changes by half a pixel or more.
            TextElement fieldText = select.Q<TextElement>(null, "unity-base-popup-field__text");
            fieldText?.RegisterCallback<GeometryChangedEvent>(evt =>
            {
                if (!PhoneLayout.Active || Mathf.Abs(evt.oldRect.width - evt.newRect.width) < .5f) return;
                string fitted = FieldCaption(select.value);
                if (fieldText.text != fitted) fieldText.text = fitted;
            });
            VisualElement disclosure = select.Q(null, "unity-base-popup-field__arrow");
            if (disclosure != null)
            {
                var icon = new RiftIcon { icon = "arrow" };
                icon.AddToClassList("localization-language-arrow");
                disclosure.Add(icon);
            }
            status = new Label { name = "languageStatus", pickingMode = PickingMode.Ignore };
            status.AddToClassList("localization-language-status");
            status.AddToClassList("is-hidden");
            Add(status);
            // The button calls whatever ShowAction last stored, so its behaviour can change
            // without registering a new handler.
            action = new Button(() => actionClicked?.Invoke()) { name = "languageAction" };
            action.AddToClassList("localization-language-confirm"); action.AddToClassList("localization-language-action");
            action.AddToClassList("is-hidden");
            host = new Label { name = "languageHost", pickingMode = PickingMode.Ignore };
            host.AddToClassList("localization-language-host"); host.AddToClassList("is-hidden");
            if (saveImmediately)
            {
                Add(action);
                Add(host);
            }
            select.RegisterValueChangedCallback(evt => Choose(evt.newValue));
            // The popup menu opens on the panel, not under our picker, so it is styled
            // once it exists, whether opened by pointer or by the submit event.
            select.RegisterCallback<PointerDownEvent>(_ => select.schedule.Execute(StyleMenu));
            select.RegisterCallback<NavigationSubmitEvent>(_ => select.schedule.Execute(StyleMenu));
            // Every caption update records its locale and triggers Refresh.
            scope.Updated += CaptionUpdated;
            RegisterCallback<AttachToPanelEvent>(OnAttach);
            RegisterCallback<DetachFromPanelEvent>(OnDetach);
            schedule.Execute(ShowProgress).Every(250);
            // Stays disabled until Refresh finds every caption localized in the current locale.
            select.SetEnabled(false);
        }

        /// <summary>
        /// Adds the caption as a child of the picker and registers it under its code; a duplicate
        /// code makes Dictionary.Add throw.
        /// </summary>
        private void AddCaption(string code, string key)
        {
            var caption = new Label { name = "languageCaption_" + code };
            caption.AddToClassList("localization-language-copy"); Add(caption);
            captions.Add(code, caption);
            scope.Bind(caption, key);
        }

        /// <summary>
        /// Returns "…" while the code is unknown or its caption is still empty. Otherwise it
        /// returns the translated caption, followed by the autonym when one differs. For example,
        /// caption "German" with native "Deutsch" gives "German · Deutsch", while caption "Deutsch"
        /// gives just "Deutsch".
        /// </summary>
        private string Caption(string code)
        {
            // Mapping null to "" keeps TryGetValue from throwing on a null key.
            if (!captions.TryGetValue(code ?? "", out Label caption) || string.IsNullOrEmpty(caption.text)) return "…";
            // Autonyms travel with their translated label because a player may not
            // recognize the writing system; when the two texts agree there is nothing to add.
            if (!nativeNames.TryGetValue(code, out string native) || string.IsNullOrEmpty(native)
                || SameName(native, caption.text)) return caption.text;
            return caption.text + " · " + native;
        }

        /// <summary>True when the autonym is the same name as the translated label, ignoring word joiners in the label.</summary>
        internal static bool SameName(string native, string caption) => caption != null
            && native == caption.Replace("\u2060", "");

        /// <summary>
        /// select is still null while the DropdownField constructor calls this formatter, so the
        /// full caption is returned in that case as well as off phones.
        /// </summary>
        private string FieldCaption(string code)
        {
            string full = Caption(code);
            if (!PhoneLayout.Active || select == null) return full;
            return FitCaption(code, full, select.Q<TextElement>(null, "unity-base-popup-field__text"), true);
        }

        private string FitCaption(string code, string oneLine, TextElement label)
            => FitCaption(code, oneLine, label, false);

        /// <summary>
        /// Leaves oneLine unchanged unless the label is on a panel, oneLine is exactly "caption ·
        /// native" and it is wider than the label. Then it tries these in order: caption plus a
        /// nonbreaking " ·" with the native name on a second line; the caption alone with "·
        /// native" below; a split of the caption at a space, keeping the longest head that fits. If
        /// none of these fit, the closed field shows only the native name.
        /// </summary>
        private string FitCaption(string code, string oneLine, TextElement label, bool field)
        {
            if (label == null || label.panel == null || string.IsNullOrEmpty(oneLine) || code == null
                || !nativeNames.TryGetValue(code, out string native) || string.IsNullOrEmpty(native)
                || !captions.TryGetValue(code, out Label caption) || string.IsNullOrEmpty(caption.text)
                || oneLine != caption.text + " · " + native)
                return oneLine;
            float width = label.contentRect.width;
            bool Fits(string text)
            {
                float w = label.MeasureTextSize(text, 0, VisualElement.MeasureMode.Undefined, 0,
                    VisualElement.MeasureMode.Undefined).x;
                // A NaN measurement counts as not fitting; half a pixel of overflow is tolerated.
                return !float.IsNaN(w) && w <= width + .5f;
            }
            // A label that is not measured yet reports no usable width; keep the one-line caption.
            if (float.IsNaN(width) || width < 10) return oneLine;
            float span = label.MeasureTextSize(oneLine, 0, VisualElement.MeasureMode.Undefined, 0,
                VisualElement.MeasureMode.Undefined).x;
            // A span under 1 px is an unusable measurement, so the one-line text is kept rather
            // than split.
            if (float.IsNaN(span) || span < 1 || span <= width + .5f) return oneLine;
            // Spaces inside parentheses become nonbreaking, so no split below can land inside a
            // parenthesized group.
            string parenthesized = KeepParentheses(caption.text);
            string pairedSpace = parenthesized + "\u00A0·";
            if (Fits(pairedSpace)) return pairedSpace + "\n" + native;
            if (Fits(parenthesized)) return parenthesized + "\n·\u00A0" + native;

            // Spaces are scanned right to left, so the first head that fits is the longest one. If
            // its tail plus " · native" does not fit, the loop gives up, because a shorter head
            // would only make the tail longer.
            int separator = parenthesized.LastIndexOf(' ');
            while (separator > 0)
            {
                string baseNative = parenthesized.Substring(0, separator).TrimEnd();
                if (baseNative.Length != 0 && Fits(baseNative))
                {
                    string rest = parenthesized.Substring(separator + 1).Trim()
                        .Replace(' ', '\u00A0') + "\u00A0·\u00A0" + native;
                    if (!Fits(rest)) break;
                    return baseNative + "\n" + rest;
                }
                separator = parenthesized.LastIndexOf(' ', separator - 1);
            }
            // The closed field falls back to the autonym alone; an opened menu item keeps both names.
            return field ? native : parenthesized + "\n·\u00A0" + native;
        }

        private static string KeepParentheses(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf('(') < 0 && text.IndexOf('\uff08') < 0) return text;
            var result = new System.Text.StringBuilder(text.Length + 8);
            int depth = 0;
            char last = '\0';
            foreach (char character in text)
            {
                // Existing word joiners are copied without updating last, and the check below
                // avoids placing a second joiner right after one.
                if (character == '\u2060') result.Append(character);
                else if (depth > 0 && character == ' ') { result.Append('\u00A0'); last = '\u00A0'; }
                else
                {
                    // No joiner is placed at the start, after a nonbreaking space or after a
                    // joiner. Depth is still above zero when a closing parenthesis arrives, so it
                    // too can get a joiner before it.
                    if (depth > 0 && last != '\u00A0' && last != '\0' && result[result.Length - 1] != '\u2060'
                        && (RiftCjkText.IsCjk(character) || RiftCjkText.IsCjk(last))) result.Append('\u2060');
                    result.Append(character);
                    last = character;
                    bool open = character == '(' || character == '\uff08';
                    bool close = character == ')' || character == '\uff09';
                    // An unmatched closing parenthesis is ignored, so depth never goes negative.
                    if (open) depth++; else if (close && depth > 0) depth--;
                }
            }
            return result.ToString();
        }

        /// <summary>
        /// Only a caption of this picker records the locale, but Refresh runs for any target.
        /// </summary>
        private void CaptionUpdated(VisualElement target)
        {
            foreach (KeyValuePair<string, Label> pair in captions)
                if (pair.Value == target) captionLocales[pair.Key] = LocalizationSettings.SelectedLocale?.Identifier.Code;
            Refresh();
        }
        /// <summary>
        /// Handles only its own attach event, once per attachment. It subscribes before awaiting so
        /// that locale changes during the wait are not missed, and it re-checks attached after each
        /// await because a detach may have happened. Exceptions are logged because this method is
        /// async void.
        /// </summary>
        private async void OnAttach(AttachToPanelEvent evt)
        {
            if (evt.target != this || attached) return;
            attached = true;
            LocalizationSettings.SelectedLocaleChanged += Selected;
            RiftLocaleSelection.PreferenceChanged += PreferenceChanged;
            try
            {
                await RiftLocaleSelection.ReadyAsync();
                if (attached)
                    Selected(LocalizationSettings.SelectedLocale);
                // In deferred mode, once content packs are ready and no choice is running, shows
                // the download size for the resolved selection.
                if ((!saveImmediately && await ContentPacks.ReadyAsync()) && attached && !changing)
                    ShowSize(RiftLocaleSelection.Resolve(Selection));
            }
            catch (Exception exception) { Debug.LogException(exception); }
        }
        /// <summary>
        /// Clearing captionLocales means that after a reattach, every caption must update again
        /// before IsReady can be true.
        /// </summary>
        private void OnDetach(DetachFromPanelEvent evt)
        {
            if (evt.target != this || !attached) return;
            attached = false;
            IsReady = false;
            captionLocales.Clear();
            LocalizationSettings.SelectedLocaleChanged -= Selected;
            RiftLocaleSelection.PreferenceChanged -= PreferenceChanged;
            // Drop the font copied from the captions; Refresh copies it again once they are ready.
            select.style.unityFontDefinition = StyleKeyword.Null;
        }
        private void PreferenceChanged() => Selected(LocalizationSettings.SelectedLocale);

        /// <summary>
        /// In immediate mode the picker follows the saved preference, including changes made
        /// elsewhere. This is skipped during Choose so the in-flight selection is not overwritten.
        /// Deferred mode keeps its local selection.
        /// </summary>
        private void Selected(Locale selected)
        {
            if (saveImmediately && !changing)
            {
                LocaleManifest manifest = LocaleManifest.Load();
                string saved = PlayerPrefs.GetString("ui.locale", "");
                selection = LocaleCodePolicy.Contains(saved, manifest.locales)
                    ? LocaleCodePolicy.Resolve(saved, "", manifest.locales, manifest.fallback)
                    : SystemCode;
            }
            Refresh();
        }

        /// <summary>
        /// IsReady is true only when the picker is attached, a locale is selected and every code's
        /// caption last updated under that locale. During a switch from one locale to another, the
        /// dropdown stays disabled and unset until all captions report the new locale, so the
        /// options never show mixed languages.
        /// </summary>
        private void Refresh()
        {
            string selected = LocalizationSettings.SelectedLocale?.Identifier.Code;
            IsReady = attached && selected != null;
            foreach (string code in codes) IsReady &= captionLocales.TryGetValue(code, out string loaded) && loaded == selected;
            if (IsReady)
            {
                // The options are labels whose font depends on the current locale's script; give the dropdown the captions' font.
                select.style.unityFontDefinition = captions[SystemCode].style.unityFontDefinition;
                // Setting the value without notification keeps this from re-entering Choose.
                select.SetValueWithoutNotify(selection);
                // The failure message stays on screen rather than being replaced by a size line.
                if (!saveImmediately && !changing && job == null && ContentPacks.IsReady
                    && status.text != RiftText.Get("settings.language.failed"))
                    ShowSize(RiftLocaleSelection.Resolve(Selection));
            }
            select.SetEnabled(IsReady && !changing);
            // Raised on every Refresh, whether or not anything changed.
            Changed?.Invoke();
        }

        /// <summary>
        /// Ignores a pick while another is running, or one for an unknown code. Selection is set
        /// and Refresh runs first so the dropdown disables during the await. On any exception the
        /// previous selection is restored and the failure text is shown. Choose is also what the
        /// action button calls to retry or switch.
        /// </summary>
        private async void Choose(string code)
        {
            if (changing || !codes.Contains(code)) return;
            string previous = selection;
            selection = code;
            changing = true;
            Refresh();
            try
            {
                string target = RiftLocaleSelection.Resolve(code == SystemCode ? null : code);
                if (!saveImmediately)
                {
                    await RiftLocaleSelection.PreviewAsync(code == SystemCode ? null : code);
                    ShowSize(target);
                }
                else if (code == SystemCode)
                    await RiftLocaleSelection.UseSystemAsync(Track);
                else
                    await RiftLocaleSelection.ChooseAsync(code, Track);
                // Immediate mode clears the status on success; deferred mode keeps the size line
                // set by ShowSize.
                if (saveImmediately)
                    SetStatus("");
            }
            catch (LanguagePackException exception)
            {
                selection = previous;
                Debug.LogWarning(exception.Message);
                SetStatus(RiftText.Get("settings.language.failed"));
            }
            catch (Exception exception)
            {
                selection = previous;
                Debug.LogException(exception);
                SetStatus(RiftText.Get("settings.language.failed"));
            }
            finally
            {
                job = null;
                changing = false;
                // Skipped after a detach so the picker is not marked ready off-panel.
                if (attached) Refresh();
            }
        }

        /// <summary>
        /// A size of zero or less clears the status instead of showing a download message.
        /// </summary>
        private void ShowSize(string code)
        {
            long bytes = ContentPacks.LocaleDownloadBytes(code);
            SetStatus(bytes > 0 ? RiftText.Get("settings.language.download_size", Caption(code), ContentPacks.FormatSize(bytes)) : "");
        }
        /// <summary>
        /// Updates the display immediately instead of waiting for the next 250 ms tick.
        /// </summary>
        public void Track(ContentJob value) { job = value; ShowProgress(); }

        /// <summary>
        /// Deferred mode only reports an unfinished tracked job, as network waiting or a floored
        /// percentage. Immediate mode takes its code from the resolved selection when a job is
        /// tracked, and from RiftLocaleSelection.Pending otherwise. The job shown is the tracked
        /// one if it is unfinished, or else the one ContentPacks holds for the code.
        /// </summary>
        private void ShowProgress()
        {
            if (!saveImmediately)
            {
                if (job == null || job.Finished) return;
                SetStatus(job.Wait == ContentWait.Offline ? RiftText.Get("settings.language.waiting_network")
                    : RiftText.Get("settings.language.downloading", Caption(selection == SystemCode ? RiftLocaleSelection.Resolve(null) : selection),
                        Mathf.FloorToInt(job.Progress * 100)));
                return;
            }
            if (job == null && !ContentPacks.IsReady) { ShowAction(null, null); ShowHost(null); return; }
            string attempted = RiftLocaleSelection.Pending;
            string code = job != null ? RiftLocaleSelection.Resolve(selection == SystemCode ? null : selection) : attempted;
            ContentJob current = job != null && !job.Finished ? job : code != null ? ContentPacks.LocaleJob(code) : null;
            // Before Track has supplied a job during a change, there is nothing to report yet.
            if (code == null || (job == null && changing)) { ShowAction(null, null); ShowHost(null); return; }
            if (current == null && attempted == null) { ShowAction(null, null); ShowHost(null); return; }
            string name = Caption(code);
            if (current != null)
            {
                if (current.Paused)
                {
                    SetStatus(RiftText.Get("content.download.language_paused"));
                    ShowAction(RiftText.Get("content.download.resume"), () => ContentPacks.ResumeLocale(current));
                }
                else
                {
                    // Done bytes are clamped to the total, and the percentage is capped at 99, so
                    // a Progress of 1.0 still shows 99.
                    string progress = RiftText.Get("settings.language.downloading_amount", name,
                        ContentPacks.FormatSize(Math.Min(current.DoneBytes, current.TotalBytes)),
                        ContentPacks.FormatSize(current.TotalBytes), Mathf.Min(99, Mathf.FloorToInt(current.Progress * 100)));
                    SetStatus(current.Wait == ContentWait.Offline ? RiftText.Get("settings.language.waiting_network")
                        : current.Wait == ContentWait.Retry
                            ? RiftText.Get("content.downloads.retry_wait") + "\n" + progress : progress);
                    ShowAction(null, null);
                }
                // The host error appears only while retrying; an empty string shows the host
                // without an error line.
                ShowHost(current.Wait == ContentWait.Retry ? current.Error : "");
                return;
            }
            // Retrying a pending system choice goes through UseSystemAsync again instead of
            // pinning the resolved code.
            string again = RiftLocaleSelection.PendingIsSystem ? SystemCode : attempted;
            // A pending locale that is installed but not active offers a switch; a failed one
            // offers a retry with its last error; anything else is shown as paused.
            if (ContentPacks.LocaleInstalled(attempted))
            {
                SetStatus(RiftText.Get("content.download.language_ready"));
                ShowAction(RiftText.Get("content.download.switch_language", name), () => Choose(again));
                ShowHost(null);
                return;
            }
            if (ContentPacks.LocaleFailed(attempted))
            {
                SetStatus(RiftText.Get("settings.language.failed"));
                ShowAction(RiftText.Get("common.retry"), () => Choose(again));
                ShowHost(ContentPacks.LastLocaleJob(attempted)?.Error);
                return;
            }
            SetStatus(RiftText.Get("content.download.language_paused"));
            ShowAction(RiftText.Get("content.download.resume"), () => Choose(again));
            ShowHost("");
        }

        /// <summary>
        /// A null handler hides and disables the button; its text is written only when it changes,
        /// and it stays disabled while changing.
        /// </summary>
        private void ShowAction(string text, Action clicked)
        {
            actionClicked = clicked; action.EnableInClassList("is-hidden", clicked == null);
            if (clicked != null && action.text != text) action.text = text;
            action.SetEnabled(clicked != null && !changing);
        }

        /// <summary>
        /// null hides the host, which is only ever shown when ContentLocation.Development is set.
        /// When the next base URL differs from the applied one, the restart text shows both. A
        /// non-empty error is added on a new line.
        /// </summary>
        private void ShowHost(string error)
        {
            bool shown = error != null && ContentLocation.Development;
            host.EnableInClassList("is-hidden", !shown);
            if (!shown) return;
            string applied = ContentLocation.BaseUrl, next = ContentLocation.NextBaseUrl;
            string text = next == applied ? RiftText.Get("content.downloads.dev_host", applied)
                : RiftText.Get("content.downloads.dev_host_restart", applied, next);
            if (!string.IsNullOrEmpty(error)) text += "\n" + error;
            if (host.text != text) host.text = text;
        }

        public void SetStatus(string text)
        {
            // Null or empty text hides the status line.
            status.text = text; status.EnableInClassList("is-hidden", string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Commits the current selection, for deferred mode; without a callback, progress goes to
        /// Track. It does not set changing.
        /// </summary>
        public Task ConfirmAsync(Action<ContentJob> started = null)
            => selection == SystemCode ? RiftLocaleSelection.UseSystemAsync(started ?? Track)
                : RiftLocaleSelection.ChooseAsync(selection, started ?? Track);


        /// <summary>Shows which item is current without entering the two-phase save path.</summary>
        public void Preselect(string code)
        {
            // Never calls Choose, so nothing is previewed or saved; Refresh only sets the field
            // value without notification.
            if (string.IsNullOrEmpty(code) || !codes.Contains(code) || changing) return;
            selection = code; Refresh();
        }

        // The option list floats on the panel rather than under the dropdown, so query
        // the whole panel for it.
        private void StyleMenu()
        {
            // Takes the first dropdown on the whole panel. The sheet and checkmark labels are
            // added only once, so repeated opens do not duplicate them.
            VisualElement menu = panel?.visualTree.Q(null, "unity-base-dropdown");
            if (menu == null) return;
            if (sheet != null && !menu.styleSheets.Contains(sheet)) menu.styleSheets.Add(sheet);
            menu.AddToClassList("localization-language-menu");
            menu.Query<VisualElement>(null, "unity-base-dropdown__checkmark").ForEach(check =>
            {
                if (check.childCount == 0)
                    check.Add(new Label("✓") { pickingMode = PickingMode.Ignore });
            });
            GuardDrag(menu);
            if (PhoneLayout.Active) menu.Query<Label>(null, "unity-base-dropdown__label").ForEach(KeepNativeWhole);
        }

        // A touch that scrolls the option list further than the tolerance must not also
        // choose the item under its release; mouse input is left alone.
        private const float DragTolerance = 12f;
        /// <summary>
        /// Marks a scroll view as already guarded so that repeated StyleMenu calls do not stack
        /// handlers.
        /// </summary>
        private const string DragGuardClass = "localization-language-drag-guard";
        /// <summary>
        /// Drag state lives in closures per scroll view. Press and move are seen in the
        /// trickle-down phase, before the items. For example, a touch pressed at (0,0) and moved to
        /// (0,13) travels 13 px, which exceeds 12, so its release stops propagating.
        /// </summary>
        private static void GuardDrag(VisualElement menu)
        {
            var scroll = menu.Q<ScrollView>();
            if (scroll == null || scroll.ClassListContains(DragGuardClass)) return;
            scroll.AddToClassList(DragGuardClass);
            Vector2 start = default;
            bool down = false, dragged = false;
            scroll.RegisterCallback<PointerDownEvent>(evt =>
            {
                down = true; dragged = false; start = evt.position;
            }, TrickleDown.TrickleDown);
            scroll.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (down && !dragged && evt.pointerType != PointerType.mouse
                    && ((Vector2)evt.position - start).magnitude > DragTolerance) dragged = true;
            }, TrickleDown.TrickleDown);
            scroll.RegisterCallback<PointerUpEvent>(evt =>
            {
                bool moved = dragged && evt.pointerType != PointerType.mouse;
                down = false; dragged = false;
                if (moved) evt.StopPropagation();
            });
            // A cancelled touch clears the drag state so it does not carry into the next press.
            scroll.RegisterCallback<PointerCancelEvent>(_ => { down = false; dragged = false; }, TrickleDown.TrickleDown);
        }

        // On phones, an opened menu item whose caption carries an autonym is refitted
        // over two lines whenever its size changes.
        private void KeepNativeWhole(Label label)
        {
            // Finds the code whose full caption matches the label, and skips labels with no match.
            // oneLine is captured once so every later fit starts from the one-line text rather
            // than an already wrapped one.
            string code = null;
            foreach (string candidate in codes)
                if (Caption(candidate) == label.text) { code = candidate; break; }
            if (code == null) return;
            string oneLine = label.text;
            // One pending pass is enough: geometry changes before it runs coalesce into a single fit on the next frame.
            bool pending = false;
            label.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                // Geometry changes that arrive before the scheduled fit runs are skipped.
                if (pending) return; pending = true;
                label.schedule.Execute(() =>
                {
                    pending = false;
                    string fitted = FitCaption(code, oneLine, label);
                    if (label.text != fitted) label.text = fitted;
                });
            });
        }
    }
}
