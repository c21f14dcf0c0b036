/*
 * Shows a first-run overlay where the player picks a UI language, downloads its pack if needed,
 * and raises Confirmed once it closes. The constructor builds the card and a hidden download dock,
 * then RestorePaused brings back a download paused in an earlier session. Confirm drives the
 * picker's install and receives the content job through Started, while Pause, Resume and
 * ContinueInEnglish steer that job from the bar and the failure row. A 250 ms Tick redraws the bar
 * from shared flags, with failed outranking paused and paused outranking live progress. Close runs
 * at most once, and every handler bails out after it.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Content;
using BrineTix.UI;

namespace BrineTix.Localization
{
    public sealed class RiftLanguagePrompt : VisualElement
    {
        readonly LocalizedUIToolkitScope scope;
        readonly RiftLanguagePicker picker;
        readonly Button confirm;
        readonly Button retry;
        readonly Button english;
        readonly VisualElement failure;
        readonly VisualElement dock;
        readonly RiftDownloadBar bar;
        /// <summary>
        /// Flow flags shared by every handler: confirming is set while Confirm awaits the install,
        /// paused while a job is held, failed after the last attempt threw, and closed once Close
        /// has run; Tick checks failed before paused.
        /// </summary>
        bool confirming, paused, failed, closed;
        /// <summary>
        /// Resolved code of the pack being fetched; ShowBar draws nothing while it is null or
        /// empty.
        /// </summary>
        string code;
        /// <summary>
        /// Download of that pack, set by Started or RestorePaused; null while no download is known.
        /// </summary>
        ContentJob job;

        /// <summary>
        /// Raised at most once, from Close, whether the player confirmed a language or continued in
        /// English.
        /// </summary>
        public event Action Confirmed;

        public RiftLanguagePrompt()
        {
            name = "firstLanguagePrompt";
            AddToClassList("localization-language-shade");
            var sheet = Resources.Load<StyleSheet>("Localization/LanguagePicker");
            if (sheet != null) styleSheets.Add(sheet);

            var card = new VisualElement { name = "firstLanguageCard" };
            card.AddToClassList("localization-language-card");
            Add(card);

            var title = new Label { name = "firstLanguageTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);

            var note = new Label { name = "firstLanguageNote" };
            note.AddToClassList("localization-language-note");
            card.Add(note);

            picker = new RiftLanguagePicker(false);
            card.Add(picker);
            confirm = new Button(Confirm) { name = "confirmLanguage" };
            confirm.AddToClassList("localization-language-confirm");
            card.Add(confirm);

            failure = new VisualElement { name = "firstLanguageFailure" };
            failure.AddToClassList("localization-language-failure");
            // The failure row starts hidden and ShowFailureRow reveals it; since retry and
            // continue-in-English share it, the English option is offered whenever the row is
            // visible.
            failure.AddToClassList("is-hidden");
            card.Add(failure);
            retry = new Button(Confirm) { name = "retryLanguage" };
            retry.AddToClassList("localization-language-confirm");
            failure.Add(retry);
            english = new Button(ContinueInEnglish) { name = "continueEnglish" };
            english.AddToClassList("localization-language-confirm");
            english.AddToClassList("localization-language-secondary");
            failure.Add(english);

            dock = new VisualElement { name = "firstLanguageDownload" };
            dock.AddToClassList("localization-language-download");
            dock.AddToClassList("is-hidden");
            Add(dock);
            bar = new RiftDownloadBar { name = "languageDownloadBar" };
            dock.Add(bar);
            bar.PauseClicked += Pause;
            bar.ResumeClicked += Resume;

            scope = new LocalizedUIToolkitScope(this);
            scope.Bind(title, "settings.language.title", "text");
            scope.Bind(note, "settings.language.description", "text");
            scope.Bind(confirm, "common.confirm", "text");
            scope.Bind(retry, "common.retry", "text");
            scope.Bind(english, "settings.language.continue_english", "text");
            // Confirm stays disabled until the picker reports a ready selection, and also while an
            // install runs or a download is paused.
            picker.Changed += () => confirm.SetEnabled(picker.IsReady && !confirming && !paused);
            confirm.SetEnabled(false);
            // Progress, speed and wait state change without any event reaching this element, so
            // the job is polled every 250 ms.
            schedule.Execute(Tick).Every(250L);
            RestorePaused();
        }

        /// <summary>
        /// Runs from the constructor as async void, so errors are logged here instead of being
        /// thrown. A stored paused locale is dropped if it is already installed or no longer in the
        /// manifest; otherwise the prompt reopens paused, with the picker locked on that locale and
        /// only the English button shown.
        /// </summary>
        async void RestorePaused()
        {
            try
            {
                var saved = ContentPacks.PausedLocale;
                // Bails if the prompt closed or the player confirmed something while the catalog
                // was loading.
                if (saved == "" || !await ContentPacks.ReadyAsync() || closed || confirming) return;
                if (ContentPacks.LocaleInstalled(saved) || LocaleManifest.Load().Find(saved) == null)
                {
                    ContentPacks.PausedLocale = "";
                    return;
                }
                code = saved;
                paused = true;
                job = ContentPacks.LocaleJob(saved);
                picker.Preselect(saved);
                picker.SetEnabled(false);
                picker.SetStatus("");
                confirm.AddToClassList("is-hidden");
                ShowFailureRow(withRetry: false);
                Tick();
            }
            catch (Exception error) { Debug.LogException(error); }
        }

        /// <summary>
        /// The flags are reset and the controls locked before the first await, so a second click
        /// during the call hits the confirming guard. On success with a download, the bar shows
        /// Complete for half a second before closing; without one the prompt closes at once. On
        /// failure the picker is unlocked and the failure row offers retry and English.
        /// </summary>
        async void Confirm()
        {
            if (closed || confirming || !picker.IsReady) return;
            confirming = true; paused = false; failed = false;
            confirm.SetEnabled(false);
            picker.SetEnabled(false);
            failure.AddToClassList("is-hidden");
            // Stored before the install so the bar, Pause and ContinueInEnglish can all name the
            // pack.
            code = RiftLocaleSelection.Resolve(picker.Selection);
            try
            {
                await picker.ConfirmAsync(Started);
                // The player may have continued in English while the install ran, in which case
                // Close has already happened.
                if (closed) return;
                if (job != null)
                {
                    ShowBar(RiftDownloadBar.Phase.Complete);
                    await System.Threading.Tasks.Task.Delay(500);
                }
                Close();
            }
            catch (Exception error)
            {
                if (closed) return;
                // Pack download failures are expected and only warned about; anything else is
                // logged with its stack.
                if (error is LanguagePackException) Debug.LogWarning(error.Message);
                else Debug.LogException(error);
                confirming = false;
                failed = true;
                picker.SetEnabled(true);
                confirm.SetEnabled(picker.IsReady);
                picker.SetStatus(RiftText.Get("settings.language.failed"));
                confirm.AddToClassList("is-hidden");
                ShowFailureRow(withRetry: true);
                retry.Focus();
                Tick();
            }
        }

        /// <summary>
        /// Callback handed to the picker's ConfirmAsync once the download job exists; it swaps the
        /// confirm button for the failure row without retry, so the player can still leave in
        /// English mid-download.
        /// </summary>
        void Started(ContentJob value)
        {
            job = value;
            picker.SetStatus("");
            confirm.AddToClassList("is-hidden");
            ShowFailureRow(withRetry: false);
            Tick();
        }
        /// <summary>
        /// Bar handler, ignored when there is no job or it has finished; the job and code go to
        /// ContentPacks and the failure row stays visible.
        /// </summary>
        void Pause()
        {
            if (job == null || job.Finished) return;
            paused = true;
            ContentPacks.PauseLocale(job, code);
            ShowFailureRow(withRetry: false);
            Tick();
        }
        void Resume()
        {
            if (closed) return;
            paused = false;
            failure.AddToClassList("is-hidden");
            // A job paused during this Confirm is simply resumed. A job restored by RestorePaused
            // arrives with confirming false, so it is restarted through Confirm after the stored
            // paused locale is cleared.
            if (job != null && !job.Finished && confirming)
            {
                ContentPacks.ResumeLocale(job);
                ShowFailureRow(withRetry: false);
                Tick();
                return;
            }
            ContentPacks.PausedLocale = "";
            Confirm();
        }
        void ShowFailureRow(bool withRetry)
        {
            failure.RemoveFromClassList("is-hidden");
            retry.EnableInClassList("is-hidden", !withRetry);
        }
        void Tick()
        {
            if (closed) return;
            if (failed) { ShowBar(RiftDownloadBar.Phase.Failed); return; }
            if (paused) { ShowBar(RiftDownloadBar.Phase.Paused); return; }
            if (job == null || job.Finished) return;
            // Retry and offline waits get a localized status and the Waiting phase; any other wait
            // value shows plain Downloading.
            var state = job.Wait == ContentWait.Retry ? RiftText.Get("content.downloads.retry_wait")
                : job.Wait == ContentWait.Offline ? RiftText.Get("content.downloads.offline") : null;
            ShowBar(state == null ? RiftDownloadBar.Phase.Downloading : RiftDownloadBar.Phase.Waiting, state);
        }
        /// <summary>
        /// Without a job object, byte counts are asked of ContentPacks by code. Complete forces
        /// done to equal total so the bar reads full, and the flag before state is false only for
        /// Failed and Complete. Speed defaults to 0 and seconds left to -1 when there is no job.
        /// </summary>
        void ShowBar(RiftDownloadBar.Phase phase, string state = null)
        {
            if (string.IsNullOrEmpty(code)) return;
            var total = job != null ? job.TotalBytes : ContentPacks.LocaleTotalBytes(code);
            var done = phase == RiftDownloadBar.Phase.Complete ? total
                : job != null ? job.DoneBytes : ContentPacks.LocaleDoneBytes(code);
            bar.Show(RiftText.Get("content.download.language", LanguageName(code)), done, total,
                job?.BytesPerSecond ?? 0, job?.SecondsLeft ?? -1,
                phase, phase != RiftDownloadBar.Phase.Failed && phase != RiftDownloadBar.Phase.Complete, state);
            dock.RemoveFromClassList("is-hidden");
            AddToClassList("localization-language-shade--download");
        }

        /// <summary>
        /// Unknown codes come back unchanged. With a translated display name of German and a native
        /// name of Deutsch the result is "German · Deutsch"; when the two names count as the same,
        /// or no display text exists, only the native name is returned.
        /// </summary>
        public static string LanguageName(string value)
        {
            var locale = LocaleManifest.Load().Find(value);
            if (locale == null) return value;
            var display = string.IsNullOrEmpty(locale.displayKey) ? "" : RiftText.Get(locale.displayKey);
            return !string.IsNullOrEmpty(display) && !RiftLanguagePicker.SameName(locale.nativeName, display)
                ? display + " · " + locale.nativeName : locale.nativeName;
        }
        /// <summary>
        /// Leaves without switching the UI. A running download is paused and the stored paused
        /// locale is cleared. The locale being fetched, or else the picker's selection, is saved as
        /// the preference without being applied, which also marks the choice confirmed.
        /// </summary>
        void ContinueInEnglish()
        {
            if (closed) return;
            if (job != null && !job.Finished && !paused) ContentDownloader.Instance.Pause(job);
            ContentPacks.PausedLocale = "";
            RiftLocaleSelection.SaveWithoutApplying((paused || confirming) && !string.IsNullOrEmpty(code)
                ? code : picker.Selection);
            Close();
        }
        /// <summary>
        /// Guarded so repeated calls do nothing; the element leaves the tree and its localization
        /// scope is disposed before Confirmed lets the caller continue.
        /// </summary>
        void Close()
        {
            if (closed) return;
            closed = true;
            RemoveFromHierarchy();
            scope.Dispose();
            Confirmed?.Invoke();
        }
    }
}
