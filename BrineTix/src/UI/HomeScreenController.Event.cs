/*
 * Fills in the home screen's downloads dialog and runs the event page. Model, music and
 * language-pack downloads each map their byte counts, pause choice and the job's wait reason to a
 * status text and a progress-bar phase. The language pack also keeps pause, resume and switch
 * actions, sharing `languageJob` and `switchingLanguage` with its renderer. The event code binds
 * the stepper and exchange controls and opens the event page while hiding the other pages. It
 * rebuilds the shop rows from `account.Event` on each refresh and keeps `eventSelection`,
 * `eventQuantity` and `eventExchange` across refreshes until the page is reopened.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using System.Linq;
using UnityEngine.Localization.Settings;
using BrineTix.Content;
using BrineTix.Localization;

namespace BrineTix.UI
{
    public sealed partial class HomeScreenController : MonoBehaviour
    {
        /// <summary>
        /// Returns `asksData`, which is true when the models are still missing and `mobile` is set.
        /// Example: total 1000, missing 400 and speed 200 give done 600 and 2 seconds left; with
        /// the pause chosen, speed becomes 0 and the time left becomes -1.
        /// </summary>
        private bool RenderDownloads(long total, long missing, bool pausedChoice, ContentWait jobWait,
            bool mobile, double currentSpeed)
        {
            long done = total - missing;
            // A total of zero or less counts as installed, so having nothing to fetch reads as
            // complete.
            bool installed = total <= 0 || missing <= 0;
            bool paused = !installed && pausedChoice;
            // While paused, the job's own wait reason is dropped, so the text and the phase show
            // the pause and not Offline or Retry.
            ContentWait wait = paused ? ContentWait.None : jobWait;
            bool asksData = !installed && mobile;
            string text;
            // The first matching case wins, so a mobile-data wait or permission request shows
            // before Busy, Offline or Retry.
            if (installed)
                text = RiftText.Get("content.downloads.complete");
            else if (paused)
                text = RiftText.Get("content.download.paused_hint");
            else if (wait == ContentWait.MobileData || asksData)
                text = RiftText.Get("content.downloads.waiting_wifi");
            else if (wait == ContentWait.Busy)
                text = RiftText.Get("content.downloads.paused");
            else if (wait == ContentWait.Offline)
                text = RiftText.Get("content.downloads.offline");
            else if (wait == ContentWait.Retry)
                text = RiftText.Get("content.downloads.retry_wait");
            else
                text = RiftText.Get("content.download.background_hint");
            var status = Find<Label>("downloadsText");
            if (status.text != text) status.text = text;
            double effectiveSpeed = paused ? 0 : currentSpeed;
            // The time left is missing bytes over speed, or -1 when there is no speed. The phase
            // is Waiting for any wait reason or mobile-data request, and the last argument stays
            // true until installed.
            downloadsBar.Show(RiftText.Get("content.download.models"), done, total,
                effectiveSpeed, effectiveSpeed > 0 ? missing / effectiveSpeed : -1,
                installed ? RiftDownloadBar.Phase.Complete
                    : paused ? RiftDownloadBar.Phase.Paused
                    : wait != ContentWait.None || asksData ? RiftDownloadBar.Phase.Waiting
                    : RiftDownloadBar.Phase.Downloading,
                !installed);
            // The mobile-data button's text is set on every call, whatever the state.
            var mobileButton = Find<Button>("downloadsMobile");
            mobileButton.text = RiftText.Get("content.downloads.allow_mobile");
            return asksData;
        }
        /// <summary>
        /// Mirrors RenderDownloads with music strings. It returns false with nothing drawn when the
        /// panel or bar is absent, and hides the panel when the total is zero or less. Past that
        /// check the total is positive, so only `missing` decides installed.
        /// </summary>
        private bool RenderMusic(long total, long missing, bool pausedChoice, ContentWait jobWait,
            bool mobile, double currentSpeed)
        {
            var panel = Find<VisualElement>("downloadsMusic");
            if (panel == null || musicBar == null)
                return false;
            panel.EnableInClassList("is-hidden", total <= 0);
            if (total <= 0)
                return false;
            long done = total - missing;
            bool installed = missing <= 0;
            bool paused = !installed && pausedChoice;
            ContentWait wait = paused ? ContentWait.None : jobWait;
            bool asksData = !installed && mobile;
            string text;
            if (installed)
                text = RiftText.Get("content.download.music_complete");
            else if (paused)
                text = RiftText.Get("content.download.paused_hint");
            else if (wait == ContentWait.MobileData || asksData)
                text = RiftText.Get("content.downloads.waiting_wifi");
            else if (wait == ContentWait.Busy)
                text = RiftText.Get("content.downloads.paused");
            else if (wait == ContentWait.Offline)
                text = RiftText.Get("content.downloads.offline");
            else if (wait == ContentWait.Retry)
                text = RiftText.Get("content.downloads.retry_wait");
            else
                text = RiftText.Get("content.download.music_hint");
            SetText(Find<Label>("downloadsMusicText"), text);
            double effectiveSpeed = paused ? 0 : currentSpeed;
            musicBar.Show(RiftText.Get("content.download.music"), done, total,
                effectiveSpeed, effectiveSpeed > 0 ? missing / effectiveSpeed : -1,
                installed ? RiftDownloadBar.Phase.Complete
                    : paused ? RiftDownloadBar.Phase.Paused
                    : wait != ContentWait.None || asksData ? RiftDownloadBar.Phase.Waiting
                    : RiftDownloadBar.Phase.Downloading,
                !installed);
            return asksData;
        }
        /// <summary>
        /// Returns the locale code the player wants but isn't using yet, or null. It stays null
        /// until content packs and localization have finished initializing, a locale is selected
        /// and no first-run choice is outstanding. A pending choice is checked before the desired
        /// one, and each counts only if it differs from the current locale and the manifest lists
        /// it.
        /// </summary>
        private static string WaitingLanguage()
        {
            if (!ContentPacks.IsReady || !UnityEngine.Localization.Settings.LocalizationSettings
                .InitializationOperation.IsDone)
                return null;
            string current = UnityEngine.Localization.Settings.LocalizationSettings.SelectedLocale?.Identifier.Code;
            if (string.IsNullOrEmpty(current) || RiftLocaleSelection.NeedsInitialSelection)
                return null;
            string pending = RiftLocaleSelection.Pending;
            if (!string.IsNullOrEmpty(pending) && pending != current
                && LocaleManifest.Load().Find(pending) != null)
                return pending;
            string desired = RiftLocaleSelection.Desired();
            if (string.IsNullOrEmpty(desired) || desired == current
                || LocaleManifest.Load().Find(desired) == null)
                return null;
            return desired;
        }
        private ContentJob LanguageJob(string code)
        {
            // Remembers a live job in `languageJob` but never clears it on null, so the last known
            // job outlives its removal. RenderLanguage relies on this to spot a failed download.
            var live = ContentPacks.LocaleJob(code);
            if (live != null) languageJob = live;
            return live;
        }
        /// <summary>
        /// Prefers the live job's byte count and falls back to the stored count for the locale.
        /// </summary>
        private long LanguageDoneBytes(string code)
        {
            var live = LanguageJob(code);
            return live?.DoneBytes ?? ContentPacks.LocaleDoneBytes(code);
        }
        /// <summary>
        /// The dialog title and subtitle are set even when no language is waiting. The phase is
        /// checked in order: installed, failed, no live job or paused, a waiting reason, then
        /// downloading.
        /// </summary>
        private void RenderLanguage(string code)
        {
            var panel = Find<VisualElement>("downloadsLanguage");
            if (panel == null || languageBar == null)
                return;
            panel.EnableInClassList("is-hidden", code == null);
            var action = Find<Button>("downloadsLanguageSwitch");
            SetText(Find<Label>("dialogTitle"), DownloadsTitle(code));
            SetText(Find<Label>("dialogSubtitle"), DownloadsSubtitle(code));
            if (code == null)
            {
                action.AddToClassList("is-hidden");
                return;
            }
            string name = RiftLanguagePrompt.LanguageName(code);
            string title = RiftText.Get("content.download.language", name);
            bool installed = ContentPacks.LocaleInstalled(code);
            var live = LanguageJob(code);
            // Failed only when nothing is installed or running, and either ContentPacks reports
            // failure or the remembered job for this same locale (id "locale:" plus code) ended
            // Failed.
            bool failed = !installed && live == null
                && (ContentPacks.LocaleFailed(code) || (languageJob != null && languageJob.Id == "locale:" + code
                    && languageJob.State == ContentJobState.Failed));
            string text;
            string statusText = null;
            RiftDownloadBar.Phase phase;
            long total = live != null ? live.TotalBytes : ContentPacks.LocaleTotalBytes(code);
            // An installed pack shows a full bar by setting done equal to total.
            long done = installed ? total : live != null ? live.DoneBytes : ContentPacks.LocaleDoneBytes(code);
            if (installed)
            {
                phase = RiftDownloadBar.Phase.Complete;
                text = RiftText.Get("content.download.language_ready");
            }
            else if (failed)
            {
                phase = RiftDownloadBar.Phase.Failed;
                text = RiftText.Get("settings.language.failed");
            }
            else if (live == null || live.Paused)
            {
                phase = RiftDownloadBar.Phase.Paused;
                text = RiftText.Get("content.download.language_paused");
            }
            else if (live.Wait == ContentWait.Offline || live.Wait == ContentWait.Retry
                || live.Wait == ContentWait.MobileData)
            {
                phase = RiftDownloadBar.Phase.Waiting;
                text = RiftText.Get("content.download.language_background");
                // Only the waiting case adds a separate status line naming the reason; every other
                // case passes null.
                statusText = live.Wait == ContentWait.Offline ? RiftText.Get("content.downloads.offline")
                    : live.Wait == ContentWait.Retry ? RiftText.Get("content.downloads.retry_wait")
                    : RiftText.Get("content.downloads.waiting_wifi");
            }
            else
            {
                phase = RiftDownloadBar.Phase.Downloading;
                text = RiftText.Get("content.download.language_background");
            }
            SetText(Find<Label>("downloadsLanguageText"), text);
            // Without a live job, the speed shows as 0 and the time left as -1.
            languageBar.Show(title, done, total, live?.BytesPerSecond ?? 0, live?.SecondsLeft ?? -1,
                phase, !installed, statusText);
            // The switch button appears only for an installed pack and stays disabled while a
            // switch is running.
            action.EnableInClassList("is-hidden", !installed);
            if (installed)
            {
                SetText(action, RiftText.Get("content.download.switch_language", name));
                action.SetEnabled(!switchingLanguage);
            }
        }
        /// <summary>
        /// Skips null elements and only writes a changed value.
        /// </summary>
        private static void SetText(TextElement element, string text)
        {
            if (element != null && element.text != text)
                element.text = text;
        }
        /// <summary>
        /// Refreshes even when no job was paused, so the panel always reflects the current state.
        /// </summary>
        private void PauseLanguage()
        {
            string code = WaitingLanguage();
            var live = LanguageJob(code);
            if (live != null) ContentDownloader.Instance.Pause(live);
            RefreshDownloads();
        }
        /// <summary>
        /// Resumes an existing job, or starts a new download and remembers it as `languageJob`.
        /// </summary>
        private void ResumeLanguage()
        {
            string code = WaitingLanguage();
            if (code == null)
                return;
            var live = LanguageJob(code);
            if (live != null) ContentPacks.ResumeLocale(live);
            else languageJob = ContentPacks.DownloadLocale(code);
            RefreshDownloads();
        }
        /// <summary>
        /// Runs only for an installed pack and never twice at once. `switchingLanguage` disables
        /// the button across the await and is cleared in `finally`, even on failure.
        /// </summary>
        private async void SwitchLanguage()
        {
            string code = WaitingLanguage();
            if (code == null || switchingLanguage || !ContentPacks.LocaleInstalled(code))
                return;
            switchingLanguage = true;
            RefreshDownloads();
            try
            {
                // A pending choice decides by its own system flag. Without one, an absent
                // "ui.locale" preference means the system language is followed instead of a fixed
                // code.
                if (RiftLocaleSelection.Pending != null ? RiftLocaleSelection.PendingIsSystem
                    : !PlayerPrefs.HasKey("ui.locale"))
                    await RiftLocaleSelection.UseSystemAsync();
                else
                    await RiftLocaleSelection.ChooseAsync(code);
                languageJob = null;
                // After the await the component may have been destroyed, and Unity's overloaded
                // `this != null` is then false. The dialog closes only when previews and music are
                // also done or have nothing to download.
                if (this != null && dialog == "downloadsPanel"
                    && (ContentPacks.PreviewsComplete || ContentPacks.PreviewTotalBytes() <= 0)
                    && (ContentPacks.MusicComplete || ContentPacks.MusicTotalBytes() <= 0))
                    CloseDialog();
            }
            catch (Exception error)
            {
                Debug.LogException(error);
                // The error message is shown only while the controller still exists; the exception
                // is always logged.
                if (this != null)
                    ShowError(RiftText.Get("settings.language.failed"));
            }
            finally
            {
                switchingLanguage = false;
                if (this != null)
                    RefreshDownloads();
            }
        }

        /// <summary>
        /// `exchangeAmount` is declared first so the click lambdas capture it. It is assigned after
        /// they are registered, before any of them can run. The minus and plus buttons keep the
        /// quantity between 1 and 99.
        /// </summary>
        private void BindEvent()
        {
            RiftInput exchangeAmount = null;
            Click("eventBack", ShowHomePage);
            Click("eventInfo", ShowEventRules);
            Click("eventMinus", () => { eventQuantity = Mathf.Max(EventQuantityMin, eventQuantity - EventStep()); RefreshEventDetail(); });
            Click("eventPlus", () => { eventQuantity = Mathf.Min(EventQuantityMax, eventQuantity + EventStep()); RefreshEventDetail(); });
            // Rounds the balance down to whole lots: a balance of 1234 with a lot of 100 gives
            // 1200. The field then shows that amount without firing its change callback.
            Click("eventExchangeAll", () =>
            {
                var event_ = account.Event;
                if (event_ == null) return;
                long balance = event_.riftCoins;
                int lot = AccountClient.EventLot(event_);
                int all = (int)(balance / lot * lot);
                if (all <= 0) return;
                // The typed amount is read before the field is overwritten; a blank field counts
                // as 0.
                int exchange = exchangeAmount.value.Trim().Length > 0 ? exchangeAmount.CleanValue() : 0;
                exchangeAmount.SetValueWithoutNotify(all.ToString());
                exchangeAmount.MarkDirtyRepaint();
                // A small typed amount takes the whole balance at once. While the confirmation is
                // already showing, the quantity is raised instead, up to 99. Otherwise a
                // confirmation is asked for first.
                if (exchange <= AccountClient.ConfirmBelow(balance))
                    eventExchange = all;
                else if (ControlsPopup.Visible)
                    eventQuantity = Mathf.Min(EventQuantityMax, all);
                else
                    ControlsPopup.ConfirmBig(all);
                TickEvent(true);
            });
            Click("eventBuy", BuyEventSelected);
            exchangeAmount = Find<RiftInput>("eventExchangeAmount");
            // What is typed is the exchange; an empty field asks for an amount.
            exchangeAmount.RegisterValueChangedCallback(_ =>
            {
                // Every edit replaces the exchange amount with the field's cleaned value and
                // redraws at once.
                eventExchange = exchangeAmount.CleanValue();
                TickEvent(true);
            });
        }
        private void EventCardClicked()
        {
            // A hidden event routes the tap to the online-feature message under the events label.
            if (account.EventShown) OpenEvent();
            else OnlineFeature(RiftText.Get("home.nav.events"));
        }
        private void OpenEvent()
        {
            // The selection, quantity and exchange are reset only when the page wasn't already
            // open, so reopening from inside keeps the player's choices.
            if (!eventOpen) { eventSelection = ""; eventQuantity = 1; eventExchange = -1; }
            // Opening the event acknowledges its news
            var opened = account.Event;
            if (opened != null)
            {
                // Marks this event's news as seen for the current account owner, which clears that
                // part of EventAttention.
                PlayerPrefs.SetInt(EventSeenKey(opened), 1);
                PlayerPrefs.Save();
            }
            ShowEvent();
            // The page is shown from cached state first; the event is then loaded again from the
            // account.
            account.LoadEvent();
        }
        /// <summary>
        /// Closes any dialog and the other pages, and clears the profile flag before marking the
        /// event page active, so only one page class stays on the root.
        /// </summary>
        public void ShowEvent()
        {
            CloseDialog();
            HideCollection();
            HideShop();
            HidePass();
            HideQuests();
            HideAchievements();
            profileOpen = false;
            eventOpen = true;
            root.RemoveFromClassList("profile-active");
            root.AddToClassList("event-active");
            Find<VisualElement>("profilePage").AddToClassList("is-hidden");
            Find<VisualElement>("eventPage").RemoveFromClassList("is-hidden");
            Find<VisualElement>("homeArenaStage").AddToClassList("is-hidden");
            Find<VisualElement>("homeActivityRail").AddToClassList("is-hidden");
            Find<Button>("navHome").RemoveFromClassList("is-selected");
            Find<Button>("navProfile").RemoveFromClassList("is-selected");
            RefreshEvent();
            SyncArenaBackground();
        }
        private void HideEvent()
        {
            // Clears only the event's own flag, class and page, and leaves the other pages alone.
            eventOpen = false;
            root.RemoveFromClassList("event-active");
            Find<VisualElement>("eventPage").AddToClassList("is-hidden");
        }
        // The "new" dot shows for a fresh goal reward, for unseen news, and while
        // an affordable skin the account hasn't got is still waiting.
        private string EventSeenKey(RiftEventState e) => "rg.event.seen." + account.ProgressOwner + "." + e.id;
        /// <summary>
        /// An affordable offer counts only if it can be owned, isn't owned yet and its price is at
        /// or below the coin balance. The seen key is kept per account owner and event id.
        /// </summary>
        private bool EventAttention(RiftEventState e)
        {
            bool fresh = e.goal?.reward != null && e.goal.reward.granted && !e.goal.reward.seen;
            return fresh || PlayerPrefs.GetInt(EventSeenKey(e), 0) == 0
                || System.Linq.Enumerable.Any(e.offers,
                    o => AccountClient.EventOwnable(o) && !o.owned && o.price <= e.riftCoins);
        }
        // Always uppercase
        private static string EventTitle() => RiftText.Get("menu.event.title").ToUpper(RiftText.Culture);
        // Shorter than a day — reads as less than a day, not as "0 days" or a bare "2 h"
        private static string EventLeft(TimeSpan left) => left.TotalDays >= 1
            ? RiftText.Get("menu.event.left_days", (int)left.TotalDays, left.Hours)
            : left.TotalHours >= 1
                ? RiftText.Get("menu.event.left_hours", (int)left.TotalHours, left.Minutes)
                : RiftText.Get("menu.event.left_minutes", Math.Max(1, left.Minutes));
        /// <summary>
        /// Strings without a zone are read as UTC, and those with an offset are converted to UTC.
        /// Returns false when the text doesn't parse.
        /// </summary>
        private static bool EventTime(string stamp, out DateTime at) =>
            DateTime.TryParse(stamp, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal
                | System.Globalization.DateTimeStyles.AssumeUniversal, out at);
        // The order's stepper runs from one to EventQuantityMax, EventStep a press; the order itself
        // then holds the quantity to the stock and the balance.
        private const int EventQuantityMin = 1;
        private const int EventQuantityMax = 99;
        // With Shift held the stepper moves ten at a time.
        private static int EventStep() => Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;
        // The widest an event shop card grows. A lone wide exchange card keeps the difference to a
        // cosmetics column as its right margin, so both rows end together.
        private const float EventMaxWidth = 220f;
        /// <summary>
        /// The text's width at the ribbon's full size, PhoneCollectionTabFont: measured at the
        /// label's current size and scaled, so a label already shrunk still measures whole.
        /// </summary>
        private static float EventTextWidth(TextElement label, string text) =>
            label.MeasureTextSize(text, 0f, VisualElement.MeasureMode.Undefined, 0f, VisualElement.MeasureMode.Undefined).x
            * 22f / label.resolvedStyle.fontSize;
        /// <summary>
        /// Created on first use through ControlsPopup and kept for the controller's lifetime.
        /// </summary>
        private EventExchangeConfirm controlsPopup;
        // Asked before a big typed exchange amount gives way to the whole balance.
        private EventExchangeConfirm ControlsPopup => controlsPopup ??= new EventExchangeConfirm(this);
        /// <summary>
        /// Keeps the agree action so that Visible can tell whether the open message panel still
        /// belongs to this confirmation. Any other message replaces `messageAction` and makes
        /// Visible false.
        /// </summary>
        private sealed class EventExchangeConfirm
        {
            private readonly HomeScreenController home;
            private Action agree;
            public EventExchangeConfirm(HomeScreenController home) { this.home = home; }
            // Open while the message panel still holds this confirmation.
            public bool Visible => agree != null && home.dialog == "messagePanel" && home.messageAction == agree;
            /// <summary>
            /// Does nothing when no offer is selected. The field is put back to the earlier
            /// exchange amount while the dialog is open, so declining leaves the typed value in
            /// place.
            /// </summary>
            public void ConfirmBig(int amount)
            {
                var offer = home.account.Event?.offers.FirstOrDefault(o => o.id == home.eventSelection);
                if (offer == null) return;
                // The field keeps the typed amount until the player agrees.
                if (home.eventExchange >= 0)
                    home.Find<RiftInput>("eventExchangeAmount").SetValueWithoutNotify(home.eventExchange.ToString(System.Globalization.CultureInfo.InvariantCulture));
                // Agreeing closes the dialog, applies the amount and redraws.
                agree = () => { home.CloseDialog(); home.eventExchange = amount; home.TickEvent(true); };
                // The text shows the amount and what it buys, amount over price times rate: 1200
                // coins at price 100 and rate 5 give 60. A price of 0 is treated as 1.
                home.ShowMessage(EventOfferName(offer), RiftText.Get("menu.confirm.spend"),
                    RiftText.Get("menu.event.confirm_exchange", amount, amount / Math.Max(1, offer.price) * offer.rate), agree, RiftText.Get("common.ok"), true);
            }
        }
        /// <summary>
        /// The size is the largest that fits the whole text on one line, at most `size`. Below
        /// `min` it falls back to fitting the longest word, held between 80% of `min` and `min`.
        /// Example: a 10-em text at width 212 needs 13.1, giving 16.18, which floors to 16.
        /// </summary>
        private static void FitEventHeading(Label label, string text, float width, float size, float min)
        {
            label.text = text;
            float needed = Mathf.Max(1, TextEm(text) * 1.31f);
            float over = Mathf.Max(1, LongestWordEm(text) * 1.31f);
            float belong = Mathf.Min(size, width / needed);
            if (belong < min) belong = Mathf.Clamp(width / over, min * 0.8f, min);
            label.style.fontSize = Mathf.Floor(belong);
        }
        /// <summary>
        /// On phones both card classes are cleared and the phone tile draws the state instead. The
        /// desktop card fills its texts only while the event is live.
        /// </summary>
        private void RefreshEventCard()
        {
            var card = Find<Button>("eventButton");
            bool phone = PhoneLayout.Active;
            var state = account.EventShown ? account.Event : null;
            bool live = state != null && !phone;
            card.EnableInClassList("event-card--live", live);
            card.EnableInClassList("event-card--off", state == null && !phone);
            if (phone) PhoneEventTileRefreshed(state);
            if (!live)
                return;
            Find<Label>("eventCardEyebrow").text = RiftText.Get("menu.event.eyebrow");
            FitEventHeading(Find<Label>("eventCardTitle"), EventTitle(), 212f, 18f, 13f);
            Find<Label>("eventCardCoins").text = Number(state.riftCoins);
            Find<VisualElement>("eventCardDot").EnableInClassList("is-hidden", !EventAttention(state));
        }
        /// <summary>
        /// Leaves for the home page when the event is missing or its status is neither "active" nor
        /// "shop". The allowance shows only while active. Both shop rows are rebuilt from scratch
        /// on each refresh.
        /// </summary>
        private void RefreshEvent()
        {
            if (root == null)
                return;
            RefreshEventCard();
            if (!eventOpen)
                return;
            var e = account.Event;
            if (e == null || (e.status != "active" && e.status != "shop"))
            {
                ShowHomePage();
                return;
            }
            var title = Find<Label>("eventTitle");
            Find<Label>("eventEyebrow").text = RiftText.Get("menu.event.eyebrow");
            FitEventHeading(title, EventTitle(), 440f, 36f, 22f);
            Find<Button>("eventInfo").tooltip = RiftText.Get("menu.event.rules_title");
            Find<Button>("eventBack").tooltip = RiftText.Get("common.back");
            Find<Label>("eventBalance").text = Number(e.riftCoins);
            Find<Label>("eventBalanceCaption").text = RiftText.Get("menu.event.rift_coins");
            var allowance = Find<Label>("eventAllowance");
            allowance.EnableInClassList("is-hidden", e.status != "active");
            allowance.text = RiftText.Get("menu.event.today_left", Number(e.allowanceLeft));
            Find<Label>("eventHuntTitle").text = RiftText.Get("menu.event.hunt").ToUpper(RiftText.Culture);
            Find<Label>("eventHuntKillsCaption").text = RiftText.Get("menu.event.hunt_kills");
            Find<Label>("eventHuntKills").text = Number(e.kills);
            Find<Label>("eventHuntGoldenCaption").text = RiftText.Get("menu.event.hunt_golden");
            Find<Label>("eventHuntGolden").text = Number(e.goldenKills);
            Find<Label>("eventHuntEarnedCaption").text = RiftText.Get("menu.event.hunt_earned");
            Find<Label>("eventHuntEarned").text = Number(e.earned);
            Find<Label>("eventGoalTitle").text = RiftText.Get("menu.event.goal").ToUpper(RiftText.Culture);
            Find<Label>("eventGoalCaption").text = RiftText.Get("menu.event.goal_caught");
            Find<Label>("eventGoalCaught").text = Number(e.goal?.caught ?? 0);
            RefreshEventGoal(e);
            Find<Label>("eventShopTitle").text = RiftText.Get("menu.event.shop").ToUpper(RiftText.Culture);
            TickEventTimer(true);
            // Cosmetics — ownable offers and skins — get the card row, the rest go below
            var owned = e.offers.Where(o => AccountClient.EventOwnable(o) || o.category == "skin").ToList();
            var goods = e.offers.Except(owned).ToList();
            // Without a skin on offer, a Soon placeholder card trails the cosmetics
            bool skinSoon = e.offers.All(o => o.category != "skin");
            // New shop — selects the first card, or the Soon card when nothing else is there
            if (eventSelection != EventSoonId && e.offers.All(o => o.id != eventSelection))
                eventSelection = e.offers.FirstOrDefault()?.id ?? (skinSoon ? EventSoonId : "");
            if (eventSelection == EventSoonId && !skinSoon)
                eventSelection = e.offers.FirstOrDefault()?.id ?? "";
            var cosmetics = Find<VisualElement>("eventShopCosmetics");
            cosmetics.Clear();
            foreach (var o in owned) cosmetics.Add(EventCard(e, o));
            if (skinSoon) cosmetics.Add(EventSoonCard());
            var exchanges = Find<VisualElement>("eventShopGoods");
            exchanges.Clear();
            foreach (var o in goods) exchanges.Add(EventCard(e, o));
            // Only the final card of each row gets the last-item class.
            if (cosmetics.childCount > 0) cosmetics[cosmetics.childCount - 1].AddToClassList("event-item-last");
            if (exchanges.childCount > 0) exchanges[exchanges.childCount - 1].AddToClassList("event-item-last");
            exchanges.EnableInClassList("is-hidden", goods.Count == 0);
            // A solo layout needs one more cosmetics card than exchange cards, with a coins
            // exchange last; for example, two cosmetics beside one coins exchange.
            bool solo = goods.Count > 0
                && cosmetics.childCount == goods.Count + 1 && goods[goods.Count - 1].category == "coins";
            exchanges.EnableInClassList("event-shop-row--wide-last", solo);
            if (solo && !PhoneLayout.Active)
            {
                var column = cosmetics[0];
                var exchange = exchanges[exchanges.childCount - 1];
                // The margin is the max width minus the column's width: a 180-wide column gives a
                // 40 margin. It is set once now and again each time the column's geometry changes.
                column.RegisterCallback<GeometryChangedEvent>(_ => exchange.style.marginRight =
                    EventMaxWidth - column.resolvedStyle.width, TrickleDown.NoTrickleDown);
                void Measure() => exchange.style.marginRight = EventMaxWidth - column.resolvedStyle.width;
                Measure();
            }
            PhoneEventRefreshed(e);
            RefreshEventDetail();
        }
    }
}
