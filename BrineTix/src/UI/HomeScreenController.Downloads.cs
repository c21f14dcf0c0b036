/*
 * Drives the home screen's daily chest card, chest odds list, account deletion dialog and content
 * downloads panel. The daily chest card is filled by RefreshDailyChest from the account's daily
 * series and pending daily chests, while TickDailyChest animates a scale pop and refreshes the
 * card on a 30-second cadence. Deletion is wired by BindDeletion; RefreshDeletion gates its
 * buttons on account.Busy, and ConfirmDeletion raises AccountDeleted when the request succeeds.
 * BindDownloads builds the downloads button and schedules TickDownloads every 500 ms, which
 * updates the badge, re-renders the open panel and may ask once about mobile data. The shared
 * dialog field names the open dialog and steers most of these refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Shows the news switch according to marketing consent but lets it be toggled only once
        /// the current consent is accepted. The hint switches to the pending text while consent is
        /// unsent and the account is missing or not ready.
        /// </summary>
        void RefreshConsent()
        {
            if (newsSwitch == null) return;
            newsSwitch.Show(PrivacyConsent.Marketing);
            newsSwitch.SetEnabled(PrivacyConsent.AcceptedCurrent);
            bool waiting = PrivacyConsent.Unsent && (account == null || !account.Ready);
            homeLocalization.Bind(newsHint, waiting ? "settings.account.news_pending" : "settings.account.news_hint");
        }

        void RefreshDailyChest()
        {
            if (root == null || Find<VisualElement>("dailyStrip") == null) return;
            bool ready = account.Ready;
            // When the account is not ready, a fresh DailySeries stands in, so the strip shows no
            // results and the generic subtitle.
            DailySeries series = ready ? account.DailySeries : new DailySeries();
            string results = series.results ?? "";
            // Each character of results is one game in the series, and only the first three are
            // drawn. For example, "WL" marks segment 0 as a win and segment 1 as a loss, and
            // leaves segment 2 plain.
            for (int i = 0; i < 3; i++)
            {
                var segment = Find<VisualElement>("dailySegment" + i);
                segment.EnableInClassList("is-win", i < results.Length && results[i] == 'W');
                segment.EnableInClassList("is-loss", i < results.Length && results[i] == 'L');
            }
            string shown = series.Quality;
            var art = Find<VisualElement>("dailyArt");
            foreach (string q in ChestLoot.Qualities) art.EnableInClassList("chest-" + q, q == shown);
            // A change from a previously shown non-empty quality sets dailyPop to 0, which starts
            // the pop in TickDailyChest. When the stored quality is empty, no pop starts.
            if (dailyArtQuality != "" && dailyArtQuality != shown) dailyPop = 0f;
            dailyArtQuality = shown;
            CollectionResourceStack pending = ready ? PendingChest() : null;
            Find<Label>("dailyReady").EnableInClassList("is-hidden", pending == null);
            string subtitle;
            // There are three subtitle cases. With no account or no games it shows the generic
            // text. With the series complete it names the pending chest's quality, or the time
            // until reset if nothing is pending. Otherwise it shows the game count out of 3 and
            // the current quality.
            if (!ready || results.Length == 0) subtitle = RiftText.Get("home.daily_chest.subtitle");
            else if (series.Complete) subtitle = pending != null ? RiftText.Get("menu.dailychest.se574620f8f", LocalizedChest(ChestLoot.QualityOf(pending.id))) : RiftText.Get("menu.dailychest.sbb0af63c7f", UntilReset());
            else subtitle = RiftText.Get("menu.dailychest.sa0d2e70c94", results.Length, 3, LocalizedChest(shown));
            Find<Label>("dailySubtitle").text = subtitle;
            var note = Find<Label>("dailyNote");
            // The extra note appears only when a daily chest is waiting while the series is still
            // running. Its hidden class follows whether the text is empty.
            note.text = pending != null && !series.Complete ? RiftText.Get("menu.dailychest.sf5726b7ffb") : "";
            note.EnableInClassList("is-hidden", note.text == "");
        }

        /// <summary>
        /// Returns the time to the next daily reset, with a negative remainder clamped to zero.
        /// From one hour up it passes whole hours and minutes, so 2h05m gives (2, 5). Below an hour
        /// it passes minutes raised to at least 1, so 30 seconds left reads as 1.
        /// </summary>
        string UntilReset()
        {
            TimeSpan left = account.NextDayReset - MenuNow();
            if (left < TimeSpan.Zero) left = TimeSpan.Zero;
            string tail = left.TotalHours >= 1 ? RiftText.Get("menu.dailychest.s3348e4fda1", (int)left.TotalHours, left.Minutes) : RiftText.Get("menu.dailychest.sb648d5f5e5", Math.Max(1, left.Minutes));
            return PhoneUnits(tail);
        }

        /// <summary>
        /// A null resource list counts as empty. Only stacks with a positive quantity, source
        /// "daily" and an id that maps to a chest quality qualify, and the one with the highest
        /// quality index wins. On ties the earlier stack is kept because the ordering is stable.
        /// Returns null when none qualify.
        /// </summary>
        CollectionResourceStack PendingChest()
        {
            return (account.Progress.resources ?? new List<CollectionResourceStack>())
                .Where(s => s != null && s.quantity > 0 && s.source == "daily" && ChestLoot.QualityOf(s.id) != null)
                .OrderByDescending(s => ChestLoot.QualityIndex(ChestLoot.QualityOf(s.id)))
                .FirstOrDefault();
        }

        void DailyCardClicked()
        {
            // Without a ready account the card only shows the online-feature prompt. Otherwise it
            // opens the best pending chest or falls back to the chest list.
            if (!account.Ready) { OnlineFeature(RiftText.Get("home.daily_chest"), null); return; }
            var pending = PendingChest();
            if (pending != null) OpenChest(pending);
            else ShowChests();
        }

        void TickDailyChest()
        {
            // A non-negative dailyPop means the pop is running, and -1 means idle. Progress runs
            // from 0 to 1 over CardSeconds of unscaled time.
            if (dailyPop >= 0f)
            {
                dailyPop += Time.unscaledDeltaTime;
                float pop = Mathf.Clamp01(dailyPop / CardSeconds);
                // The scale is 1 + sin(pop·π)·0.22·(1 − 0.4·pop). It is 1 at both ends and 1.176
                // at pop 0.5, so the swell peaks mid-way and is damped toward the end.
                float bulge = 1f + Mathf.Sin(pop * Mathf.PI) * 0.22f * (1f - pop * 0.4f);
                Find<VisualElement>("dailyArt").style.scale = new Scale(new Vector3(bulge, bulge, 1f));
                // On finishing, it removes the inline scale so the stylesheet value applies again,
                // and marks the pop idle.
                if (pop >= 1f) { Find<VisualElement>("dailyArt").style.scale = StyleKeyword.Null; dailyPop = -1f; }
            }

            if (Time.unscaledTime >= dailyNextTick)
            {
                // Every 30 seconds the card is redrawn, but only while the series is complete, so
                // the reset countdown stays current. The phone series view is ticked on the same
                // cadence.
                dailyNextTick = Time.unscaledTime + 30f;
                if (account.Ready && account.DailySeries.Complete) RefreshDailyChest();
                TickPhoneDailySeries();
            }
        }

        string ChestStackNote(CollectionEntry e)
        {
            // Stacks with a level above zero get a level note, and all others get an empty string.
            return e.level > 0 ? RiftText.Get("menu.dailychest.sb573de279d", e.level) : "";
        }

        void SelectChestOdds(string quality)
        {
            // This overload allows a shop load if the shop is not yet known.
            SelectChestOdds(quality, true);
        }

        /// <summary>
        /// Fills the odds list for one chest quality from one of three sources, in order of
        /// preference. First comes a shop offer for that chest id with non-empty odds. If the
        /// snapshot's loot version differs from the local ChestLoot.Version, it shows only a note.
        /// Otherwise it uses the local table for the player's arena.
        /// </summary>
        void SelectChestOdds(string quality, bool load)
        {
            chestOddsQuality = quality;
            var odds = Find<VisualElement>("chestOdds");
            odds.Clear();
            var note = Find<Label>("chestOddsNote");
            var offer = account.Shop?.offers.FirstOrDefault(o => o.kind == "chest" && o.id == ChestLoot.ChestId(quality) && o.odds != null && o.odds.Count > 0);
            if (offer != null)
            {
                FillShopOdds(odds, offer, "chest-odds");
                note.text = RiftText.Get("menu.dailychest.sca0c6d32f9", offer.arena);
                return;
            }
            bool wanted = account.Ready && account.Snapshot?.capabilities?.shop == true;
            // The load callback re-enters with load false, so a shop that still lacks this offer
            // cannot start another load. It redraws only if the chest panel is still open with a
            // quality selected.
            if (load && wanted && account.Shop == null && !account.ShopLoading)
                account.LoadShop(_ => { if (dialog == "chestPanel" && chestOddsQuality != "") SelectChestOdds(chestOddsQuality, false); });
            string doneBy = account.Snapshot?.chestLootVersion;
            if (!string.IsNullOrEmpty(doneBy) && doneBy != ChestLoot.Version)
            {
                // A server loot version that differs from the local one means the local tables are
                // not shown. The note reads as loading while the shop is in flight, and as
                // outdated otherwise.
                note.text = wanted && account.ShopLoading ? RiftText.Get("menu.battlepass.sd7e9afb28f") : RiftText.Get("menu.dailychest.odds_outdated");
                return;
            }
            // Arena 1 is used when the account is not ready. If there is no local table for the
            // quality and arena, the list is left empty.
            int arena = account.Ready ? ChestLoot.ArenaForRating(account.Snapshot.profile.rating) : 1;
            if (ChestLoot.Table(quality, arena) == null) return;
            FillOdds(odds, ShopRules.Odds(quality, arena), "chest-odds");
            note.text = RiftText.Get("menu.dailychest.sca0c6d32f9", arena);
        }

        /// <summary>
        /// "coins" maps to the coin texture. Shard ids drop their leading "shard_" to name a file
        /// under Shards. Every other id has each "fragment_" removed and is looked up under
        /// Fragments.
        /// </summary>
        static Texture2D RewardTexture(string reward)
        {
            if (reward == "coins") return Resources.Load<Texture2D>("UI/Battle/tavern-coin");
            return Resources.Load<Texture2D>(Shards.Is(reward) ? "UI/Profile/Shards/" + reward.Substring("shard_".Length) : "UI/Profile/Fragments/" + reward.Replace("fragment_", ""));
        }

        /// <summary>
        /// Shards use a .one or .many key chosen by plural. An id that is missing from
        /// CollectionCatalog.Resources is returned unchanged, and the three fragment ids have fixed
        /// keys. Other catalog entries go through content text, with the catalog name passed along.
        /// </summary>
        static string RewardName(string reward, bool plural = true)
        {
            if (reward == "coins") return RiftText.Get("menu.dailychest.sa54143865c");
            if (Shards.Is(reward))
            {
                string resource = reward.Substring("shard_".Length);
                return RiftText.Get(plural ? "menu.shards." + resource + ".many" : "menu.shards." + resource + ".one");
            }
            var def = CollectionCatalog.Resources.FirstOrDefault(r => r.id == reward);
            if (def == null) return reward;
            if (reward == "fragment_rare") return RiftText.Get(plural ? "menu.dailychest.s9087ea9f6f" : "menu.dailychest.sdf44382a74");
            if (reward == "fragment_epic") return RiftText.Get(plural ? "menu.dailychest.s34db9571f7" : "menu.dailychest.s200e69e88d");
            if (reward == "fragment_legendary") return RiftText.Get(plural ? "menu.dailychest.s1fb12cfe26" : "menu.dailychest.sa521b11de2");
            return RiftText.Content("resource." + reward, "name", def.name);
        }

        /// <summary>
        /// Raised with the value the deletion request hands back, only after a successful deletion.
        /// </summary>
        public event Action<string> AccountDeleted;

        void BindDeletion()
        {
            Click("deleteAccount", ShowDeletion);
            Click("cancelDelete", ShowAccount);
            Click("confirmDelete", ConfirmDeletion);
            // Each edit to the confirmation field re-evaluates whether the confirm button is
            // enabled.
            Find<RiftInput>("deleteConfirm").RegisterValueChangedCallback(_ => RefreshDeletion());
        }

        /// <summary>
        /// Does nothing without a ready account or while in a lobby. It clears the field and any
        /// old error before binding texts, and focuses the field after the dialog is shown.
        /// </summary>
        void ShowDeletion()
        {
            if (!account.Ready || HasLobby) return;
            var field = Find<RiftInput>("deleteConfirm");
            field.SetValueWithoutNotify("");
            DeletionError("");
            // Accounts with a nickname must type it, and the description includes it. Accounts
            // without one get the confirmation-word description and label.
            if (account.HasNickname)
            {
                homeLocalization.Bind("loc_homescreen_home_account_deletion_confirm_description", "home.account.deletion.confirm_description", "text", account.Nickname);
                homeLocalization.Bind("deleteConfirm", "login.nickname.label", "label");
            }
            else
            {
                homeLocalization.Bind("loc_homescreen_home_account_deletion_confirm_description", "home.account.deletion.confirm_word_description");
                homeLocalization.Bind("deleteConfirm", "home.account.deletion.word_label", "label");
            }
            ShowDialog("deletePanel", RiftText.Get("menu.deletion.s238ad8750c"));
            field.Focus();
        }

        void RefreshDeletion()
        {
            Find<Button>("deleteAccount").SetEnabled(account.Ready && !account.Busy);
            // Confirm is enabled only when no request is running and the typed text passes
            // account.DeletionConfirmed.
            Find<Button>("confirmDelete").SetEnabled(!account.Busy && account.DeletionConfirmed(Find<RiftInput>("deleteConfirm").value));
            Find<Button>("cancelDelete").SetEnabled(!account.Busy);
            // The shared close button is disabled only while the deletion dialog is open and a
            // request is in flight, so the dialog stays up until the request answers.
            Find<Button>("closeDialog").SetEnabled(dialog != "deletePanel" || !account.Busy);
        }

        void ConfirmDeletion()
        {
            string typed = Find<RiftInput>("deleteConfirm").value;
            // The typed text is checked again here rather than relying on the button's enabled
            // state.
            if (!account.DeletionConfirmed(typed)) return;
            DeletionError("");
            // On error, the dialog stays open with the message and the buttons are re-enabled. On
            // success, the dialog closes before AccountDeleted fires.
            account.RequestDeletion(typed, (error, at) =>
            {
                if (error != null)
                {
                    DeletionError(Err(error));
                    RefreshDeletion();
                    return;
                }
                CloseDialog();
                RefreshDeletion();
                AccountDeleted?.Invoke(at);
            });
            // Runs right after the request starts, so the buttons reflect account.Busy at once.
            RefreshDeletion();
        }

        void DeletionError(string text)
        {
            var e = Find<Label>("deleteError");
            e.text = text;
            // A null or empty message hides the error label.
            e.EnableInClassList("is-hidden", string.IsNullOrEmpty(text));
        }

        void BindDownloads()
        {
            var cluster = root.Q(className: "utility-cluster");
            // Without a utility cluster, nothing is built and no tick is scheduled, so the
            // downloads UI stays inert.
            if (cluster == null) return;
            downloadsButton = new Button(ShowDownloads) { name = "downloadsButton" };
            downloadsButton.AddToClassList("utility-button");
            var glyph = new RiftIcon { icon = "download-painted", pickingMode = PickingMode.Ignore };
            glyph.AddToClassList("utility-glyph");
            downloadsButton.Add(glyph);
            downloadsBadge = new Label { name = "downloadsBadge", pickingMode = PickingMode.Ignore };
            downloadsBadge.AddToClassList("friends-badge");
            downloadsBadge.AddToClassList("friends-button-badge");
            downloadsButton.Add(downloadsBadge);
            downloadsButton.tooltip = RiftText.Get("content.downloads.title");
            // Starts hidden, and TickDownloads decides when it shows.
            downloadsButton.style.display = DisplayStyle.None;
            cluster.Insert(0, downloadsButton);
            downloadsBar = Find<RiftDownloadBar>("downloadsBar");
            if (downloadsBar != null)
            {
                // Pause and resume flip the previews flag in ContentPacks and then redraw the
                // panel. The music bar below does the same for music.
                downloadsBar.PauseClicked += () => { ContentPacks.SetPreviewsPaused(true); RefreshDownloads(); };
                downloadsBar.ResumeClicked += () => { ContentPacks.SetPreviewsPaused(false); RefreshDownloads(); };
            }
            musicBar = Find<RiftDownloadBar>("downloadsMusicBar");
            if (musicBar != null)
            {
                musicBar.PauseClicked += () => { ContentPacks.SetMusicPaused(true); RefreshDownloads(); };
                musicBar.ResumeClicked += () => { ContentPacks.SetMusicPaused(false); RefreshDownloads(); };
            }
            languageBar = Find<RiftDownloadBar>("downloadsLanguageBar");
            if (languageBar != null) { languageBar.PauseClicked += PauseLanguage; languageBar.ResumeClicked += ResumeLanguage; }
            var switchButton = Find<Button>("downloadsLanguageSwitch");
            if (switchButton != null) switchButton.clicked += SwitchLanguage;
            var mobile = Find<Button>("downloadsMobile");
            // Choosing mobile data sets the stored choice to Allow, which also stops AskMobileOnce
            // from asking again.
            if (mobile != null) mobile.clicked += () => { ContentPacks.MobileData = MobileDataChoice.Allow; RefreshDownloads(); };
            var close = Find<Button>("downloadsClose");
            if (close != null) close.clicked += CloseDialog;
            var buttons = Find<VisualElement>("downloadsButtons");
            // The host label exists only in development, and RenderHost does nothing without it.
            // It is inserted just before the button row.
            if (buttons != null && ContentLocation.Development)
            {
                downloadsHost = new Label { name = "downloadsHost", pickingMode = PickingMode.Ignore };
                downloadsHost.AddToClassList("dialog-copy");
                downloadsHost.style.fontSize = PhoneLayout.FontSize(14f);
                downloadsHost.style.opacity = 0.75f;
                buttons.parent.Insert(buttons.parent.IndexOf(buttons), downloadsHost);
            }
            root.schedule.Execute(TickDownloads).Every(500);
        }

        void TickDownloads()
        {
            // Skipped while the language is switching and before the button exists.
            if (downloadsButton == null || Localization.RiftText.Switching) return;
            bool ready = ContentPacks.IsReady;
            long previewTotal = ContentPacks.PreviewTotalBytes();
            long musicTotal = ContentPacks.MusicTotalBytes();
            bool previews = ContentDownloadPolicy.ModelsPending(ready, ready && ContentPacks.PreviewsComplete, previewTotal);
            bool music = ContentDownloadPolicy.MusicPending(ready, ready && ContentPacks.MusicComplete, musicTotal);
            bool complete = !previews && !music;
            string waiting = WaitingLanguage();
            bool languageDone = waiting != null && ContentPacks.LocaleInstalled(waiting);
            downloadsButton.style.display = ContentDownloadPolicy.ArrowVisible(previews, music, waiting != null, dialog == "downloadsPanel") ? DisplayStyle.Flex : DisplayStyle.None;
            if (!complete || waiting != null)
            {
                // The badge sums bytes over the parts still pending. For example, previews with
                // 100 total and 40 missing add 60 done, and music with 50 total and 50 missing
                // adds 0, giving 60 of 150.
                long totalBytes = 0, doneBytes = 0;
                if (previews)
                {
                    totalBytes += previewTotal;
                    doneBytes += previewTotal - ContentPacks.PreviewMissingBytes();
                }
                if (music)
                {
                    totalBytes += musicTotal;
                    doneBytes += musicTotal - ContentPacks.MusicMissingBytes();
                }
                if (waiting != null && !languageDone)
                {
                    long languageTotal = ContentPacks.LocaleTotalBytes(waiting);
                    totalBytes += languageTotal;
                    // Language progress is capped at the language total, so done never exceeds
                    // total.
                    doneBytes += Math.Min(languageTotal, LanguageDoneBytes(waiting));
                }
                SetText(downloadsBadge, ContentDownloadPolicy.Badge(totalBytes, doneBytes, waiting != null && ContentPacks.LocaleFailed(waiting)));
                downloadsBadge.style.fontSize = PhoneLayout.FontSize(12f);
                downloadsButton.tooltip = RiftText.Get(waiting != null || musicTotal > 0 ? "content.downloads.title_all" : "content.downloads.title");
            }
            if (dialog == "downloadsPanel") RefreshDownloads();
            TickMusicDownloads();
            // If the mobile-data question is no longer the open message, it has been dismissed or
            // replaced. The cancel label is restored, and an unanswered choice becomes Deny.
            // Accepting has already set Allow, so this never overrides a yes.
            if (askingMobile && (dialog != "messagePanel" || messageAction != askAction)) { askingMobile = false; Find<Button>("messageCancel").text = RiftText.Get("common.cancel"); if (ContentPacks.MobileData == MobileDataChoice.Unset) ContentPacks.MobileData = MobileDataChoice.Deny; }
            AskMobileOnce(complete);
        }

        /// <summary>
        /// Asks at most once, because any answer leaves MobileData set. It skips when nothing is
        /// missing (skins included), a question is already up, any dialog is open, the object is
        /// inactive, or the choice is already made.
        /// </summary>
        void AskMobileOnce(bool complete)
        {
            long skinBytes = SkinContent.MissingBytes();
            if ((complete && skinBytes <= 0) || askingMobile || dialog != "" || !gameObject.activeInHierarchy || ContentPacks.MobileData != MobileDataChoice.Unset) return;
            // Asks only while the device is on a carrier data network.
            if (ContentDownloader.Network != NetworkReachability.ReachableViaCarrierDataNetwork) return;
            long bytes = ContentPacks.PreviewMissingBytes() + skinBytes;
            long music = ContentPacks.MusicMissingBytes();
            long total = bytes + music;
            if (total <= 0) return;
            // Both kinds of content use the ask_all texts and music alone uses ask_music. Anything
            // else uses ask, where bytes already includes missing skin bytes. The size shown is
            // the combined total.
            string which = bytes > 0 && music > 0 ? "ask_all" : music > 0 ? "ask_music" : "ask";
            askAction = () => { askingMobile = false; Find<Button>("messageCancel").text = RiftText.Get("common.cancel"); ContentPacks.MobileData = MobileDataChoice.Allow; CloseDialog(); };
            ShowMessage(RiftText.Get("content.downloads." + which + "_title"), "", RiftText.Get("content.downloads." + which + "_text", ContentPacks.FormatSize(total)), askAction, RiftText.Get("content.downloads.ask_yes"), true);
            Find<Button>("messageCancel").text = RiftText.Get("content.downloads.ask_no");
            askingMobile = true;
        }

        void ShowDownloads()
        {
            string language = WaitingLanguage();
            ShowDialog("downloadsPanel", DownloadsTitle(language), DownloadsSubtitle(language));
            Find<Button>("downloadsClose").text = RiftText.Get("common.close");
            RefreshDownloads();
        }

        void RefreshDownloads()
        {
            if (downloadsBar == null || dialog != "downloadsPanel") return;
            long total = ContentPacks.PreviewTotalBytes();
            long missing = ContentPacks.PreviewMissingBytes();
            var previewJob = ContentPacks.CurrentPreviewJob();
            var musicJob = ContentPacks.CurrentMusicJob();
            // Downloads are treated as held by mobile data on a carrier network unless the choice
            // is Allow.
            bool mobile = ContentDownloader.Network == NetworkReachability.ReachableViaCarrierDataNetwork && ContentPacks.MobileData != MobileDataChoice.Allow;
            bool shown = RenderDownloads(total, missing, ContentPacks.PreviewsPaused, previewJob?.Wait ?? ContentWait.None, mobile, ContentPacks.PreviewSpeed());
            // The mobile button is shown if either the previews or the music section reports that
            // it needs it.
            shown |= RenderMusic(ContentPacks.MusicTotalBytes(), ContentPacks.MusicMissingBytes(), ContentPacks.MusicPaused, musicJob?.Wait ?? ContentWait.None, mobile, ContentPacks.MusicSpeed());
            Find<Button>("downloadsMobile").EnableInClassList("is-hidden", !shown);
            string language = WaitingLanguage();
            RenderLanguage(language);
            // The host line gets the preview job when it is waiting to retry, and the music job
            // otherwise.
            RenderHost(language, previewJob != null && previewJob.Wait == ContentWait.Retry ? previewJob : musicJob);
        }

        static string DownloadsTitle(string language)
        {
            // The broader title is used when a language is waiting or any music exists.
            return RiftText.Get(language != null || ContentPacks.MusicTotalBytes() > 0 ? "content.downloads.title_all" : "content.downloads.title");
        }

        static string DownloadsSubtitle(string language)
        {
            bool music = ContentPacks.MusicTotalBytes() > 0;
            // Picks one of four subtitles from whether a language is waiting and whether music
            // exists.
            return RiftText.Get(language != null ? (music ? "content.downloads.subtitle_all_music" : "content.downloads.subtitle_all") : (music ? "content.downloads.subtitle_music" : "content.downloads.subtitle"));
        }

        void RenderHost(string language, ContentJob previewJob)
        {
            // Shows the current base URL, or both URLs when the next one differs.
            if (downloadsHost == null) return;
            string baseUrl = ContentLocation.BaseUrl;
            string next = ContentLocation.NextBaseUrl;
            string text = next == baseUrl ? RiftText.Get("content.downloads.dev_host", baseUrl) : RiftText.Get("content.downloads.dev_host_restart", baseUrl, next);
            // A failed language job's error takes priority. Otherwise the passed job's error is
            // shown if that job waits to retry, and no error line is added if the text is empty.
            var languageJob = language != null && ContentPacks.LocaleFailed(language) ? ContentPacks.LastLocaleJob(language) : null;
            string jobError = languageJob != null ? languageJob.Error : previewJob != null && previewJob.Wait == ContentWait.Retry ? previewJob.Error : "";
            if (!string.IsNullOrEmpty(jobError)) text += "\n" + jobError;
            SetText(downloadsHost, text);
        }
    }
}
