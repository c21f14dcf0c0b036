/*
 * Manages the player's account session with a configurable HTTP server. It picks and checks the
 * endpoint, restores the nickname and credentials stored for that endpoint, checks server health,
 * signs in as a guest, and loads the bootstrap snapshot. It also sends shop, skin, tutorial, email
 * sign-in and sign-out requests. Every server call goes through the Http coroutine. Most
 * operations set Busy, wait for Http, update Snapshot and Status, then clear Busy and move
 * nextProbe 20 seconds ahead. After Initialize runs, Update polls each frame and, when idle,
 * either reconnects once nextProbe passes or checks health when there is no usable nickname or
 * sign-in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using BrineTix.Content;
using BrineTix.Core;
using BrineTix.Localization;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// Raised after most state changes so listeners read the properties again; OnEnable also
        /// attaches ValidateMusic to it.
        /// </summary>
        public event Action Changed;
        /// <summary>
        /// The last bootstrap that passed its profile checks. It becomes null when the endpoint
        /// changes or the session is forgotten, and shop, skin and tutorial replies update it in
        /// place.
        /// </summary>
        public AccountBootstrap Snapshot { get; private set; }
        public string Nickname { get; private set; }
        /// <summary>
        /// Has no trailing slash. When it is empty, Http answers every call at once with an empty
        /// body and status 0.
        /// </summary>
        public string Endpoint { get; private set; }
        public bool Ready { get; private set; }
        /// <summary>
        /// Uses LatencyMilliseconds when it is zero or more, otherwise the measured bootstrap round
        /// trip. That value is -1 until a bootstrap answers 200, so the result is -1 when neither
        /// is set.
        /// </summary>
        public int PingMilliseconds => LatencyMilliseconds < 0 ? bootstrapMilliseconds : LatencyMilliseconds;
        /// <summary>
        /// Set while a probe, shop, skin, email or sign-out request runs. Most entry points here
        /// refuse or skip work while it is set, so these requests never overlap.
        /// </summary>
        public bool Busy { get; private set; }
        public bool EmailAvailable { get; private set; }
        /// <summary>
        /// Set when the guest secret is rejected with 401, when a bootstrap gets 401 with no guest
        /// secret, or when stored credentials can't be read. While it is set, Update runs health
        /// checks instead of probes.
        /// </summary>
        public bool NeedsSignIn { get; private set; }
        /// <summary>
        /// Set only by RequireUpdate; cleared by ClearUpdate and by SetEndpoint.
        /// </summary>
        public bool UpdateRequired { get; private set; }

        /// <summary>
        /// Taken from the last health or bootstrap answer; Probe and Bootstrap accept only version
        /// 1.
        /// </summary>
        public int ServerApiVersion { get; private set; }

        /// <summary>
        /// Only DismissUpdate can set the dismissal flag, and clearing the update also resets it,
        /// so a later update blocks again.
        /// </summary>
        public bool UpdateBlocking => UpdateRequired && !updateDismissed;
        public bool ServerUpdating =>
            MaintenanceRules.Notice(UpdateRequired, Maintenance, ServerNow.UtcDateTime) == UpdateNotice.ServerUpdating;
        // Editor and debug builds only, so a tester can look past the update screen
        public void DismissUpdate()
        {
            // Release builds ignore the call, and there is nothing to dismiss when no update is
            // pending.
            if (!Development || !UpdateRequired)
            {
                return;
            }

            updateDismissed = true;
            Changed?.Invoke();
        }

        /// <summary>
        /// Empty when signed out. Http sends it as a bearer header only on paths under /api/.
        /// </summary>
        public string AccessToken => credentials.token;
        public bool HasNickname => !string.IsNullOrWhiteSpace(Nickname);
        /// <summary>
        /// All three capability checks require Ready, so they read false during maintenance, a
        /// pending update or a failed bootstrap.
        /// </summary>
        public bool CanPrivateMatch => Ready && Snapshot?.capabilities != null && Snapshot.capabilities.privateMatch;
        public bool CanRanked => Ready && Snapshot?.capabilities != null && Snapshot.capabilities.ranked;
        public bool CanCasual => Ready && Snapshot?.capabilities != null && Snapshot.capabilities.casual;
        public int Rating => Snapshot?.profile?.rating ?? 0;

        /// <summary>
        /// True in the editor and in debug builds. It allows http endpoints, the saved endpoint
        /// override, failure logging and update dismissal.
        /// </summary>
        public static bool Development => Application.isEditor || Debug.isDebugBuild;

        // Shop mutations are sent up to twice while no answer or a server error
        // comes back. A lost request may still have gone through, so the shop and
        // profile are reloaded and the caller decides whether it was confirmed
        private IEnumerator ShopMutation(string path, object payload, Action settle,
            Func<bool> confirmed, Action<ShopReply, string> complete)
        {
            // Busy stays set through the retries and the loss check, so no other account request
            // can start in between.
            Busy = true;
            Changed?.Invoke();
            var reply = (ShopReply)null;
            var error = (string)null;
            var status = 0L;
            // The first pass always runs because status starts at 0. A second pass runs only if
            // there was no answer (0) or a 5xx. Example: 503 then 502 leaves status 502 and the
            // error from the second body; a 409 ends the loop after one pass.
            for (var attempt = 0; attempt < 2 && status != 200 && (status == 0 || status >= 500); attempt++)
            {
                yield return Http(path, payload, (body, code) =>
                {
                    status = code;
                    // Error bodies are read as AccountReply to get the server's message. A 200
                    // whose body can't be parsed leaves reply null and triggers the bootstrap
                    // below.
                    if (code == 200) reply = Parse<ShopReply>(body);
                    else error = Parse<AccountReply>(body)?.error;
                });
            }

            // A readable answer updates shop, progress and balance in place;
            // an unreadable one falls back to a full bootstrap
            if (status == 200 && reply != null)
            {
                if (reply.shop != null) Shop = reply.shop;
                if (Snapshot != null)
                {
                    if (reply.progress != null) Snapshot.progress = reply.progress;
                    if (Snapshot.profile != null)
                    {
                        // The reply carries absolute balances, which overwrite the stored ones
                        // rather than being added.
                        Snapshot.profile.coins = reply.coins;
                        Snapshot.profile.crystals = reply.crystals;
                    }
                }
            }
            else if (status == 200) yield return Bootstrap();

            // A server error counts as lost too: the request may have landed
            // before the server failed to answer
            var lost = status == 0 || status >= 500;
            // settle runs for every answered request, including 4xx refusals. A lost request is
            // settled only if the reload below confirms it.
            if (!lost) settle();
            Busy = false;
            // A fresh server exchange counts as contact, so the automatic reconnect is put off for
            // 20 seconds.
            nextProbe = Time.unscaledTime + 20;
            // A stale 409 reloads the shop so the caller sees current prices
            if (status == 409) yield return LoadShopRoutine();

            // The request may already have happened: reload shop and profile,
            // then ask the caller whether the purchase went through
            if (lost)
            {
                Busy = true;
                yield return LoadShopRoutine();
                yield return Bootstrap();
                Busy = false;
                nextProbe = Time.unscaledTime + 20;
                // confirmed runs after both reloads, so it must judge from the current Shop and
                // Snapshot rather than from values captured before the request.
                var confirm = confirmed();
                if (confirm) settle();
                // Both branches set an error, so after a loss complete always gets a null reply
                // and a message, even when the purchase was confirmed.
                error = confirm ? ShopConfirmedAfterLoss : ShopLostAnswer;
            }

            Changed?.Invoke();
            // The reply is passed only with status 200. Otherwise the caller gets the server
            // message, a loss notice, or the generic fallback when error is still null.
            complete(status == 200 ? reply : null, status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        public void CraftSkin(string skinId, Action<string> complete)
        {
            // The refusal runs the callback at once, before any coroutine starts.
            if (!Ready || Busy) { complete("Дождитесь соединения с сервером."); return; }
            // Only crafting passes reload, so the balance is refreshed by a full bootstrap.
            StartCoroutine(SkinMutation("/api/skins/craft", new SkinCraftRequest { skinId = skinId ?? "" }, complete, true));
        }

        public void SelectSkin(string heroId, string skinId, Action<string> complete)
        {
            if (!Ready || Busy) { complete("Дождитесь соединения с сервером."); return; }
            StartCoroutine(SkinMutation("/api/skins/select", new SkinSelectRequest { heroId = heroId ?? "", skinId = skinId ?? "" }, complete));
        }

        // Crafting also reloads the bootstrap so the balance follows the new skin;
        // an answer without readable progress always falls back to a bootstrap
        private IEnumerator SkinMutation(string path, object payload, Action<string> complete, bool reload = false)
        {
            Busy = true;
            Changed?.Invoke();
            var status = 0L;
            var error = "";
            ProfileProgress progress = null;
            yield return Http(path, payload, (body, code) =>
            {
                status = code;
                error = Parse<AccountReply>(body)?.error;
                // A 200 body is read directly as ProfileProgress. The error parsed just above is
                // used only for non-200 answers.
                if (code == 200) progress = Parse<ProfileProgress>(body);
            });
            var ok = status == 200;
            if (ok)
            {
                if (progress != null && Snapshot != null)
                {
                    Snapshot.progress = progress;
                    if (reload) yield return Bootstrap();
                }
                else
                {
                    yield return Bootstrap();
                    // After the fallback bootstrap, success means the client became Ready again.
                    ok = Ready;
                }
            }
            Busy = false;
            nextProbe = Time.unscaledTime + 20;
            Changed?.Invoke();
            // null means success. A 200 that failed to rebuild state reports the current Status;
            // other statuses report the server error or the generic fallback.
            complete(ok ? null : status == 200 ? Status : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        // Set once the tutorial was finished or skipped on this device
        public static bool TutorialDoneOnDevice => PlayerPrefs.GetInt(TutorialDoneKey, 0) == 1;

        // A tutorial outcome still waiting to reach the server, kept per endpoint
        private string TutorialPendingKey => storageKey + ".tutorial.pending";

        // The server's tutorial state
        public string TutorialState => Snapshot?.progress?.tutorial ?? "";
        /// <summary>
        /// Only the server value "done" counts as rewarded; "skipped" does not.
        /// </summary>
        public bool TutorialRewarded => TutorialState == "done";

        // Reward the server granted for the tutorial
        public int TutorialGranted { get; private set; }
        /// <summary>
        /// Raised after the server accepts a tutorial outcome and the snapshot has been updated.
        /// </summary>
        public event Action TutorialSynced;

        // Any finished match, AI win or endless run counts as having played before
        public bool PlayedBefore
        {
            // AI wins are summed over the three difficulty counters; any positive total counts.
            get
            {
                var progress = Snapshot?.progress;
                return progress != null && ((progress.recentMatches?.Count ?? 0) > 0 ||
                    progress.lowAiWins + progress.mediumAiWins + progress.highAiWins > 0 ||
                    progress.endlessWave > 0);
            }
        }

        public void FinishTutorial(bool skipped)
        {
            // The device flag is set first, so the tutorial is not offered again even if the
            // server can't be reached. The pending value stays in PlayerPrefs until the server
            // confirms it.
            PlayerPrefs.SetInt(TutorialDoneKey, 1);
            // A pending "done" is never replaced by a later skip
            if (PlayerPrefs.GetString(TutorialPendingKey, "") != "done")
            {
                // Example: finishing with "done" and later skipping keeps "done"; skipping first
                // and later finishing replaces the pending value with "done".
                PlayerPrefs.SetString(TutorialPendingKey, skipped ? "skipped" : "done");
            }
            PlayerPrefs.Save();
            // Sends now if connected; otherwise the next ready bootstrap sends it through
            // TutorialAfterBootstrap.
            SendPendingTutorial();
        }

        /// <summary>
        /// Runs at the end of every bootstrap that reaches Ready.
        /// </summary>
        private void TutorialAfterBootstrap()
        {
            // The server already knows the outcome, so this device marks it too
            if (TutorialState == "done" || TutorialState == "skipped")
            {
                PlayerPrefs.SetInt(TutorialDoneKey, 1);
                PlayerPrefs.Save();
            }
            SendPendingTutorial();
        }

        private void SendPendingTutorial()
        {
            var pending = PlayerPrefs.GetString(TutorialPendingKey, "");
            // Nothing is sent while a send is in flight, while not Ready, or while the component
            // is inactive, since StartCoroutine needs an active object. A later bootstrap or
            // finish tries again.
            if (pending == "" || tutorialSending || !Ready || !isActiveAndEnabled) return;
            // The pending value is dropped when the server already says "done", or when both sides
            // say "skipped". A pending "done" against a server "skipped" is still sent.
            if (TutorialState == "done"
                || (pending == "skipped" && TutorialState == "skipped"))
            {
                PlayerPrefs.DeleteKey(TutorialPendingKey);
                PlayerPrefs.Save();
                return;
            }
            StartCoroutine(SendTutorial(pending == "skipped"));
        }

        private IEnumerator SendTutorial(bool skipped)
        {
            tutorialSending = true;
            var status = 0L;
            var reply = (TutorialResult)null;
            // The key is captured before the request because SetEndpoint can change storageKey
            // while it is in flight; a reply that belongs to the old endpoint is then ignored.
            var key = TutorialPendingKey;
            yield return Http("/api/profile/tutorial/complete",
                new TutorialRequest { skipped = skipped },
                (body, code) => { status = code; reply = Parse<TutorialResult>(body); });
            tutorialSending = false;
            // On failure the pending value stays stored for a later attempt.
            if (status != 200 || reply?.progress == null || key != TutorialPendingKey) yield break;
            // Only clear the pending outcome if it is still the one that was sent
            if (PlayerPrefs.GetString(key, "") == (skipped ? "skipped" : "done"))
            {
                // If FinishTutorial changed a sent "skipped" to "done" meanwhile, the newer value
                // is kept for the resend at the end.
                PlayerPrefs.DeleteKey(key);
            }
            PlayerPrefs.Save();
            if (Snapshot != null)
            {
                if (Snapshot.progress != null)
                {
                    Snapshot.progress.tutorial = reply.progress.tutorial;
                    // Skins may have been granted together with the reward
                    if (reply.progress.skins != null)
                    {
                        Snapshot.progress.skins = reply.progress.skins;
                    }
                }
                if (Snapshot.profile != null)
                {
                    Snapshot.profile.coins = reply.coins;
                    Snapshot.profile.crystals = reply.crystals;
                }
            }
            // Only positive grants overwrite the value, so an earlier grant stays visible to
            // listeners.
            if (reply.granted > 0) TutorialGranted = reply.granted;
            if (reply.skinGranted && !string.IsNullOrEmpty(reply.skinId)) TutorialSkinGranted = reply.skinId;
            TutorialSynced?.Invoke();
            Changed?.Invoke();
            // Sends any outcome that was recorded while this request was in flight.
            SendPendingTutorial();
        }

        private void OnEnable()
        {
            // The music system reads progress lazily through this delegate, so it always sees the
            // current Snapshot.
            GameMusic.Granted = () => Snapshot?.progress?.music;
            // Removing before adding keeps exactly one handler when the component is enabled more
            // than once.
            Changed -= ValidateMusic;
            Changed += ValidateMusic;
        }

        private void ValidateMusic()
        {
            // Does nothing until a snapshot with progress has loaded.
            if (Snapshot?.progress != null) GameMusic.ValidateSlots();
        }

        public void Initialize()
        {
            var asset = Resources.Load<TextAsset>("AccountEnvironment");
            // A missing resource gives a default environment object.
            var environment = asset ? JsonUtility.FromJson<ContentEnvironment>(asset.text) : new ContentEnvironment();
            // The editor uses editorUrl; debug builds use testUrl when it is set; all other cases
            // use productionUrl.
            var endpoint = Application.isEditor ? environment.editorUrl
                : Debug.isDebugBuild && !string.IsNullOrEmpty(environment.testUrl) ? environment.testUrl
                : environment.productionUrl;
            // In development builds the endpoint last accepted by SetEndpoint takes precedence, so
            // a tester's choice survives restarts.
            if (Development) endpoint = PlayerPrefs.GetString("accounts.endpoint", endpoint);
            RegisterSeasonTitles();
            RegisterDiagnostics();
            LoadCachedBalance();
            SetEndpoint(endpoint);
            initialized = true;
            // With a remembered nickname the client probes, using a stored token or a guest login.
            // Otherwise it only checks health.
            if (HasNickname)
            {
                Reconnect();
                return;
            }
            CheckHealth();
        }

        public bool SetEndpoint(string endpoint)
        {
            // Refused while a request runs, because that request would finish against state this
            // method resets.
            if (Busy) return false;
            // Surrounding spaces and trailing slashes are removed so that Endpoint plus a path in
            // Http has a single slash.
            endpoint = (endpoint ?? "").Trim().TrimEnd('/');
            // An empty endpoint skips validation and is accepted, leaving the client without a
            // server.
            if (endpoint.Length > 0)
            {
                // Only absolute https URLs are accepted, or http as well in development builds,
                // and none may carry user info, a query or a fragment, because Http appends paths
                // directly.
                if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri)
                    || (uri.Scheme != "https" && (!Development || uri.Scheme != "http"))
                    || !string.IsNullOrEmpty(uri.UserInfo)
                    || !string.IsNullOrEmpty(uri.Query)
                    || !string.IsNullOrEmpty(uri.Fragment))
                {
                    return false;
                }
            }

            // Everything learned from the previous server is reset before switching.
            ResetFriends(false);
            Endpoint = endpoint;
            bootstrapMilliseconds = -1;
            Snapshot = null;
            Ready = false;
            BalanceTarget = "";
            BalanceFailed = false;
            pendingBalance = null;
            NeedsSignIn = false;
            EmailAvailable = false;
            PendingDeletionAt = "";
            ClearModeration();
            UpdateRequired = false;
            UpdateReason = "";
            updateDismissed = false;
            clockOffset = null;
            // With nextHealth at 0 and healthChecking cleared, Update can start a health check for
            // the new endpoint on its next idle frame.
            nextHealth = 0;
            healthRevision++;
            healthChecking = false;
            using (var sha = SHA256.Create())
            {
                // The key is the uppercase hex SHA-256 of the normalized endpoint. Nickname,
                // credentials and the pending tutorial value are therefore stored separately for
                // each server.
                storageKey = "rg.account." + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(endpoint))).Replace("-", "");
            }
            Nickname = PlayerPrefs.GetString(storageKey + ".nickname", "");
            LoadAssignedNickname();
            try
            {
                // If the credential store can't be read, fresh credentials are used and email
                // sign-in is required.
                credentials = JsonUtility.FromJson<AccountCredentials>(AccountCredentialStore.Read(storageKey)) ?? new AccountCredentials();
            }
            catch (Exception)
            {
                credentials = new AccountCredentials();
                Status = "Не удалось открыть сохранённый вход. Войдите по почте.";
                NeedsSignIn = true;
            }
            // Each credential set gets one random local id, which is saved straight away.
            if (string.IsNullOrEmpty(credentials.localId))
            {
                credentials.localId = Guid.NewGuid().ToString("N");
                SaveCredentials();
            }
            if (Development)
            {
                PlayerPrefs.SetString("accounts.endpoint", endpoint);
                PlayerPrefs.Save();
            }
            return true;
        }

        public static string MaskEmail(string email)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(email)) return email;
            var at = email.LastIndexOf('@');
            var local = at > 0 ? email.Substring(0, at) : email;
            var domain = at > 0 ? email.Substring(at) : "";
            // With an @, a local part of 3 characters or fewer shows 1 and a longer one shows 3.
            // Example: a 5-character local part shows its first 3, then six asterisks, then the
            // domain. Without an @ (or with @ first), a string of 3 or fewer shows nothing and a
            // longer one shows 3.
            var shown = at > 0 ? (local.Length <= 3 ? 1 : 3) : (local.Length <= 3 ? 0 : 3);
            // Steps back one character so the cut never splits a UTF-16 surrogate pair.
            if (shown > 0 && shown < local.Length && char.IsHighSurrogate(local[shown - 1])) shown--;
            return local.Substring(0, shown) + "******" + domain;
        }

        /// <summary>
        /// New nicknames need at least 5 characters.
        /// </summary>
        public static bool ValidNickname(string value) => NicknameFits(value, 5);

        /// <summary>
        /// Nicknames that already exist need only 2 characters.
        /// </summary>
        public static bool ValidKnownNickname(string value) => NicknameFits(value, 2);

        private static bool NicknameFits(string value, int min)
        {
            // After trimming, the value must be min to NicknameMaxLength letters, digits, spaces,
            // underscores or hyphens; null or whitespace-only input fails.
            return !string.IsNullOrWhiteSpace(value)
                && Regex.IsMatch(value.Trim(), @"^[\p{L}\p{N} _-]{" + min + "," + NicknameMaxLength + "}$");
        }

        public bool UseGuest(string nickname)
        {
            // Uses the 2-character minimum. The trimmed nickname is saved for this endpoint, and
            // the probe then signs in as a guest if there is no token.
            if (Busy || !ValidKnownNickname(nickname)) return false;
            Nickname = nickname.Trim();
            PlayerPrefs.SetString(storageKey + ".nickname", Nickname);
            PlayerPrefs.Save();
            Reconnect();
            return true;
        }

        private void Update()
        {
            // These three run every frame, even before Initialize and while Busy.
            CheckTrainingConnection();
            TickFriends();
            TickBalance();
            if (!initialized || Busy) return;
            if (HasNickname && !NeedsSignIn)
            {
                // A failed or finished probe sets nextProbe 20 seconds ahead, so this retries
                // about every 20 seconds.
                if (Time.unscaledTime >= nextProbe) Reconnect();
            }
            else if (Time.unscaledTime >= nextHealth)
            {
                CheckHealth();
            }
        }

        public void Reconnect()
        {
            // Does nothing while busy; the call is not queued.
            if (!Busy) StartCoroutine(Probe());
        }

        public void CheckServer()
        {
            if (HasNickname && !NeedsSignIn)
            {
                Reconnect();
                return;
            }
            CheckHealth();
        }

        private bool SaveCredentials()
        {
            try
            {
                AccountCredentialStore.Write(storageKey, JsonUtility.ToJson(credentials));
                return true;
            }
            catch (Exception)
            {
                // A failed write leaves the client not ready; callers check the result and stop
                // their flow.
                Ready = false;
                Status = "Не удалось сохранить вход на устройстве. Тренировка доступна.";
                return false;
            }
        }

        private IEnumerator Probe()
        {
            Busy = true;
            nextProbe = Time.unscaledTime + 20;
            // Fail clears Busy, so this exit also releases the guard.
            if (string.IsNullOrEmpty(Endpoint))
            {
                Fail("Сервер ещё не настроен. Доступна тренировка.");
                yield break;
            }

            // A stored token goes straight to bootstrap. Without one, the client checks health,
            // checks versions and then signs in as a guest.
            if (string.IsNullOrEmpty(credentials.token))
            {
                AccountReply health = null;
                var status = 0L;
                var healthBody = "";
                yield return Http("/health", null, (body, code) =>
                {
                    health = Parse<AccountReply>(body);
                    status = code;
                    healthBody = body;
                });
                // Email login availability is taken from the health body even when the check
                // fails.
                EmailAvailable = health?.emailLogin ?? false;
                if (status != 200 || health?.status != "ok")
                {
                    Fail(InMaintenance ? "Технический перерыв" : "Нет соединения с сервером");
                    yield break;
                }

                var versions = Versions(healthBody);
                if (versions != null) NoteMaintenance(versions.maintenance);
                // Only API version 1 is supported. Busy is cleared here directly so the update
                // message from RequireUpdate stays in Status instead of being replaced by Fail.
                if (health.apiVersion != 1)
                {
                    RequireUpdate("api");
                    Busy = false;
                    nextProbe = Time.unscaledTime + 20;
                    Changed?.Invoke();
                    yield break;
                }

                ServerApiVersion = health.apiVersion;
                ServerRulesKey = versions?.rulesKey ?? "";
                if (versions != null
                    && CheckBalance(versions.rulesKey, versions.balanceVersion, versions.maintenance) == BalanceCheck.UpdateRequired)
                {
                    RequireUpdate("content");
                    Busy = false;
                    nextProbe = Time.unscaledTime + 20;
                    Changed?.Invoke();
                    yield break;
                }

                ClearUpdate();
                // Health and versions are fine, but with no nickname or a required sign-in there
                // is nothing to send as a guest.
                if (!HasNickname || NeedsSignIn)
                {
                    Fail("Войдите в аккаунт");
                    yield break;
                }
                // On false, Busy is cleared and Status is left unchanged.
                if (!EnsureGuestSecret())
                {
                    Busy = false;
                    Changed?.Invoke();
                    yield break;
                }

                AccountReply reply = null;
                yield return Http("/api/auth/guest",
                    new AccountRequest { nickname = Nickname, guestSecret = credentials.guestSecret, allowSimilar = true },
                    (body, code) => { reply = Parse<AccountReply>(body); status = code; });
                if (status != 200 || string.IsNullOrEmpty(reply?.token))
                {
                    // 401 means the guest secret was refused, so email sign-in is needed; 400 and
                    // 409 pass the server message to RefuseGuestNickname.
                    if (status == 401) NeedsSignIn = true;
                    if (status == 400 || status == 409) RefuseGuestNickname(reply?.error);
                    Fail(TakeBan(reply) ? BanNotice : reply?.error ?? "Нет соединения с сервером");
                    yield break;
                }

                credentials.token = reply.token;
                // If the token can't be saved, the probe stops before bootstrap.
                if (!SaveCredentials())
                {
                    Busy = false;
                    Changed?.Invoke();
                    yield break;
                }
                NoteAssignedNickname(reply);
            }

            // Runs both with an existing token and after a new guest login.
            yield return Bootstrap();
            Busy = false;
            nextProbe = Time.unscaledTime + 20;
            Changed?.Invoke();
        }

        private IEnumerator Bootstrap()
        {
            // Bootstrap never touches Busy; its callers set it before and clear it after.
            AccountBootstrap snapshot = null;
            AccountReply failure = null;
            string error = null;
            var status = 0L;
            var bootBody = "";
            yield return Http("/api/bootstrap", null, (body, code) =>
            {
                status = code;
                // The same body is parsed both ways because a failure body carries an error
                // instead of a profile.
                snapshot = Parse<AccountBootstrap>(body);
                failure = Parse<AccountReply>(body);
                error = failure?.error;
                bootBody = body;
            });
            if (status == 403 && TakeBan(failure))
            {
                Ready = false;
                yield break;
            }
            // An expired token is cleared and saved. A guest with a stored secret can sign in
            // again on the next probe; anyone else must sign in.
            if (status == 401)
            {
                credentials.token = "";
                SaveCredentials();
                PendingDeletionAt = "";
                NeedsSignIn = string.IsNullOrEmpty(credentials.guestSecret);
            }
            // Versions and maintenance are recorded from any 200 that has a profile, before the
            // checks that may stop the flow.
            if (status == 200 && snapshot?.profile != null)
            {
                ServerApiVersion = snapshot.apiVersion;
                ServerMapVersion = snapshot.mapVersion ?? "";
                var reported = Versions(bootBody);
                if (reported != null)
                {
                    ServerRulesKey = reported.rulesKey ?? "";
                    NoteMaintenance(reported.maintenance);
                }
                if (snapshot.apiVersion != 1)
                {
                    RequireUpdate("api");
                    yield break;
                }
            }
            if (status != 200 || snapshot?.profile == null)
            {
                Ready = false;
                Status = error ?? (InMaintenance ? "Технический перерыв" : "Нет соединения с сервером");
                yield break;
            }

            // A different profile than last time gets a new local id, so the id is not shared
            // between accounts on one device.
            if (!string.IsNullOrEmpty(credentials.profileId) && credentials.profileId != snapshot.profile.id)
            {
                credentials.localId = Guid.NewGuid().ToString("N");
            }
            credentials.profileId = snapshot.profile.id;
            SaveCredentials();
            // An account scheduled for deletion is handed to EnterDeletionPending, and Snapshot is
            // not replaced here.
            if (!string.IsNullOrEmpty(snapshot.deletionAt))
            {
                EnterDeletionPending(snapshot);
                yield break;
            }

            PendingDeletionAt = "";
            // Snapshot is stored before the version checks, so its data is visible even when an
            // update is required.
            Snapshot = snapshot;
            EmailAvailable = snapshot.capabilities?.emailLogin ?? false;
            NoteEvent(null);
            // The map version must match the bundled catalog exactly.
            if (snapshot.mapVersion != MapCatalog.Version)
            {
                RequireUpdate("content");
                yield break;
            }

            var versions = Versions(bootBody);
            var balance = CheckBalance(versions?.rulesKey, snapshot.balanceVersion, versions?.maintenance);
            if (balance == BalanceCheck.UpdateRequired)
            {
                RequireUpdate("content");
                yield break;
            }
            ClearUpdate();
            if (balance == BalanceCheck.Pending)
            {
                // TickBalance runs every frame from Update. This status shows either that the
                // balance is loading or that loading failed.
                Ready = false;
                Status = BalanceFailed ? "Не удалось загрузить баланс" : "Загружаем обновление баланса…";
                yield break;
            }
            if (InMaintenance)
            {
                Ready = false;
                Status = "Технический перерыв";
                yield break;
            }

            // Ready is set only after every check has passed, and the per-feature hooks then run
            // in this order.
            Ready = true;
            NeedsSignIn = false;
            ClearModeration();
            Nickname = snapshot.profile.nickname;
            Status = "Онлайн";
            PlayerPrefs.SetString(storageKey + ".nickname", Nickname);
            PlayerPrefs.Save();
            FriendsAfterBootstrap();
            TutorialAfterBootstrap();
            GuardianAfterBootstrap();
            ConsentAfterBootstrap();
        }

        public void RequestEmail(string email, string nickname, bool link, Action<AccountReply> completed)
        {
            if (Busy)
            {
                // The refusal runs the callback at once, before any coroutine starts.
                completed(new AccountReply { error = "Подождите завершения подключения." });
                return;
            }
            StartCoroutine(EmailRequest(email, nickname, link, completed));
        }

        private IEnumerator EmailRequest(string email, string nickname, bool link, Action<AccountReply> completed)
        {
            Busy = true;
            AccountReply reply = null;
            yield return Http("/api/auth/email/request",
                new AccountRequest
                {
                    email = email.Trim(),
                    nickname = nickname.Trim(),
                    purpose = link ? "link" : "signin",
                    locale = RiftText.LocaleCode
                },
                (body, status) =>
                {
                    reply = Parse<AccountReply>(body);
                    // A non-200 without a server message gets a rate-limit message for 429 or a
                    // generic one.
                    if (status != 200 && string.IsNullOrEmpty(reply?.error))
                    {
                        reply = new AccountReply
                        {
                            error = status == 429 ? "Слишком много запросов. Повторите позже." : "Не удалось связаться с сервером."
                        };
                    }
                });
            Busy = false;
            nextProbe = Time.unscaledTime + 20;
            // A reply that can't be parsed, such as an empty body, gets the fallback error.
            completed(reply ?? new AccountReply { error = "Нет ответа сервера." });
        }

        public void VerifyEmail(string challenge, string code, Action<string> completed)
        {
            if (Busy)
            {
                completed("Подождите завершения запроса.");
                return;
            }
            StartCoroutine(EmailVerify(challenge, code, completed));
        }

        private IEnumerator EmailVerify(string challenge, string code, Action<string> completed)
        {
            Busy = true;
            AccountReply reply = null;
            yield return Http("/api/auth/email/verify",
                new AccountRequest { challengeId = challenge, code = code.Trim() },
                (body, status) =>
                {
                    reply = Parse<AccountReply>(body);
                    if (status != 200 && string.IsNullOrEmpty(reply?.error))
                    {
                        reply = new AccountReply { error = "Не удалось проверить код. Попробуйте ещё раз." };
                    }
                });
            // Success is judged by the presence of a token, not by the status code.
            if (string.IsNullOrEmpty(reply?.token))
            {
                Busy = false;
                completed(TakeBan(reply) ? BanNotice : reply?.error ?? "Нет ответа сервера.");
                yield break;
            }

            credentials.token = reply.token;
            // The guest secret is dropped because the account is now signed in by email.
            credentials.guestSecret = "";
            NeedsSignIn = false;
            ClearPendingCode();
            if (!SaveCredentials())
            {
                Busy = false;
                completed(Status);
                yield break;
            }

            yield return Bootstrap();
            Busy = false;
            nextProbe = Time.unscaledTime + 20;
            // null when the bootstrap made the client ready; otherwise the bootstrap status.
            completed(Ready ? null : Status);
            Changed?.Invoke();
        }

        public void Logout(Action completed, bool keepGuest = false)
        {
            // Ignored while busy, and completed is not called in that case.
            if (!Busy) StartCoroutine(SignOut(completed, keepGuest));
        }

        private IEnumerator SignOut(Action completed, bool keepGuest)
        {
            Busy = true;
            if (!string.IsNullOrEmpty(credentials.token))
            {
                // The logout answer is ignored; the local session is forgotten even if the server
                // can't be reached.
                yield return Http("/api/auth/logout", new AccountRequest(), (body, status) => { });
            }
            ForgetSession(keepGuest);
            Busy = false;
            // Stops automatic reconnects until a later probe schedules the next one.
            nextProbe = float.PositiveInfinity;
            completed();
        }

        private void ForgetSession(bool keepGuest)
        {
            ResetFriends(false);
            // A new local id replaces the old one. keepGuest keeps the guest secret and the stored
            // nickname so the same guest can sign in again.
            credentials = new AccountCredentials
            {
                localId = Guid.NewGuid().ToString("N"),
                guestSecret = keepGuest ? credentials.guestSecret : ""
            };
            SaveCredentials();
            Nickname = "";
            Snapshot = null;
            Ready = false;
            NeedsSignIn = false;
            PendingDeletionAt = "";
            ClearModeration();
            ClearAssignedNickname();
            if (!keepGuest) PlayerPrefs.DeleteKey(storageKey + ".nickname");
            ClearPendingCode();
            PlayerPrefs.Save();
        }

        private void Fail(string status)
        {
            // Shared exit for probe failures: clears Busy, schedules the next probe and notifies
            // listeners.
            Ready = false;
            Busy = false;
            Status = status;
            nextProbe = Time.unscaledTime + 20;
            Changed?.Invoke();
        }

        private static T Parse<T>(string value) where T : class
        {
            try
            {
                // Empty input gives null; malformed JSON makes JsonUtility throw
                // ArgumentException, which also gives null.
                return string.IsNullOrEmpty(value) ? null : JsonUtility.FromJson<T>(value);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        private IEnumerator Http(string path, object payload, Action<string, long> completed, int timeout = 0)
        {
            if (string.IsNullOrEmpty(Endpoint))
            {
                completed("", 0);
                yield break;
            }

            using (var request = new UnityWebRequest(Endpoint + path, payload == null ? "GET" : "POST"))
            {
                // The training path gets 60 seconds; every other path defaults to 8 unless a
                // timeout is passed.
                request.timeout = timeout > 0 ? timeout : path == "/api/profile/training" ? 60 : 8;
                // Redirects are not followed, so a redirect shows up as its own 3xx code.
                request.redirectLimit = 0;
                request.downloadHandler = new DownloadHandlerBuffer();
                if (payload != null)
                {
                    request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(JsonUtility.ToJson(payload)));
                    request.SetRequestHeader("Content-Type", "application/json");
                }
                // /health and other non-API paths never receive the token.
                if (path.StartsWith("/api/") && !string.IsNullOrEmpty(credentials.token))
                {
                    request.SetRequestHeader("Authorization", "Bearer " + credentials.token);
                }
                if (path == "/api/bootstrap")
                {
                    request.SetRequestHeader("X-Store-Channel", AppStore.ReportedChannel);
                    var installer = AppStore.Installer;
                    var initiator = AppStore.Initiating;
                    if (!string.IsNullOrEmpty(installer)) request.SetRequestHeader("X-Store-Installer", installer);
                    if (!string.IsNullOrEmpty(initiator)) request.SetRequestHeader("X-Store-Initiator", initiator);
                }

                // The realtime clock times the round trip; the UTC times go with the Date header.
                var sentAt = Time.realtimeSinceStartupAsDouble;
                var sentUtc = DateTimeOffset.UtcNow;
                yield return request.SendWebRequest();
                if (request.responseCode >= 200 && request.responseCode < 300)
                {
                    // The server Date header and both local timestamps are passed to
                    // NoteServerDate, only for 2xx answers.
                    NoteServerDate(request.GetResponseHeader("Date"), sentUtc, DateTimeOffset.UtcNow);
                }
                if (path == "/api/bootstrap")
                {
                    // Example: 0.0412 s becomes 41.2 ms and rounds up to 42. The value is at least
                    // 1, and any non-200 gives -1.
                    bootstrapMilliseconds = request.responseCode == 200
                        ? Mathf.Max(1, (int)Math.Ceiling((Time.realtimeSinceStartupAsDouble - sentAt) * 1000))
                        : -1;
                }
                if (Development && (request.responseCode < 200 || request.responseCode >= 300))
                {
                    LogFailure(path, request);
                }
                // The callback runs for every outcome, with status 0 when no answer arrived.
                completed(request.downloadHandler.text, request.responseCode);
            }
        }

        public void LoadActiveMatch(Action<ActiveMatchSeat> complete)
        {
            // No request is made without a ready session and token; the callback gets null at
            // once.
            if (!Ready || string.IsNullOrEmpty(credentials.token))
            {
                complete(null);
                return;
            }
            StartCoroutine(Http("/api/match/active", null, (body, code) =>
            {
                var seat = code == 200 ? Parse<ActiveMatchSeat>(body) : null;
                // A seat is returned only when it is active and has both a code and a token;
                // anything else gives null.
                complete(seat != null && seat.active && !string.IsNullOrEmpty(seat.code) && !string.IsNullOrEmpty(seat.token) ? seat : null);
            }));
        }

        private static void LogFailure(string path, UnityWebRequest request)
        {
            // The query string is removed from the logged path.
            var query = path.IndexOf('?');
            if (query >= 0) path = path.Substring(0, query);
            var error = Parse<AccountReply>(request.downloadHandler?.text)?.error ?? "";
            if (error.Length > 160) error = error.Substring(0, 160) + "…";
            // Server messages are cut to 160 characters and fully hidden if they contain an @.
            if (error.Contains("@")) error = "(text with an address hidden)";
            // The transport error is added only when no HTTP status came back.
            var transport = request.responseCode == 0 ? " (" + (request.error ?? "no answer") + ")" : "";
            Debug.Log("[Account] " + request.method + " " + path + " → HTTP " + request.responseCode + transport
                + (error.Length > 0 ? ": " + error : ""));
        }

        private void RequireUpdate(string reason)
        {
            // Status gets a content or server-version message. The caller decides whether to stop
            // the flow.
            Ready = false;
            UpdateRequired = true;
            UpdateReason = reason;
            Status = reason == "content"
                ? "Обновите игру: версии карт или баланса отличаются."
                : "Обновите игру: версия сервера изменилась.";
        }

        private void ClearUpdate()
        {
            // Also resets dismissal, so a later update blocks again.
            UpdateRequired = false;
            UpdateReason = "";
            updateDismissed = false;
        }

        private void CheckHealth()
        {
            // Does nothing while a health check is running or no endpoint is set.
            if (!healthChecking && !string.IsNullOrEmpty(Endpoint)) StartCoroutine(HealthRoutine());
        }
    }
}
