using System;
using System.Globalization;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    // Shown when the client is too old or the server is being updated. Blocks
    // pointer input to everything below it.
    public sealed class UpdateRequiredScreen : VisualElement
    {
        public const string StoreUri = "market://details?id=com.cyritor.game";
        /// <summary>
        /// OpenStore opens this web address, and it is also the fallback passed to
        /// PlayUpdate.UpdateOrOpenStore.
        /// </summary>
        public const string StoreWebUrl = "https://play.google.com/store/apps/details?id=com.cyritor.game";

        private readonly LocalizedUIToolkitScope scope;
        private Rect lastSafe;
        private Vector2 lastPanel;
        private bool closed;
        private PcUpdatePanel pcPanel;
        private PlayUpdate play;
        private Button playButton;

        // The site build updates by download: where PcUpdate is supported it
        // gets the pack panel, elsewhere it falls back to the website. Google
        // Play builds ask Play Core, everything else still opens the store.
        public static bool UsesSite => !Application.isMobilePlatform
            && Application.platform != RuntimePlatform.Android
            && Application.platform != RuntimePlatform.IPhonePlayer;

        // The other thing this screen stands for: the server itself is being
        // updated.
        public readonly bool ServerUpdating;
        private readonly string shownEndsAt;

        public UpdateRequiredScreen(Action dismiss = null, AccountClient account = null, Action modeChanged = null)
        {
            name = "updateRequired";
            // With no account the screen can only show the outdated-client message, never
            // maintenance.
            ServerUpdating = account != null && account.ServerUpdating;
            // This is the end time the screen was built with. The one-second poll compares against
            // it, so a new end time rebuilds the screen. It is empty when there is no maintenance
            // or no time, so two empty values count as unchanged.
            shownEndsAt = ServerUpdating ? account.Maintenance?.endsAt ?? "" : "";
            AddToClassList("localization-language-shade");
            var sheet = Resources.Load<StyleSheet>("Localization/LanguagePicker");
            if (sheet != null)
            {
                styleSheets.Add(sheet);
            }

            var card = new VisualElement { name = "updateRequiredCard" };
            card.AddToClassList("localization-language-card");
            Add(card);

            var title = new Label { name = "updateRequiredTitle" };
            title.AddToClassList("localization-language-title");
            card.Add(title);

            var text = new Label { name = "updateRequiredText" };
            text.AddToClassList("localization-language-note");
            card.Add(text);

            scope = new LocalizedUIToolkitScope(this);
            Button store = null;
            scope.Bind(title, ServerUpdating ? "update.server_updating.title" : "update.title");
            if (ServerUpdating)
            {
                // The server tells us when maintenance ends. Showing that time
                // beats a bare "come back later": the player sees when the wait
                // ends instead of wondering if the banner is stale.
                if (MaintenanceInfo.TryTime(account.Maintenance?.endsAt, out var endsAt))
                {
                    scope.Bind(text, "update.server_updating.description", "text",
                               endsAt.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture));
                }
                else
                {
                    scope.Bind(text, "update.server_updating.description_late");
                }
            }
            else if (UsesSite && PcUpdate.Supported)
            {
                scope.Bind(text, "update.pc.description");
                // Without an account the check still runs, with API version 0 and empty rules and
                // map keys.
                Action retryCheck = () => PcUpdate.Instance.Check(true,
                    account?.ServerApiVersion ?? 0, account?.ServerRulesKey ?? "", account?.ServerMapVersion ?? "");
                pcPanel = new PcUpdatePanel(true) { RetryCheck = retryCheck };
                card.Add(pcPanel);
                // This is only the focus at construction. The attach callback asks the panel
                // again, because Refresh can show or hide Install afterwards.
                store = pcPanel.DefaultFocus;
                var pc = PcUpdate.Instance;
                if (!pc.Busy && pc.State != PcUpdateState.Available)
                {
                    // Start a check unless one is running or an update is
                    // already found; otherwise the panel would sit here
                    // offering nothing.
                    retryCheck();
                }
            }
            else if (UsesSite)
            {
                scope.Bind(text, "update.pc.description");
                store = new PrimaryButton { name = "updateRequiredStore" };
                store.style.marginTop = 8f;
                card.Add(store);
                store.clicked += PcUpdate.OpenDownloadPage;
                scope.Bind(store, "update.site");
            }
            else if (!AppStore.UsesGooglePlay)
            {
                scope.Bind(text, "update.pc.description");
                store = new PrimaryButton { name = "updateRequiredStore" };
                store.style.marginTop = 8f;
                card.Add(store);
                store.clicked += AppStore.OpenPage;
                scope.Bind(store, AppStore.ButtonKey);
            }
            else
            {
                scope.Bind(text, "update.description");
                store = new PrimaryButton { name = "updateRequiredStore" };
                store.style.marginTop = 8f;
                card.Add(store);

                // Play builds take the upgrade in-process (Play Core). Other
                // builds still open the store page.
                store.clicked += () => PlayUpdate.UpdateOrOpenStore(OpenStore);
                scope.Bind(store, "update.store");
                if (PlayUpdate.Supported)
                {
                    play = PlayUpdate.Instance;
                    playButton = store;
                    play.Changed += RefreshPlay;
                    // Close sets this back to false, so every screen that sets it must be closed.
                    play.Required = true;
                    play.Check();
                    // Runs once right away, so the label matches a state PlayUpdate reached before
                    // this subscription.
                    RefreshPlay();
                }
            }
            if (AccountClient.Development && dismiss != null)
            {
                // Development builds do not enforce client/server versions, so
                // there is nothing to be done here. Let the player get past.
                var continueButton = new StandardButton { name = "updateRequiredContinue" };
                continueButton.style.marginTop = 12f;
                card.Add(continueButton);
                scope.Bind(continueButton, "update.dev_continue");
                continueButton.clicked += () => dismiss?.Invoke();
            }
            PhoneDialogCard.Dress(card);

            RegisterCallback<PointerDownEvent>(evt => evt.StopPropagation());
            // lastSafe and lastPanel are passed by reference so Pad keeps the previous safe area
            // and panel size across geometry changes.
            RegisterCallback<GeometryChangedEvent>(_ => ScreenInsets.Pad(this, 24f, 24f, ref lastSafe, ref lastPanel));
            // Focus waits for a scheduler tick after attach. The closed check covers a screen that
            // is closed before that tick runs.
            RegisterCallback<AttachToPanelEvent>(_ => schedule.Execute(() =>
            {
                if (!closed)
                {
                    var focused = pcPanel != null ? pcPanel.DefaultFocus : store;
                    focused?.Focus();
                }
            }));
            if (account != null && modeChanged != null)
            {
                // Maintenance has to disappear the moment we come back, and a
                // build that just became too old has to say so -- without the
                // player reopening the screen.
                schedule.Execute(() =>
                {
                    // While closed or no longer outdated, the poll does nothing, but it keeps
                    // firing every second.
                    if (closed || !account.UpdateRequired)
                    {
                        return;
                    }
                    // A flip between maintenance and outdated client, or a moved end time, makes
                    // the shown text wrong. The caller decides how to rebuild.
                    if (account.ServerUpdating != ServerUpdating
                        || (ServerUpdating && (account.Maintenance?.endsAt ?? "") != shownEndsAt))
                    {
                        modeChanged();
                    }
                }).Every(1000);
            }
        }

        /// <summary>
        /// Safe to call twice. Releases the panel, the localization scope and the PlayUpdate hooks
        /// that the constructor took.
        /// </summary>
        public void Close()
        {
            if (closed)
            {
                return;
            }

            closed = true;
            pcPanel?.Close();
            RemoveFromHierarchy();
            scope.Dispose();
            if (play != null)
            {
                play.Changed -= RefreshPlay;
                play.Required = false;
            }
        }

        // The Play button has two jobs: it reports the update that is mandatory
        // for launch and it finishes a download or install that is already
        // under way. The label has to follow the stage.
        private void RefreshPlay()
        {
            if (closed || play == null)
            {
                return;
            }
            var state = play.State;
            // Available only counts as installable when an immediate update is allowed. Otherwise
            // the button keeps the store label.
            var done = (state == PlayUpdateState.Available && play.ImmediateAllowed)
                       || state == PlayUpdateState.Downloading
                       || state == PlayUpdateState.Downloaded
                       || state == PlayUpdateState.Installing;
            scope.Bind(playButton, done ? "update.pc.install" : "update.store");
        }

        public static void OpenStore()
        {
            Application.OpenURL(StoreWebUrl);
        }
    }
}
