using System;
using BrineTix.Content;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // The desktop updater panel: a line about the state, the download meter
    // while a pack is coming in, and an Install (or Retry) button once there
    // is something to install.
    public sealed class PcUpdatePanel : VisualElement
    {
        private readonly PcUpdate update = PcUpdate.Instance;
        private readonly LocalizedUIToolkitScope scope;
        private readonly Label note;
        private readonly RiftDownloadBar bar;
        private readonly PrimaryButton install;
        private readonly StandardButton site;
        private readonly StandardButton later;
        private bool closed;
        private readonly bool required;
        private Action retry;

        public PcUpdatePanel(bool required, Action laterClicked = null)
        {
            this.required = required;
            name = "pcUpdatePanel";
            style.alignItems = Align.Stretch;

            // With rich text off, any markup characters in the localized text show literally.
            note = new Label { name = "pcUpdateText", enableRichText = false };
            note.AddToClassList("localization-language-note");
            Add(note);

            bar = new RiftDownloadBar { name = "pcUpdateBar" };
            bar.style.marginTop = 8f;
            bar.style.display = DisplayStyle.None;
            Add(bar);
            // The job can end between a refresh and a click, so both handlers read it again and
            // skip when it is null. Resume only acts on a paused job.
            bar.PauseClicked += () => { var job = update.Job; if (job != null) ContentDownloader.Instance.Pause(job); };
            bar.ResumeClicked += () => { var job = update.Job; if (job != null && job.Paused) ContentDownloader.Instance.Resume(job); };

            install = new PrimaryButton { name = "pcUpdateInstall" };
            install.style.marginTop = 8f;
            Add(install);
            // One button, two jobs chosen by the current state. In any other state a click does
            // nothing.
            install.clicked += () =>
            {
                if (update.State == PcUpdateState.Available) update.Install();
                else if (update.State == PcUpdateState.Failed) Retry();
            };

            site = new StandardButton { name = "pcUpdateSite" };
            site.style.marginTop = 8f;
            Add(site);
            site.clicked += PcUpdate.OpenDownloadPage;

            if (laterClicked != null)
            {
                later = new StandardButton { name = "pcUpdateLater" };
                later.style.marginTop = 8f;
                Add(later);
                later.clicked += () => laterClicked();
            }

            scope = new LocalizedUIToolkitScope(this);
            // The site button is a fallback either way.
            scope.Bind(site, "update.site");
            if (later != null)
            {
                scope.Bind(later, "update.pc.later");
            }

            update.Changed += Refresh;
            RegisterCallback<DetachFromPanelEvent>(_ => update.Changed -= Refresh);
            // The constructor has already subscribed, so removing first keeps Refresh from running
            // twice on the first attach.
            RegisterCallback<AttachToPanelEvent>(_ =>
            {
                // Subscribe exactly once per attach, so a panel that was
                // detached and attached again keeps following the update.
                update.Changed -= Refresh;
                update.Changed += Refresh;
                Refresh();
            });
            // Sets the note, bar and button before the panel is attached, so DefaultFocus reads a
            // display value Refresh has set.
            Refresh();
        }

        // What runs when a failed install is retried with nothing downloaded
        // yet. With bytes already known, Retry goes straight back to installing.
        public Action RetryCheck
        {
            set => retry = value;
        }

        private void Retry()
        {
            // Known bytes mean the check already found a pack, so the retry skips checking again.
            if (update.TotalBytes > 0L)
            {
                update.Install();
                return;
            }
            retry?.Invoke();
        }

        // The button a controller should land on.
        public Button DefaultFocus => install.style.display != DisplayStyle.Flex ? (Button)site : install;

        private void Refresh()
        {
            if (closed)
            {
                return;
            }
            var state = update.State;
            string key;
            // Keys without placeholders get this empty argument list.
            var real = Array.Empty<object>();
            switch (state)
            {
                // The percentage is floored: 0.537 shows as 53, so 100 appears only once hashing
                // is complete.
                case PcUpdateState.Hashing: key = "update.pc.hashing"; real = new object[] { Mathf.FloorToInt(update.HashProgress * 100f) }; break;
                case PcUpdateState.Available: key = "update.pc.available"; real = new object[] { ContentPacks.FormatSize(update.DownloadBytes) }; break;
                // While downloading the note keeps the size; the meter below
                // shows the progress.
                case PcUpdateState.Downloading:
                case PcUpdateState.Verifying: key = "update.pc.available"; real = new object[] { ContentPacks.FormatSize(update.DownloadBytes) }; break;
                case PcUpdateState.Installing: key = "update.pc.installing"; break;
                case PcUpdateState.NotReady: key = "update.pc.not_ready"; break;
                // A panel on the required screen never says "up to date". A server that asks for a
                // newer client while none is offered reads as not ready.
                case PcUpdateState.UpToDate: key = required ? "update.pc.not_ready" : "update.pc.up_to_date"; break;
                case PcUpdateState.Failed:
                    // A shortfall gets its own sentence: "could not finish" reads
                    // like a server fault and keeps a player who only needs to
                    // free some space retrying in a loop.
                    key = update.MissingDiskBytes > 0 ? "update.pc.no_space" : "update.pc.failed";
                    if (update.MissingDiskBytes > 0)
                    {
                        real = new object[] { ContentPacks.FormatSize(update.MissingDiskBytes) };
                    }
                    break;
                default: key = "update.pc.checking"; break;
            }
            // After a rolled-back install the note says so instead of the
            // generic line.
            if (state == PcUpdateState.Failed && PcUpdate.LastResult != null && !PcUpdate.LastResult.ok)
            {
                // Set after the switch, so this also replaces the no-space sentence.
                key = "update.pc.rolled_back";
            }
            scope.Bind(note, key, "text", real);

            var job = update.Job;
            // The meter needs a job, so it stays hidden in these states until one exists.
            var downloading = (state == PcUpdateState.Downloading || state == PcUpdateState.Verifying) && job != null;
            bar.style.display = downloading ? DisplayStyle.Flex : DisplayStyle.None;
            if (downloading)
            {
                // Paused wins over Waiting.
                var phase = job.Paused ? RiftDownloadBar.Phase.Paused
                    : job.State == ContentJobState.Waiting ? RiftDownloadBar.Phase.Waiting
                    : RiftDownloadBar.Phase.Downloading;
                bar.Show(RiftText.Get("update.pc.downloading"), job.DoneBytes, job.TotalBytes, job.BytesPerSecond, job.SecondsLeft, phase, true);
            }

            var showInstall = state == PcUpdateState.Available || state == PcUpdateState.Failed;
            install.style.display = showInstall ? DisplayStyle.Flex : DisplayStyle.None;
            if (showInstall)
            {
                scope.Bind(install, state == PcUpdateState.Failed ? "common.retry" : "update.pc.install");
            }

            // Installing owns the process: nothing else must start while it runs.
            var installing = state == PcUpdateState.Installing;
            site.SetEnabled(!installing);
            later?.SetEnabled(!installing);
        }

        /// <summary>
        /// Safe to call twice. Removing the panel from the hierarchy is left to the owner. After
        /// Close, a later attach can subscribe again, but Refresh returns at once.
        /// </summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }
            closed = true;
            update.Changed -= Refresh;
            scope.Dispose();
        }
    }
}
