/*
 * Drives the sign-in screen of a UI Toolkit document: it binds named elements once the document's
 * root exists and wires buttons and keys. It switches views by hiding every "auth-view" element
 * except the one named by `view`. Account changes arrive through `AccountClient.Changed` and a
 * per-frame Busy check, and both go through RefreshAccount. RefreshAccount chooses views,
 * refreshes texts and button states, and calls the entered action when a guest resume finishes.
 * Each request callback captures `revision`, which Navigate and OnDisable increment, so a reply
 * that arrives after the view changed or the component was disabled does nothing. Initialize must
 * be called first; public entry points use WhenBound, so they can be called before the root is
 * bound.
 */
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using BrineTix.Content;
using BrineTix.Localization;
using UnityEngine;
using UnityEngine.UIElements;

namespace BrineTix.UI
{
    /// <summary>First account screen: guest sign-in, e-mail codes and pending deletion.</summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class LoginScreenController : MonoBehaviour
    {
        /// <summary>
        /// Name of the visible auth-view element. It starts at "splash", and only Navigate changes
        /// it.
        /// </summary>
        private string view = "splash";
        private AccountClient account;
        /// <summary>
        /// When `cancelled` is set, the e-mail form's back button runs it instead of returning to
        /// splash. Initialize and RestorePendingCode reset it to null.
        /// </summary>
        private Action entered, cancelled;
        /// <summary>
        /// True when the e-mail flow links the current account instead of signing in. It is passed
        /// to RequestEmail, saved with the pending code, and disables the nickname field.
        /// </summary>
        private bool linkEmail;
        /// <summary>
        /// Actions queued by WhenBound while the root is unbound. BindWhenReady replays them in the
        /// order they were added.
        /// </summary>
        private readonly List<Action> deferred = new List<Action>();
        private VisualElement root, screen;
        /// <summary>
        /// State of the last code request, used later by VerifyCode and ResendCode.
        /// </summary>
        private string challenge, requestedEmail, requestedNickname;
        /// <summary>
        /// `resendAt` is measured in `Time.unscaledTime` seconds. `codeExpiresAt` below is Unix
        /// seconds, and 0 means no expiry is tracked.
        /// </summary>
        private float resendAt;
        private long codeExpiresAt;
        /// <summary>
        /// pendingChecked makes RestorePendingCode run at most once. wasBusy is Busy as of the last
        /// refresh, so Update can spot a change. awaitingGuest and resumingKept mark a guest resume
        /// in flight, so RefreshAccount enters when Busy clears. banShown lets the ban notice be
        /// hidden once after the ban lifts.
        /// </summary>
        private bool pendingChecked, wasBusy, awaitingGuest, resumingKept, banShown;
        /// <summary>
        /// Incremented by Navigate and OnDisable. Callbacks compare it with the value they captured
        /// and stop if it differs.
        /// </summary>
        private int revision;
        private Rect lastSafeArea;
        /// <summary>
        /// Screen state used by the last UpdateSafeArea. Bind resets it to zero so the next Update
        /// recomputes the margins.
        /// </summary>
        private Vector2Int lastSize;
        private SettingsWindow settings;
        private RiftLanguagePrompt languagePrompt;
        private RiftConsentPrompt consentPrompt;
        private LocalizedUIToolkitScope localization;
        private UpdateRequiredScreen updateScreen;
        private bool waitingRoot;
        /// <summary>
        /// Field that currently carries the "phone-typing-field" class, or null.
        /// </summary>
        private TextField phoneTyping;
        /// <summary>
        /// Target and minimum font sizes for the brand title in phone layout. PhoneBrandFit shrinks
        /// the title toward the floor when it does not fit.
        /// </summary>
        private const float PhoneBrandSize = 68f;
        private const float PhoneBrandFloor = 30f;
        /// <summary>
        /// For each form: the panel, the back button to move into a header (null for none), and the
        /// action button that gets a spacer inserted before it.
        /// </summary>
        private static readonly (string form, string back, string action)[] PhoneForms =
        {
            ("guestForm", "guestBack", "submitGuest"),
            ("emailForm", "emailBack", "requestCode"),
            ("codeForm", "codeBack", "verifyCode"),
            ("serverForm", "cancelLoginServer", "applyLoginServer"),
            ("logoutForm", null, "cancelLogout"),
            ("deletionPending", null, "restoreAccount"),
            ("restartConfirm", null, "cancelRestart"),
        };
        /// <summary>
        /// True while the language, consent or update screen is up. These block settings and the
        /// server form.
        /// </summary>
        private bool PromptOpen => languagePrompt != null || consentPrompt != null
            || updateScreen != null;
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this is PromptOpen, or the settings window exists
        /// and is open.
        /// </summary>
        private bool SettingsOpen => PromptOpen || settings != null
            && settings.IsOpen;

        /// <summary>Attaches the account and the action run when the player enters the game.</summary>
        public void Initialize(AccountClient client, Action onEntered)
        {
            // Unsubscribes from the previous client so a repeated Initialize leaves no stale
            // handler behind.
            if (account != null) account.Changed -= RefreshAccount;
            account = client; entered = onEntered; cancelled = null; linkEmail = false;
            // Subscribes only while enabled. Otherwise OnEnable subscribes later, so the handler
            // is never added twice.
            if (isActiveAndEnabled) account.Changed += RefreshAccount;
            // Actions queued for an earlier client are dropped.
            deferred.Clear();
            Setup();
        }
        private void OnEnable()
        {
            // With no account there is nothing to show yet; Initialize will subscribe and call
            // Setup.
            if (account == null) return;
            account.Changed += RefreshAccount;
            Setup();
        }
        private void Setup()
        {
            // Bind returns false while the root or its "loginRoot" element is missing. Update then
            // retries through BindWhenReady each frame.
            waitingRoot = !Bind();
            if (waitingRoot)
            {
                if (AccountClient.Development)
                    Debug.Log("[Login] start screen document not ready: binding on a later frame");
                return;
            }
            // Every successful setup starts at splash. RestorePendingCode may then move to the
            // code form, but only on its first run.
            Navigate("splash");
            RestorePendingCode();
        }
        /// <summary>
        /// Runs the action now, or keeps it until the document's root is
        /// bound on a later frame.
        /// </summary>
        private void WhenBound(Action action)
        {
            if (waitingRoot) deferred.Add(action);
            else action();
        }
        private void BindWhenReady()
        {
            // Retries only once a client is attached, the component is enabled and the document
            // has a root.
            if (account == null || !isActiveAndEnabled
                || GetComponent<UIDocument>().rootVisualElement == null) return;
            Setup();
            // Setup can still fail if "loginRoot" is missing. The queued actions are then kept for
            // a later frame.
            if (waitingRoot) return;
            // The loop runs over a snapshot, so nothing added to `deferred` while the actions run
            // changes what is being enumerated.
            Action[] ready = deferred.ToArray();
            deferred.Clear();
            foreach (Action action in ready) action();
        }
        private void OnDisable()
        {
            // Bumping the revision makes in-flight replies and the scheduled server-field focus
            // ignore their result.
            revision++;
            if (account != null) account.Changed -= RefreshAccount;
        }
        /// <summary>The "vX.Y.Z" line shown under the panel, taken from
        /// <see cref="Application.version"/>.</summary>
        public static string BuildVersionText { get { return "v" + Application.version; } }
        /// <summary>Writes the build version into the "loginVersion" label, if present.</summary>
        public static void ShowBuildVersion(VisualElement loginRoot)
        {
            Label version = loginRoot.Q<Label>("loginVersion");
            if (version != null) version.text = BuildVersionText;
        }
        private void PhoneFormLayout()
        {
            // Rearranges the forms only in phone layout. A panel that already holds a spacer is
            // skipped, so a repeated call does not insert twice.
            if (!PhoneLayout.Active) return;
            foreach ((string form, string back, string action) in PhoneForms)
            {
                VisualElement panel = Find<VisualElement>(form);
                if (panel == null || panel.Q(null, "phone-form-spacer") != null) continue;
                // The back button is moved out of the panel into a header inserted as the panel's
                // first child.
                if (back != null)
                {
                    VisualElement header = new VisualElement { pickingMode = PickingMode.Ignore };
                    header.AddToClassList("phone-form-header");
                    panel.Insert(0, header);
                    Button backButton = Find<Button>(back);
                    backButton.AddToClassList("phone-form-back");
                    header.Add(backButton);
                }
                VisualElement anchor = Find<VisualElement>(action);
                // When the action button sits in a "button-row", the spacer goes before the whole
                // row instead.
                if (anchor.parent.ClassListContains("button-row")) anchor = anchor.parent;
                VisualElement spacer = new VisualElement { pickingMode = PickingMode.Ignore };
                spacer.AddToClassList("phone-form-spacer");
                // The spacer is inserted directly before the anchor inside the anchor's own
                // parent.
                anchor.parent.Insert(anchor.parent.IndexOf(anchor), spacer);
            }
        }
        private void PhoneTyping()
        {
            // Only a typing field inside this screen, in phone layout, counts. Anything else
            // clears the marker.
            TextField typing = PhoneLayout.Active ? KeyboardLift.Typing : null;
            if (typing != null && !screen.Contains(typing)) typing = null;
            // No change: the classes are left alone.
            if (typing == phoneTyping) return;
            phoneTyping?.RemoveFromClassList("phone-typing-field");
            phoneTyping = typing;
            typing?.AddToClassList("phone-typing-field");
            screen.EnableInClassList("login-root--typing", typing != null);
        }
        private void PhoneBrandFit()
        {
            if (!PhoneLayout.Active) return;
            Label title = root.Q<Label>(null, "brand-title");
            VisualElement safe = Find<VisualElement>("safeArea");
            if (title == null || safe == null) return;
            title.AddToClassList("phone-brand-title");
            // Fit subtracts from the safe area's content width the visible spacer's min width, the
            // visible scroll view's width and margins, the holder's margins and padding, and 4. It
            // then scales the measured text to PhoneBrandSize. Example: text measuring 200 at size
            // 50 gives full = 200*68/50 = 272. With 204 of room the result is floor(68*204/272) =
            // 51, which is above the floor of 30.
            void Fit()
            {
                VisualElement holder = title.parent;
                VisualElement spacer = safe.Q(null, "login-spacer");
                VisualElement scroll = Find<VisualElement>("authScroll");
                float room = safe.contentRect.width;
                // Returns until layout has resolved real widths.
                if (float.IsNaN(room) || room < 10f || holder == null) return;
                if (spacer != null && spacer.resolvedStyle.display != DisplayStyle.None)
                    room -= Mathf.Max(spacer.resolvedStyle.minWidth.value, 0f);
                if (scroll != null && scroll.resolvedStyle.display != DisplayStyle.None)
                    room -= scroll.layout.width + scroll.resolvedStyle.marginLeft + scroll.resolvedStyle.marginRight;
                room -= holder.resolvedStyle.marginLeft + holder.resolvedStyle.marginRight
                    + holder.resolvedStyle.paddingLeft + holder.resolvedStyle.paddingRight + 4f;
                float size = title.resolvedStyle.fontSize;
                if (float.IsNaN(size) || size < 1f || string.IsNullOrEmpty(title.text)) return;
                float measured = title.MeasureTextSize(title.text, 0f, VisualElement.MeasureMode.Undefined,
                    0f, VisualElement.MeasureMode.Undefined).x;
                if (float.IsNaN(measured) || measured < 1f) return;
                float full = measured * PhoneBrandSize / size;
                float fitted = full <= room ? PhoneBrandSize
                    : Mathf.Max(PhoneBrandFloor, Mathf.Floor(PhoneBrandSize * room / full));
                // Assigns only when the size is off by more than half a point. The geometry events
                // this triggers then settle instead of refitting endlessly.
                if (Mathf.Abs(fitted - size) > 0.5f) title.style.fontSize = fitted;
            }
            // Refits whenever the safe area, the scroll view or the title itself changes geometry.
            safe.RegisterCallback<GeometryChangedEvent>(_ => Fit());
            Find<VisualElement>("authScroll")?.RegisterCallback<GeometryChangedEvent>(_ => Fit());
            title.RegisterCallback<GeometryChangedEvent>(_ => Fit());
        }
        private T Find<T>(string name) where T : VisualElement
        { return root.Q<T>(name); }
        private void Click(string name, Action action)
        { Find<Button>(name).clicked += action; }
        private bool Bind()
        {
            PhoneLayout.Apply(GetComponent<UIDocument>(), false);
            VisualElement loginRoot = GetComponent<UIDocument>().rootVisualElement;
            if (loginRoot == null) { root = null; screen = null; return false; }
            // The same root is already bound, so returning here avoids registering every handler a
            // second time.
            if (root == loginRoot && screen != null) return true;
            root = loginRoot;
            screen = Find<VisualElement>("loginRoot");
            // Clearing root makes the next attempt bind from scratch.
            if (screen == null) { root = null; return false; }
            // References to prompts from the previous root are dropped, and the localization scope
            // is rebuilt for the new root.
            languagePrompt = null; consentPrompt = null; updateScreen = null;
            localization?.Dispose();
            localization = new LocalizedUIToolkitScope(root);
            AuthoredScreenBindings.Apply(localization,
                "UI/Toolkit/Login/LoginScreen");
            ShowBuildVersion(root);
            ScrollHint authHint = ScrollHint.Attach(Find<ScrollView>("authScroll"));
            if (authHint != null) authHint.Chevron = false;
            phoneTyping = null;
            PhoneFormLayout();
            PhoneBrandFit();
            // A fresh settings window is added on each bind. Closing it returns focus to the
            // settings button.
            settings = new SettingsWindow();
            settings.Closed += () => Find<Button>("loginSettings").Focus();
            root.Add(settings);
            // Language comes first and keeps the screen disabled. Confirming it shows the consent
            // prompt if needed, otherwise it unlocks the screen.
            if (RiftLocaleSelection.NeedsInitialSelection)
            {
                screen.SetEnabled(false);
                languagePrompt = new RiftLanguagePrompt();
                languagePrompt.Confirmed += () =>
                {
                    languagePrompt = null;
                    if (PrivacyConsent.NeedsPrompt) ShowConsent();
                    else Unlock();
                };
                root.Add(languagePrompt);
            }
            // Consent is asked for before any sign-in.
            else if (PrivacyConsent.NeedsPrompt) ShowConsent();
            Click("loginSettings", OpenSettings);
            Click("chooseGuest", ChooseGuest);
            Click("chooseEmail", ShowEmail);
            // Copies the nickname typed on the guest form into the e-mail form before switching.
            Click("guestEmail", () => { Find<RiftInput>("emailNickname").value =
                Find<RiftInput>("guestNickname").value; ShowEmail(); });
            Click("guestBack", () => Navigate("splash"));
            Click("emailBack", () => { if (cancelled != null) cancelled();
                else Navigate("splash"); });
            // Going back from the code form discards the saved pending code and its expiry.
            Click("codeBack", () => { account.ClearPendingCode(); codeExpiresAt = 0; ShowEmail(); });
            RiftInput codeField = Find<RiftInput>("emailCode");
            // Keeps the code field at up to six ASCII digits as the player types.
            // SetValueWithoutNotify avoids re-entering this callback.
            codeField.RegisterValueChangedCallback((ChangeEvent<string> evt) =>
            {
                string digits = CodeDigits(evt.newValue);
                if (digits != evt.newValue) codeField.SetValueWithoutNotify(digits);
            });
            Click("submitGuest", SubmitGuest);
            Click("requestCode", RequestCode);
            Click("verifyCode", VerifyCode);
            Click("resendCode", ResendCode);
            Click("chooseLogout", () => Navigate("logoutForm"));
            Click("cancelLogout", () => Navigate("splash"));
            Click("confirmLogout", () => account.Logout(() =>
            {
                if (isActiveAndEnabled) Navigate("splash");
            }, false));
            Click("restoreAccount", RestoreAccount);
            Click("leavePending", LeavePending);
            Click("startOver", () => Navigate("restartConfirm"));
            Click("cancelRestart", () => Navigate("deletionPending"));
            Click("confirmRestart", StartOver);
            // Release builds have no Endpoint override (see AccountClient
            // .Development), so neither does the affordance that writes one.
            Find<Button>("loginServer").EnableInClassList("is-hidden",
                !AccountClient.Development);
            Click("loginServer", ShowServer);
            Click("applyLoginServer", ApplyServer);
            Click("cancelLoginServer", () => Navigate("splash"));
            // A click on bare background in the splash view enters the game once the account has a
            // nickname. Walking up the parents ignores clicks on or inside a button or text field.
            screen.RegisterCallback<ClickEvent>((ClickEvent evt) =>
            {
                if (SettingsOpen || view != "splash" || !account.HasNickname || account.UpdateBlocking
                    || resumingKept) return;
                for (VisualElement element = evt.target as VisualElement; element != null; element = element.parent)
                    if (element is Button || element is TextField) return;
                if (entered != null) entered();
            }, TrickleDown.NoTrickleDown);
            screen.RegisterCallback<KeyDownEvent>((KeyDownEvent evt) =>
            {
                // Enter is ignored on buttons so they handle their own activation. While an update
                // blocks, the key is swallowed without effect.
                if (SettingsOpen || (evt.keyCode != KeyCode.Return && evt.keyCode != KeyCode.KeypadEnter)) return;
                for (VisualElement element = evt.target as VisualElement; element != null; element = element.parent)
                    if (element is Button) return;
                if (account.UpdateBlocking) { evt.StopPropagation(); return; }
                if (view == "splash" && account.HasNickname && !resumingKept)
                { if (entered != null) entered(); }
                else if (!account.Busy)
                {
                    // On a form view, Enter submits that form, unless a request is already in
                    // flight.
                    if (view == "guestForm") SubmitGuest();
                    else if (view == "emailForm") RequestCode();
                    else if (view == "codeForm") VerifyCode();
                    else if (view == "serverForm") ApplyServer();
                }
                // Stops propagation so Enter is handled once here.
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            root.RegisterCallback<GeometryChangedEvent>((GeometryChangedEvent _) =>
                UpdateSafeArea(), TrickleDown.NoTrickleDown);
            // A zero size never matches the screen, so the next Update calls UpdateSafeArea.
            lastSize = Vector2Int.zero;
            return true;
        }

        /// <summary>
        /// Disables the sign-in form behind the consent prompt; the prompt's
        /// presence is the whole of the wait, and confirming it sends the
        /// consent and unlocks the form.
        /// </summary>
        private void ShowConsent()
        {
            screen.SetEnabled(false);
            consentPrompt = new RiftConsentPrompt();
            consentPrompt.Confirmed += () =>
            {
                consentPrompt = null;
                // The consent is sent only when a client is attached.
                account?.SendConsent();
                Unlock();
            };
            root.Add(consentPrompt);
        }
        private void Unlock()
        {
            // The update screen also disables the form, so the form is re-enabled only when that
            // screen is absent.
            screen.SetEnabled(updateScreen == null);
            RefreshAccount();
            if (updateScreen == null) Find<Button>("loginSettings").Focus();
        }
        private void ShowUpdate(bool show)
        {
            // If the server-updating mode changed, the open screen is closed so that the code
            // below creates one for the current mode.
            if (show && updateScreen != null
                && updateScreen.ServerUpdating != account.ServerUpdating)
            { updateScreen.Close(); updateScreen = null; }
            // Nothing to open or close; an open screen is only raised to the front.
            if (show == (updateScreen != null))
            { if (show) updateScreen.BringToFront(); return; }
            if (show)
            {
                // Settings is closed before the update screen covers the form.
                settings.Close();
                updateScreen = new UpdateRequiredScreen(
                    () => account.DismissUpdate(), account, RebuildUpdate);
                root.Add(updateScreen);
                screen.SetEnabled(false);
            }
            else
            {
                updateScreen.Close(); updateScreen = null;
                // The form stays disabled while the language or consent prompt is still up.
                if (languagePrompt == null && consentPrompt == null)
                { screen.SetEnabled(true); Find<Button>("loginSettings").Focus(); }
            }
        }
        /// <summary>Recreates the update screen while an update still blocks.</summary>
        private void RebuildUpdate()
        {
            if (updateScreen == null || account == null || !account.UpdateBlocking) return;
            updateScreen.Close();
            updateScreen = null;
            // updateScreen is null at this point, so ShowUpdate builds a new screen.
            ShowUpdate(true);
        }
        private void RestorePendingCode()
        {
            // Runs at most once per component instance, and only with a client.
            if (pendingChecked || account == null) return;
            pendingChecked = true;
            PendingEmailCode pending = account.LoadPendingCode();
            // No saved code, or the account awaits deletion: stay on splash.
            if (pending == null || account.DeletionPending) return;
            linkEmail = pending.link; cancelled = null;
            challenge = pending.challengeId; requestedEmail = pending.email;
            requestedNickname = pending.nickname; codeExpiresAt = pending.expiresAt;
            // `pending.resendAt` is compared with Unix seconds and converted to unscaled time.
            // Example: if it is 30 s ahead of now, `resendAt` becomes now + 30. A value in the
            // past gives now.
            resendAt = Time.unscaledTime + Mathf.Max(0f,
                pending.resendAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            Find<RiftInput>("emailNickname").SetValueWithoutNotify(pending.nickname);
            Find<RiftInput>("emailAddress").SetValueWithoutNotify(pending.email);
            Find<RiftInput>("emailCode").SetValueWithoutNotify("");
            localization.Bind("codeDescription", "login.code.sent", "text", pending.email);
            Navigate("codeForm");
        }
        /// <summary>
        /// Keeps at most six digits. ASCII digits are copied, other Unicode decimal digits are
        /// converted to ASCII, and everything else is dropped. Example: "12 3-4٥67" gives "123456".
        /// Null gives "".
        /// </summary>
        private static string CodeDigits(string value)
        {
            StringBuilder digits = new StringBuilder(6);
            string text = value ?? "";
            for (int i = 0; i < text.Length; i++)
            {
                char character = text[i];
                // The length is checked before appending, so the seventh digit and everything
                // after it are ignored.
                if (digits.Length == 6) break;
                if (character >= '0' && character <= '9') digits.Append(character);
                else if (char.IsDigit(character))
                {
                    // Some keyboards enter locale numerals; <c>char.GetNumericValue</c>
                    // may return decimal or non-ASCII values.
                    int value10 = (int)char.GetNumericValue(character);
                    // GetNumericValue returns -1 for characters without a value, and this range
                    // check drops those.
                    if (value10 >= 0 && value10 <= 9)
                        digits.Append((char)('0' + value10));
                }
            }
            return digits.ToString();
        }
        private void OpenSettings()
        { if (!PromptOpen) settings.Open(SettingsPlace.Login, "general"); }
        private void ShowServer()
        {
            if (!AccountClient.Development || PromptOpen) return;
            RiftInput field = Find<RiftInput>("loginServerAddress");
            field.SetValueWithoutNotify(account.Endpoint ?? "");
            field.invalid = false;
            Navigate("serverForm");
            // Focus is applied on a later scheduler tick, and only if no navigation or disable has
            // happened since.
            int requestRevision = revision;
            field.schedule.Execute(() =>
            { if (requestRevision == revision && view == "serverForm") field.Focus(); });
        }
        private void ApplyServer()
        {
            if (!AccountClient.Development || view != "serverForm") return;
            RiftInput field = Find<RiftInput>("loginServerAddress");
            // The form stays open with an error when SetEndpoint rejects the address.
            if (!account.SetEndpoint(field.value))
            { ErrorKey("serverError", "menu.home.sa48cffee50", field); return; }
            ContentLocation.FollowServer(account.Endpoint);
            // Any pending code and guest wait are dropped when the server changes.
            codeExpiresAt = 0; challenge = null; awaitingGuest = false;
            account.CheckServer();
            Navigate("splash");
        }
        private void ChooseGuest()
        {
            // Without a kept guest key the guest form opens. If resuming fails, the splash stays
            // as it is.
            if (!account.KeptGuestKey) { ShowGuest(); return; }
            if (!account.ResumeKeptGuest()) return;
            // resumingKept lets RefreshAccount enter once Busy clears. It also blocks click and
            // Enter from entering in the meantime.
            resumingKept = true;
            Find<Label>("deletionNotice").AddToClassList("is-hidden");
            RefreshAccount();
        }
        public void ShowGuest()
        {
            WhenBound(() =>
            {
                Find<RiftInput>("guestNickname").SetValueWithoutNotify(account.Nickname ?? "");
                Navigate("guestForm");
            });
        }
        /// <summary>Opens the e-mail form, either to sign in or to link the
        /// current account, prefilled with the account's nickname.</summary>
        public void ShowEmailFlow(bool link, Action onCancel)
        {
            linkEmail = link; cancelled = onCancel;
            WhenBound(ShowEmailFlowBound);
        }
        private void ShowEmailFlowBound()
        {
            Find<RiftInput>("emailNickname").SetValueWithoutNotify(account.Nickname ?? "");
            ShowEmail();
        }
        private void ShowEmail()
        {
            RiftInput nicknameField = Find<RiftInput>("emailNickname");
            // A nickname already in the field, such as one copied from the guest form, is kept.
            // Otherwise the account's nickname is used.
            if (string.IsNullOrWhiteSpace(nicknameField.value))
                nicknameField.value = account.Nickname ?? "";
            // In link mode the nickname cannot be edited.
            nicknameField.SetEnabled(!linkEmail);
            localization.Bind("emailTitle",
                linkEmail ? "login.email.link" : "login.email.title", "text");
            Navigate("emailForm");
        }
        private void Navigate(string next)
        {
            // Bumping the revision makes callbacks from the previous view ignore their results.
            revision++;
            view = next;
            settings.Close();
            if (next != "splash") Find<Label>("deletionNotice").AddToClassList("is-hidden");
            // Shows only the auth-view whose element name equals `next`, then clears every form
            // error label.
            root.Query(null, "auth-view").ForEach(element =>
                element.EnableInClassList("is-hidden", element.name != next));
            root.Query<Label>(null, "form-error").ForEach(label => localization.Clear(label.name, "text"));
            screen.EnableInClassList("login-root--form", next != "splash");
            // Navigating away abandons any automatic entry that a guest resume was waiting for.
            awaitingGuest = false; resumingKept = false;
            Find<ScrollView>("authScroll").scrollOffset = Vector2.zero;
            RefreshAccount();
        }
        /// <summary>
        /// The order of steps matters: the update screen, then deletion routing, then finishing a
        /// guest resume, then texts and button states.
        /// </summary>
        public void RefreshAccount()
        {
            if (account == null || root == null || !isActiveAndEnabled) return;
            ShowUpdate(account.UpdateBlocking);
            bool pending = view == "deletionPending" || view == "restartConfirm";
            // Navigate calls RefreshAccount itself, so this call returns.
            if (account.DeletionPending && !pending) { Navigate("deletionPending"); return; }
            // The pending views are left for splash only once no request is running and no guest
            // resume is awaited.
            if (!account.DeletionPending && pending && !account.Busy && !awaitingGuest)
            { Navigate("splash"); return; }
            if (awaitingGuest && !account.Busy)
            { awaitingGuest = false; if (entered != null) entered(); return; }
            if (resumingKept && !account.Busy)
            {
                resumingKept = false;
                // A kept-guest resume enters only if the account is Ready. Otherwise the refresh
                // continues normally.
                if (account.Ready) { if (entered != null) entered(); return; }
            }
            if (account.DeletionPending && pending)
            {
                // Non-breaking spaces keep the date on one line.
                string deletion = AccountClient.DeletionDate(account.PendingDeletionAt)
                    .Replace(' ', '\u00A0');
                // An empty masked address selects the hint text that has no e-mail.
                string email = AccountClient.MaskEmail(account.PendingDeletionEmail);
                localization.Bind("deletionTitle", "login.deletion.date", "text", deletion);
                if (email.Length == 0)
                {
                    localization.Bind("restartHint", "login.restart.hint", "text", deletion);
                    localization.Bind("restartDescription", "login.restart.hint", "text", deletion);
                }
                else
                {
                    localization.Bind("restartHint", "login.restart.hint_email", "text", deletion, email);
                    localization.Bind("restartDescription", "login.restart.hint_email", "text", deletion, email);
                }
            }
            if (view == "splash")
            {
                // The ban notice shares the "deletionNotice" label. It is shown while banned, and
                // banShown makes it hidden exactly once after the ban lifts.
                if (account.Banned || banShown)
                {
                    Label notice = Find<Label>("deletionNotice");
                    if (account.Banned) { notice.text = account.BanNotice; notice.RemoveFromClassList("is-hidden"); }
                    else notice.AddToClassList("is-hidden");
                    banShown = account.Banned;
                }
            }
            if (view == "splash")
            {
                Find<VisualElement>("firstVisit").EnableInClassList("is-hidden", account.HasNickname);
                Find<VisualElement>("returningPlayer").EnableInClassList("is-hidden", !account.HasNickname);
            }
            localization.Bind("welcomeText", "login.welcome", "text", account.Nickname);
            localization.Bind("connectionText", account.Ready ? "login.connected"
                : account.Busy ? "login.connecting" : "login.disconnected", "text");
            wasBusy = account.Busy;
            // While Busy, every button is disabled except the settings and server controls.
            screen.Query<Button>().ForEach(button => button.SetEnabled(!account.Busy || button.name == "loginSettings" || button.name == "loginServer"
                || button.name == "applyLoginServer" || button.name == "cancelLoginServer"));
            RefreshResend();
        }
        private void Update()
        {
            // Until the root is bound, Update only tries to bind.
            if (waitingRoot) { BindWhenReady(); return; }
            if (account == null || root == null) return;
            PhoneTyping();
            if (EscapeKey.Down) LoginBack();
            // Polling Busy refreshes the buttons when it flips, even if no Changed event arrives.
            if (account.Busy != wasBusy) RefreshAccount();
            if (view == "codeForm") RefreshResend();
            // Once the Unix expiry passes, the saved code is cleared but the form stays open.
            if (codeExpiresAt > 0 && DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= codeExpiresAt)
            { codeExpiresAt = 0; account.ClearPendingCode(); }
            if (Screen.safeArea != lastSafeArea || Screen.width != lastSize.x || Screen.height != lastSize.y)
                UpdateSafeArea();
        }
        private void LoginBack()
        {
            // Escape closes the privacy viewer first, then steps back in settings (not in the
            // frame it opened). Otherwise it opens settings, unless a prompt is up or text input
            // has focus.
            if (RiftPrivacyViewer.Current != null)
            { if (EscapeKey.Take()) RiftPrivacyViewer.Current.Close(); return; }
            if (settings != null && settings.IsOpen)
            { if (!settings.OpenedThisFrame && EscapeKey.Take()) settings.Back(); return; }
            if (PromptOpen || !Controls.Available || !isActiveAndEnabled || Controls.TextInputFocused()) return;
            if (EscapeKey.Take()) OpenSettings();
        }
        private void UpdateSafeArea()
        {
            if (root == null || root.panel == null || Screen.width == 0 || Screen.height == 0) return;
            lastSafeArea = Screen.safeArea; lastSize = new Vector2Int(Screen.width, Screen.height);
            // Converts screen pixels to panel units. Example: a 2400-pixel screen with a 1200-wide
            // root gives 0.5, so a safe-area xMin of 90 becomes a 45 left margin.
            float horizontalScale = root.resolvedStyle.width / Screen.width;
            float verticalScale = root.resolvedStyle.height / Screen.height;
            if (float.IsNaN(horizontalScale) || float.IsNaN(verticalScale)) return;
            VisualElement safeArea = Find<VisualElement>("safeArea");
            safeArea.style.marginLeft = lastSafeArea.xMin * horizontalScale;
            safeArea.style.marginRight = (Screen.width - lastSafeArea.xMax) * horizontalScale;
            // Screen.safeArea has its origin at the bottom, so the top margin comes from height
            // minus yMax.
            safeArea.style.marginTop = (Screen.height - lastSafeArea.yMax) * verticalScale;
            safeArea.style.marginBottom = lastSafeArea.yMin * verticalScale;
        }
        private void Error(string label, string message, RiftInput field = null)
        { localization.Clear(label, "text");
            Find<Label>(label).text = RiftText.Error(message);
            if (field != null) { field.invalid = true; field.Focus(); } }
        private void ErrorKey(string label, string key, RiftInput field = null)
        { localization.Bind(label, key, "text");
            if (field != null) { field.invalid = true; field.Focus(); } }
        private void SubmitGuest()
        {
            RiftInput nickname = Find<RiftInput>("guestNickname");
            if (!AccountClient.ValidNickname(nickname.value))
            { ErrorKey("guestError", "login.error.nickname", nickname); return; }
            // A guest key is already kept on this device: resume it instead
            // of registering again.
            if (account.KeptGuestKey)
            {
                // With a kept guest key the typed nickname is validated but not sent.
                // RefreshAccount enters once the resume is no longer busy.
                if (!account.ResumeKeptGuest()) { ErrorKey("guestError", "login.error.wait"); return; }
                awaitingGuest = true;
                ErrorKey("guestError", "login.status.connecting");
                RefreshAccount(); return;
            }
            int requestRevision = revision;
            ErrorKey("guestError", "login.status.connecting");
            // SignInGuest returning false means no request was started, so a wait message is shown
            // instead.
            if (!account.SignInGuest(nickname.value, error =>
            {
                // Replies from a stale view or a disabled component are ignored.
                if (!isActiveAndEnabled || requestRevision != revision) return;
                if (error != null) { Error("guestError", error, nickname); RefreshAccount(); return; }
                if (entered != null) entered();
            })) { ErrorKey("guestError", "login.error.wait"); return; }
            RefreshAccount();
        }
        private void RequestCode()
        {
            RiftInput nickname = Find<RiftInput>("emailNickname");
            RiftInput address = Find<RiftInput>("emailAddress");
            if (!AccountClient.ValidKnownNickname(nickname.value))
            { ErrorKey("emailError", "login.error.nickname", nickname); return; }
            if (!ValidEmail(address.value)) { ErrorKey("emailError", "login.error.email", address); return; }
            SendCode(address.value.Trim(), nickname.value.Trim(), "emailError");
        }
        private static bool ValidEmail(string value)
        {
            try
            {
                MailAddress parsed = new MailAddress(value.Trim());
                return parsed.Address == value.Trim() && parsed.Host.Contains(".");
            }
            catch (Exception) { return false; }
        }
        private void SendCode(string email, string nickname, string errorLabel)
        {
            int requestRevision = revision;
            ErrorKey(errorLabel, "login.status.sending");
            // On success the request is kept both in fields and through SavePendingCode, so
            // RestorePendingCode can reopen the code form on a later setup.
            account.RequestEmail(email, nickname, linkEmail, reply =>
            {
                if (!isActiveAndEnabled || requestRevision != revision) return;
                if (!string.IsNullOrEmpty(reply.error)) { Error(errorLabel, reply.error); RefreshAccount(); return; }
                challenge = reply.challengeId; requestedEmail = email; requestedNickname = nickname;
                resendAt = Time.unscaledTime + reply.resendAfter;
                account.SavePendingCode(reply.challengeId, email, nickname, linkEmail,
                    reply.expiresIn, reply.resendAfter);
                // Without an expiry from the server, the code is treated as valid for 600 s.
                codeExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    + (reply.expiresIn > 0 ? reply.expiresIn : 600);
                Find<RiftInput>("emailCode").value = "";
                localization.Bind("codeDescription", "login.code.sent", "text", email);
                Navigate("codeForm");
            });
            RefreshAccount();
        }
        private void VerifyCode()
        {
            RiftInput code = Find<RiftInput>("emailCode");
            // The value is normalized the same way as during typing before it is validated.
            if (CodeDigits(code.value) != code.value) code.SetValueWithoutNotify(CodeDigits(code.value));
            if (code.value.Length != 6 || !Regex.IsMatch(code.value, "^[0-9]{6}$"))
            { ErrorKey("codeError", "login.error.code", code); return; }
            int requestRevision = revision;
            ErrorKey("codeError", "login.status.verifying");
            account.VerifyEmail(challenge, code.value, result =>
            {
                if (!isActiveAndEnabled || requestRevision != revision) return;
                // An account that turned out to be pending deletion is routed by RefreshAccount to
                // the deletion view instead of entering.
                if (account.DeletionPending) { code.Blur(); RefreshAccount(); return; }
                if (result != null) { Error("codeError", result, code); RefreshAccount(); return; }
                if (entered != null) entered();
            });
            RefreshAccount();
        }
        public void ShowDeletionNotice(string text)
        {
            WhenBound(() => { Label notice = Find<Label>("deletionNotice");
                // Clearing banShown stops RefreshAccount from hiding this notice while the splash
                // view is shown.
                notice.text = text; notice.RemoveFromClassList("is-hidden"); banShown = false; });
        }
        public void ShowGuestError(string message)
        {
            // Navigation is queued first because Navigate clears form errors; the error is then
            // written onto the guest form.
            ShowGuest();
            WhenBound(() => Error("guestError", message, Find<RiftInput>("guestNickname")));
        }
        private void RestoreAccount()
        {
            int requestRevision = revision;
            ErrorKey("deletionError", "login.status.restoring");
            account.RestoreAccount(result =>
            {
                if (!isActiveAndEnabled || requestRevision != revision) return;
                if (result != null) { Error("deletionError", result); RefreshAccount(); return; }
                if (entered != null) entered();
            });
            RefreshAccount();
        }
        private void StartOver()
        {
            int requestRevision = revision;
            ErrorKey("restartError", "login.status.connecting");
            account.StartOver(() =>
            {
                if (!isActiveAndEnabled || requestRevision != revision) return;
                // Still pending deletion: only the status text is cleared. Otherwise the guest
                // form opens with an empty nickname.
                if (account.DeletionPending)
                { localization.Clear("restartError", "text"); RefreshAccount(); return; }
                ShowGuest(); Find<RiftInput>("guestNickname").SetValueWithoutNotify("");
            });
            RefreshAccount();
        }
        /// <summary>
        /// Logs out with `true` (confirmLogout passes `false`) and returns to splash if still
        /// enabled.
        /// </summary>
        private void LeavePending() { account.Logout(() => { if (isActiveAndEnabled) Navigate("splash"); }, true); }
        private void RefreshResend()
        {
            // Rounded up, so 2.1 s left shows 3. The button stays off until the count reaches 0
            // and no request is busy.
            int seconds = Mathf.Max(0, Mathf.CeilToInt(resendAt - Time.unscaledTime));
            Find<Button>("resendCode").SetEnabled(!account.Busy && seconds == 0);
            if (seconds > 0) localization.Bind("resendTimer", "login.code.timer", "text", seconds);
            else localization.Clear("resendTimer", "text");
        }
        /// <summary>
        /// Resends to the address and nickname of the last successful request, with errors shown on
        /// the code form.
        /// </summary>
        private void ResendCode() { if (!account.Busy && Time.unscaledTime >= resendAt) SendCode(requestedEmail, requestedNickname, "codeError"); }
    }
}
