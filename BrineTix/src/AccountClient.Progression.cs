/*
 * Client-side progression for an account: guardian level and its optional-system gates,
 * server-confirmed training matches, profile edits, quests, season rewards and the shop, all
 * driven by coroutines that call Http and then patch the shared Snapshot in place. Most paths set
 * a loading or Busy flag, run one request, write either the parsed reply or a user-facing error
 * string, fire Changed for the UI and finally call the caller's completion callback. Gate
 * sightings persist in PlayerPrefs under keys scoped to ProgressOwner. A training match must go
 * through BeginTraining, a start request and periodic heartbeats before CompleteTraining will
 * upload its result; CancelTraining, pausing the app or losing the connection voids it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace BrineTix
{
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>Сбрасывает назначенное сервером имя и его сохранённую копию.</summary>
        public void ClearAssignedNickname()
        {
            // The chained assignment empties all three fields; the persisted copy is deleted and
            // saved only when a storage key exists and the key is present, so nothing is written
            // when there was nothing stored.
            AssignedNickname = AssignedReason = AssignedFrom = "";
            if (!string.IsNullOrEmpty(storageKey) && PlayerPrefs.HasKey(AssignedKey))
            {
                PlayerPrefs.DeleteKey(AssignedKey);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// Wraps the three values in a fresh AccountReply so they go through NoteAssignedNickname
        /// exactly as a server rename reply would.
        /// </summary>
        public void ReviewAssignedNickname(string from, string to, string reason)
        {
            AccountReply reply = new AccountReply();
            reply.renamedFrom = from;
            reply.nickname = to;
            reply.renameReason = reason;
            NoteAssignedNickname(reply);
        }

        // --- Guardian level ---------------------------------------------------------------------------------------------

        private static T[] Of<T>(T[] items) { return items ?? Array.Empty<T>(); }
        /// <summary>Награда этого исхода.</summary>
        public static GuardianRewardInfo[] Rewards(GuardianLevelCell gain) { return Of(gain == null ? null : gain.rewards); }
        /// <summary>Открытия этого исхода.</summary>
        public static GuardianUnlockInfo[] Unlocks(GuardianLevelCell gain) { return Of(gain == null ? null : gain.unlocks); }

        /// <summary>Progression is an online account service. Whether it is enabled is the server's decision, so the client
        /// follows the server's capabilities instead of shipping its own switch.</summary>
        public bool GuardianAvailable
        {
            // Every condition must hold, so offline, without the accountLevel capability, or with
            // a level of 0 the whole guardian block reads as absent: Guardian is null,
            // GuardianLevel is 0 and GuardianRelic is "".
            get { return Ready && Snapshot != null && Snapshot.capabilities != null && Snapshot.capabilities.accountLevel && Snapshot.guardian != null && Snapshot.guardian.level > 0; }
        }

        /// <summary>Snapshot of the current level. Null offline, where the level is not shown at all.</summary>
        public GuardianBootstrapInfo Guardian { get { return GuardianAvailable ? Snapshot.guardian : null; } }

        /// <summary>The current level.</summary>
        public int GuardianLevel { get { return Guardian != null ? Guardian.level : 0; } }

        /// <summary>The chosen relic, "" until one is picked.</summary>
        public string GuardianRelic { get { return Guardian != null ? Guardian.relic ?? "" : ""; } }

        /// <summary>Full ladder read, loaded on demand. Null until it has been loaded.</summary>
        public GuardianLadderInfo GuardianLadder { get; private set; }

        /// <summary>The ladder read is in flight.</summary>
        public bool GuardianLadderLoading { get; private set; }

        /// <summary>Whether an optional system is switched off.</summary>
        public bool GuardianGateClosed(string gate)
        {
            // With no guardian data or no open block, every gate counts as open; unknown gate
            // names also count as open, so only the four listed names can ever be reported closed.
            GuardianBootstrapInfo g = Guardian;
            if (g == null || g.open == null) return false;
            switch (gate)
            {
                case "dailyChest": return !g.open.dailyChest;
                case "ranked": return !g.open.ranked;
                case "quests": return !g.open.quests;
                case "battlePass": return !g.open.battlePass;
                default: return false;
            }
        }

        /// <summary>Level at which an optional system opens, for a hint under a switch that has not opened yet.</summary>
        public int GuardianGateLevel(string gate)
        {
            GuardianGateLevels g = GuardianLadder == null ? null : GuardianLadder.gates;
            // Any name other than dailyChest, ranked or quests falls through to the battlePass
            // level, and every lookup yields 0 while the ladder has not been loaded.
            int level = gate == "dailyChest" ? (g != null ? g.dailyChest : 0) : gate == "ranked" ? (g != null ? g.ranked : 0) : gate == "quests" ? (g != null ? g.quests : 0) : (g != null ? g.battlePass : 0);
            // A missing or non-positive level falls back to 2 for dailyChest and 5 for everything
            // else; for example, with no ladder loaded, "quests" gives 5.
            return level > 0 ? level : gate == "dailyChest" ? 2 : 5;
        }

        /// <summary>
        /// Produces keys such as "guardian.locked.ranked.&lt;ProgressOwner&gt;", where
        /// ProgressOwner already contains the storage key and the profile or local id.
        /// </summary>
        private string GateKey(string gate, string what)
        {
            // Owner-scoped like the other sightings, so switching accounts does not inherit a blip from the previous one.
            return "guardian." + what + "." + gate + "." + ProgressOwner;
        }

        /// <summary>Remember that a system was closed, so a later opening is visible rather than silently becoming clickable.</summary>
        public void NoteGateLocked(string gate)
        {
            // Once the locked flag is set, later calls return here and leave the seen flag alone,
            // so a gate that stays closed does not keep clearing it.
            string locked = GateKey(gate, "locked");
            if (PlayerPrefs.GetInt(locked, 0) == 1) return;
            PlayerPrefs.SetInt(locked, 1);
            // Clearing seen arms GateIsNew for the moment the server reports the gate open.
            PlayerPrefs.DeleteKey(GateKey(gate, "seen"));
            PlayerPrefs.Save();
        }

        /// <summary>The system has just opened and has not been looked at yet.</summary>
        public bool GateIsNew(string gate)
        {
            // A gate is new only while the level is available, the gate reads open, it was
            // recorded as locked and it has not been seen; for example, locked=1 and seen=0 with
            // the server now opening ranked gives true until NoteGateSeen runs.
            return GuardianAvailable && !GuardianGateClosed(gate) && PlayerPrefs.GetInt(GateKey(gate, "locked"), 0) == 1 && PlayerPrefs.GetInt(GateKey(gate, "seen"), 0) == 0;
        }

        /// <summary>Looked at: stop marking it.</summary>
        public void NoteGateSeen(string gate)
        {
            // The guard makes repeat calls no-ops and keeps seen from being written for gates that
            // are closed or were never locked, so Changed fires only when the flag actually flips.
            if (!GateIsNew(gate)) return;
            PlayerPrefs.SetInt(GateKey(gate, "seen"), 1);
            PlayerPrefs.Save();
            if (Changed != null) Changed();
        }

        /// <summary>Mark the systems an outcome has just opened, so each is announced once.</summary>
        public void NoteUnlocks(GuardianUnlockInfo[] unlocks)
        {
            foreach (GuardianUnlockInfo u in Of(unlocks))
            {
                // Maps the server's snake_case kinds to the gate names used everywhere else;
                // ranked and quests pass through unchanged and any other kind is skipped.
                string which = u.kind == "daily_chest" ? "dailyChest" : u.kind == "battle_pass" ? "battlePass" : u.kind == "ranked" || u.kind == "quests" ? u.kind : null;
                if (which == null) continue;
                // Sets the same flags NoteGateLocked would, so an unlock reported with the outcome
                // is announced by GateIsNew even if the closed gate was never displayed.
                PlayerPrefs.SetInt(GateKey(which, "locked"), 1);
                PlayerPrefs.DeleteKey(GateKey(which, "seen"));
            }
            // A single Save after the loop, which also runs when the array is empty.
            PlayerPrefs.Save();
        }

        /// <summary>Fetch the full ladder read. Separate call because the ladder is only shown on its own panel.</summary>
        public void LoadGuardianLadder(Action<string> complete = null)
        {
            // Not Ready reports the wait-for-server message through the callback instead of
            // starting a request.
            if (!Ready) { if (complete != null) complete("Дождитесь соединения с сервером."); return; }
            // While any guardian request is running the caller is told success at once with null,
            // without waiting for the running read.
            if (GuardianLadderLoading) { if (complete != null) complete(null); return; }
            // A null payload is passed, unlike the relic and seen calls, which send a RelicChoice
            // body.
            StartCoroutine(GuardianRequest("/api/level", null, complete));
        }

        /// <summary>Pick a relic from the panel.</summary>
        public void ChooseRelic(string id, Action<string> complete)
        {
            // This path does not check GuardianLadderLoading, so a relic choice can start while a
            // ladder read is running; both replies are handled by GuardianRequest.
            if (!Ready) { if (complete != null) complete("Дождитесь соединения с сервером."); return; }
            RelicChoice body = new RelicChoice();
            // A null id is sent as "".
            body.id = id ?? "";
            StartCoroutine(GuardianRequest("/api/level/relic", body, complete));
        }

        /// <summary>Acknowledge the ceremonial threshold crossing.</summary>
        public void MarkGuardianNoticeSeen(Action<string> complete = null)
        {
            if (!Ready) { if (complete != null) complete("Дождитесь соединения с сервером."); return; }
            GuardianBootstrapInfo g = Snapshot != null ? Snapshot.guardian : null;
            // The notice is cleared locally before the request, so the ceremony is not shown again
            // even if the request fails.
            if (g != null) g.notice = false;
            // Sends an empty RelicChoice as the body.
            StartCoroutine(GuardianRequest("/api/level/seen", new RelicChoice(), complete));
        }

        // The reply is the truth and carries everything the panel needs.
        private IEnumerator GuardianRequest(string path, object payload, Action<string> complete)
        {
            // Every guardian call, including relic and seen, raises this flag, which
            // LoadGuardianLadder and GuardianAfterBootstrap check before starting another read.
            GuardianLadderLoading = true;
            long status = 0;
            string error = null;
            GuardianLadderInfo ladder = null;
            // The callback writes into these locals; if it never runs, status stays 0 and the
            // error branch below uses the connection message.
            yield return Http(path, payload, delegate(string body, long code)
            {
                status = code;
                // A 200 body is parsed as the ladder; any other body is parsed as an AccountReply
                // only to pull out its error text, with ?. covering a failed parse.
                if (code == 200) ladder = Parse<GuardianLadderInfo>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            GuardianLadderLoading = false;
            // A 200 whose ladder is missing or has level 0 is treated as a failure here and stores
            // the generic message in GuardianLadderError.
            if (status == 200 && ladder != null && ladder.level > 0)
            {
                GuardianLadder = ladder;
                GuardianLadderError = "";
                // Keep the bootstrap copy in step, so the account header and the Level button never disagree with it.
                GuardianBootstrapInfo g = Snapshot != null ? Snapshot.guardian : null;
                if (g != null)
                {
                    // Copies level, xp, stars and relic into the bootstrap copy; open is replaced
                    // only when the ladder sends it, so a reply without it keeps the previous
                    // gates.
                    g.relic = ladder.relic ?? "";
                    g.level = ladder.level;
                    g.xp = ladder.xp;
                    g.stars = ladder.stars;
                    if (ladder.open != null) g.open = ladder.open;
                    // The bar comes from the ladder read.
                    if (ladder.standing != null) { g.xpInLevel = ladder.standing.xpInLevel; g.xpToNext = ladder.standing.xpToNext; }
                }
            }
            else
            {
                // Precedence: server error text, then a 404-specific message saying the server has
                // not been updated yet, then the generic connection message.
                GuardianLadderError = error ?? (status == 404 ? "Сервер ещё не обновлён: уровень хранителя появится после перезапуска сервера с новой сборкой." : "Не удалось загрузить уровень хранителя. Проверьте соединение.");
            }
            if (Changed != null) Changed();
            // The callback result depends on status alone, so a 200 with an unusable ladder
            // reports null to the caller while GuardianLadderError still holds a message.
            if (complete != null) complete(status == 200 ? null : GuardianLadderError);
        }

        // Refetches the ladder when the bootstrap's level state no longer matches it.
        private void GuardianAfterBootstrap()
        {
            // Skips when the level is unavailable or a guardian request is already running, so
            // bootstraps arriving during a read do not stack requests.
            GuardianBootstrapInfo g = Guardian;
            if (g == null || GuardianLadderLoading) return;
            GuardianLadderInfo have = GuardianLadder;
            // Refetches when no ladder is held or when xp or relic differ, with null relics
            // compared as ""; for example, bootstrap xp 1200 against ladder xp 1150 starts a
            // silent read with no callback.
            if (have == null || have.xp != g.xp || (have.relic ?? "") != (g.relic ?? ""))
                StartCoroutine(GuardianRequest("/api/level", null, null));
        }

        /// <summary>Progress block of a finished match. Everything else is some other message and says nothing here.</summary>
        public static MatchProgressBlock ParseMatchProgress(string message)
        {
            // A plain ordinal substring test rejects messages without a "guardianXp" key before
            // any JSON parsing is attempted.
            if (string.IsNullOrEmpty(message) || message.IndexOf("\"guardianXp\"", StringComparison.Ordinal) < 0) return null;
            try
            {
                // Reads the result field of the envelope; JsonUtility throws ArgumentException on
                // malformed JSON, which the catch below turns into null.
                MatchProgressBlock block = JsonUtility.FromJson<MatchProgressEnvelope>(message)?.result;
                // A parsed block that does not report Present is returned as null, the same as no
                // block.
                return block != null && block.Present ? block : null;
            }
            catch (ArgumentException) { return null; }
        }

        /// <summary>Fired when the progress reply for the server-confirmed match has arrived (or its lookup failed), not when a match is sent.</summary>
        public event Action TrainingProgressChanged;

        /// <summary>
        /// Holds the reply for one match only; each call replaces the id, block and failed flag of
        /// the previous match.
        /// </summary>
        private void NoteTrainingReply(string id, long status, string body)
        {
            trainingProgressId = id ?? "";
            // The block is reset first, so a non-200 status or a parse failure leaves it null.
            trainingProgress = null; trainingProgressFailed = status != 200;
            if (status == 200)
            {
                try { trainingProgress = JsonUtility.FromJson<MatchProgressBlock>(body); }
                catch (ArgumentException) { trainingProgress = null; }
            }
            // Unlocks carried in guardianXp are recorded right away, so newly opened gates are
            // announced even before the reward screen reads the block.
            if (trainingProgress != null) NoteUnlocks(trainingProgress.guardianXp != null ? trainingProgress.guardianXp.unlocks : null);
            // Fires on success and failure alike, so listeners must ask TrainingProgressFor for
            // the state.
            if (TrainingProgressChanged != null) TrainingProgressChanged();
        }

        /// <summary>What state the reward notification is in for a given match id: the answered match, or the one currently in flight.</summary>
        public TrainingProgressStatus TrainingProgressFor(string id, out MatchProgressBlock block)
        {
            block = null;
            // An empty id is None; every other unmatched case below ends up Failed or Pending,
            // never None.
            if (string.IsNullOrEmpty(id)) return TrainingProgressStatus.None;
            if (trainingProgressId == id)
            {
                block = trainingProgress;
                // The stored block is still handed out on failure; for example, a 200 whose body
                // is not Present returns Failed together with that block.
                if (trainingProgressFailed) return TrainingProgressStatus.Failed;
                if (trainingProgress == null || !trainingProgress.Present) return TrainingProgressStatus.Failed;
                return TrainingProgressStatus.Done;
            }
            LiveTraining live = liveTraining;
            // The match still in flight is Pending until it is invalidated, and then Failed.
            if (live != null && live.id == id) return live.invalid ? TrainingProgressStatus.Failed : TrainingProgressStatus.Pending;
            // Any other id, including an older match whose reply has since been replaced, reads as
            // Failed.
            return TrainingProgressStatus.Failed;
        }
        // Whether a ban notice is in force.
        public bool Banned { get { return BanNotice.Length > 0; } }

        /// <summary>
        /// Clears only the guest refusal; the ban notice is cleared only together with it in
        /// ClearModeration.
        /// </summary>
        public void ClearGuestRefusal() { GuestRefusal = ""; }

        private void ClearModeration()
        {
            // Emptying BanNotice makes Banned false.
            BanNotice = "";
            GuestRefusal = "";
        }

        private bool TakeBan(AccountReply reply)
        {
            // Only replies with code "banned" are handled; anything else returns false and changes
            // nothing.
            if (reply == null || reply.code != "banned") return false;
            // The reason text key uses the reply's reason only when it appears in BanCategories;
            // any other value, including null, uses the "other" key.
            string reason = BrineTix.Localization.RiftText.Get("login.ban.reason." + (Array.IndexOf(BanCategories, reply.reason) >= 0 ? reply.reason : "other"));
            // No until value gives the permanent-ban text; otherwise the until text gets the date
            // formatted by DeletionDate and the reason.
            BanNotice = string.IsNullOrEmpty(reply.until)
                ? BrineTix.Localization.RiftText.Get("login.ban.permanent", reason)
                : BrineTix.Localization.RiftText.Get("login.ban.until", DeletionDate(reply.until), reason);
            Status = BanNotice;
            // The stored token is cleared and saved only when one was held, avoiding a write on
            // repeated bans.
            if (!string.IsNullOrEmpty(credentials.token))
            {
                credentials.token = "";
                SaveCredentials();
            }
            // Sign-in is required only when no guest secret remains to fall back on.
            NeedsSignIn = string.IsNullOrEmpty(credentials.guestSecret);
            return true;
        }

        private void RefuseGuestNickname(string error)
        {
            // An empty error leaves both the refusal and the stored nickname untouched.
            if (string.IsNullOrEmpty(error)) return;
            GuestRefusal = error;
            // The rejected name must not be resubmitted from the form.
            Nickname = ""; PlayerPrefs.DeleteKey(storageKey + ".nickname"); PlayerPrefs.Save();
        }

        /// <summary>
        /// A missing snapshot or progress is replaced by a new empty ProfileProgress before
        /// NormalizeAvailability runs.
        /// </summary>
        public BrineTix.Core.ProfileProgress Progress { get { return BrineTix.Core.ProfileCatalog.NormalizeAvailability((Snapshot != null ? Snapshot.progress : null) ?? new BrineTix.Core.ProfileProgress()); } }
        /// <summary>
        /// Uses the profile id once one is set, otherwise the local id, so a guest and a signed-in
        /// account on the same storage key keep separate gate sightings.
        /// </summary>
        public string ProgressOwner { get { return storageKey + "." + (string.IsNullOrEmpty(credentials.profileId) ? credentials.localId : credentials.profileId); } }
        /// <summary>
        /// Always scoped to the local id, so a training started before sign-in keeps the same owner
        /// afterwards.
        /// </summary>
        public string TrainingOwner { get { return storageKey + "." + credentials.localId; } }
        // The live confirmation channel belongs to that owner, not only to the match handle.
        private bool TrainingConnected(LiveTraining run)
        {
            // The run must still be the current liveTraining, owned by the current TrainingOwner,
            // not invalid, and the client must be Ready; replacing the run or switching local
            // identity breaks all checks that use this.
            return run != null && !run.invalid && run == liveTraining && run.owner == TrainingOwner && Ready;
        }

        /// <summary>Checked when the caller asks to end: a training that is no longer connected or was not confirmed recently
        /// is invalidated.</summary>
        private void CheckTrainingConnection()
        {
            LiveTraining run = liveTraining;
            // Finished runs are left alone, so a run already uploading is not invalidated here.
            if (run == null || run.finished) return;
            // Invalidates when the connection no longer holds or when the last start or heartbeat
            // confirmation is older than NotifyStableSeconds of real time.
            if (!TrainingConnected(run) || Time.realtimeSinceStartup - run.seen > NotifyStableSeconds) InvalidateTraining(run);
        }

        private void InvalidateTraining(LiveTraining run)
        {
            // Idempotent; only the current run sets the user-visible error, so invalidating a
            // replaced run stays silent.
            if (run == null || run.invalid) return;
            run.invalid = true;
            if (run == liveTraining) ProgressSyncError = "Тренировка без наград: соединение с сервером прервано. Результат не будет отправлен позже.";
        }

        // Tie the match to a connection for as long as it lasts: the application being paused ends it.
        private void OnApplicationPause(bool paused)
        {
            // Any pause voids the current match; resuming does not restore it.
            if (paused) InvalidateTraining(liveTraining);
        }

        /// <summary>Called when a training match starts. Any previous live training is invalidated; offline, the match runs
        /// without rewards.</summary>
        public void BeginTraining(BrineTix.Core.TrainingReplay replay)
        {
            // The previous run is invalidated and dropped first, so its heartbeat coroutine stops
            // at its next connection check.
            InvalidateTraining(liveTraining);
            liveTraining = null;
            ProgressSyncError = "";
            // Offline there is no liveTraining, so CompleteTraining later returns without
            // uploading.
            if (!Ready) { ProgressSyncError = "Офлайн-тренировка: без наград и отправки результата."; return; }
            LiveTraining run = new LiveTraining();
            run.id = replay.id;
            run.owner = TrainingOwner;
            // Start time counts as the first confirmation for the staleness check.
            run.seen = Time.realtimeSinceStartup;
            liveTraining = run;
            // The start request carries only the listed setup fields, copied into a fresh
            // TrainingReplay, with a null relic sent as "".
            BrineTix.Core.TrainingReplay begin = new BrineTix.Core.TrainingReplay();
            begin.id = replay.id;
            begin.balanceVersion = replay.balanceVersion;
            begin.mapVersion = replay.mapVersion;
            begin.map = replay.map;
            begin.withAi = replay.withAi;
            begin.playerCount = replay.playerCount;
            begin.difficulty = replay.difficulty;
            begin.preparation = replay.preparation;
            begin.treasurer = replay.treasurer;
            begin.sack = replay.sack;
            begin.relic = replay.relic ?? "";
            StartCoroutine(KeepTrainingConnected(run, begin));
        }

        // Start is a request: if it does not complete, the match is never confirmed. The heartbeat keeps the confirmation
        // alive for as long as the match runs.
        private IEnumerator KeepTrainingConnected(LiveTraining run, BrineTix.Core.TrainingReplay start)
        {
            long status = 0;
            // The callback only records the status; the body of the start reply is not read.
            yield return Http("/api/profile/training/start", start, delegate(string body, long code) { status = code; });
            // A rejected start, or a run replaced or disconnected while the request ran, voids the
            // match; acknowledged is set only after this, and CompleteTraining requires it.
            if (status != 200 || !TrainingConnected(run)) { InvalidateTraining(run); yield break; }
            run.acknowledged = true;
            run.seen = Time.realtimeSinceStartup;

            while (TrainingConnected(run) && !run.finished)
            {
                // Heartbeats run every 10 seconds of real time, independent of Time.timeScale.
                yield return new WaitForSecondsRealtime(10f);
                // Rechecked after the wait because the match may have ended or been replaced while
                // waiting.
                if (!TrainingConnected(run) || run.finished) yield break;
                TrainingHeartbeat beat = new TrainingHeartbeat();
                beat.id = run.id;
                yield return Http("/api/profile/training/heartbeat", beat, delegate(string body, long code) { status = code; });
                // A match that finished during the heartbeat exits without invalidating, so a
                // failed heartbeat cannot spoil a result already being uploaded.
                if (run.finished) yield break;
                if (status != 200 || !TrainingConnected(run)) { InvalidateTraining(run); yield break; }
                // Each accepted heartbeat refreshes the time used by CheckTrainingConnection's
                // staleness window.
                run.seen = Time.realtimeSinceStartup;
            }
        }

        /// <summary>Called when the player leaves a match, as opposed to CompleteTraining once one has resolved: the connection
        /// is no longer wanted at all.</summary>
        public void CancelTraining()
        {
            // Marks the run both finished and invalid, which stops the heartbeat loop and makes
            // TrainingProgressFor report Failed for it; ProgressSyncError is not set on this path.
            if (liveTraining != null) { liveTraining.finished = true; liveTraining.invalid = true; }
        }

        /// <summary>Called when a match has resolved: uploads the result if the live connection for that match still holds.</summary>
        public void CompleteTraining(BrineTix.Core.TrainingReplay replay, string owner)
        {
            // One last reachability check keeps the result from acting on a connection that is already gone.
            CheckTrainingConnection();
            LiveTraining run = liveTraining;
            // Uploads only a connected, acknowledged, unfinished run whose id matches the replay
            // and whose owner matches the one passed in; anything else is dropped silently.
            if (!TrainingConnected(run) || !run.acknowledged || run.finished || run.id != (replay != null ? replay.id : null) || owner != run.owner) return;
            // Set before the upload starts, so the heartbeat loop ends and a second
            // CompleteTraining call for the same run is refused.
            run.finished = true;
            StartCoroutine(UploadLiveTraining(run, replay));
        }

        // A failed upload is not retried; the player is told the result did not count.
        private IEnumerator UploadLiveTraining(LiveTraining run, BrineTix.Core.TrainingReplay replay)
        {
            long status = 0;
            string error = "";
            string body = "";
            // The callback keeps status, raw body and any error text from the reply.
            yield return Http("/api/profile/training", replay, delegate(string reply, long reported) { status = reported; body = reply; error = Parse<AccountReply>(reply)?.error; });
            // The reply is dropped when another training has started or the local identity changed
            // while the upload ran.
            if (run != liveTraining || run.owner != TrainingOwner) yield break;
            NoteTrainingReply(run.id, status, body);
            // Success clears the error; otherwise the server's error text or a no-resubmission
            // message is shown.
            ProgressSyncError = status == 200 ? "" : error ?? "Результат тренировки не засчитан. Повторной отправки не будет.";
            // A refetch runs only on success and only when no other mutation holds Busy; Busy is
            // held for the duration so other mutations are refused meanwhile.
            if (status == 200 && Ready && !Busy)
            {
                Busy = true;
                yield return Bootstrap();
                Busy = false;
            }
            if (Changed != null) Changed();
        }
        public void EquipAppearance(BrineTix.Core.ProfileAppearance appearance, Action<string> complete)
        {
            // Unlike the loaders, complete is invoked without a null check here and in the other
            // mutations, so callers must pass one.
            if (!Ready || Busy) { complete("Дождитесь соединения с сервером."); return; }
            StartCoroutine(ProfileMutation("/api/profile/appearance", appearance, complete));
        }

        public void EquipEmotes(string[] slots, Action<string> complete)
        {
            if (!Ready || Busy) { complete("Дождитесь соединения с сервером."); return; }
            // Slots are checked locally with ValidEmotes before anything is sent; the message asks
            // for up to four different emotes.
            if (!BrineTix.Core.ProfileCatalog.ValidEmotes(slots)) { complete("Выберите до четырёх разных эмоций."); return; }
            BrineTix.Core.EmoteLoadout loadout = new BrineTix.Core.EmoteLoadout();
            // Array.Clone gives the request its own array, so later edits to the caller's array do
            // not change what is sent.
            loadout.slots = (string[])slots.Clone();
            StartCoroutine(ProfileMutation("/api/profile/emotes", loadout, complete));
        }

        public void RenameProfile(string nickname, string requestId, Action<string> complete)
        {
            if (!Ready || Busy) { complete("Дождитесь соединения с сервером."); return; }
            // The caller supplies requestId alongside the nickname.
            StartCoroutine(ProfileMutation("/api/profile/rename", new RenameRequest { nickname = nickname, requestId = requestId }, complete));
        }

        private IEnumerator ProfileMutation(string path, object payload, Action<string> complete)
        {
            // Busy is raised and announced before the request, so guarded calls refuse to start
            // while this runs.
            Busy = true; if (Changed != null) Changed();
            long status = 0; string error = "";
            yield return Http(path, payload, delegate(string body, long code) { status = code; error = Parse<AccountReply>(body)?.error; });
            // The account is refetched only on success; a failure leaves the snapshot as it was.
            if (status == 200) yield return Bootstrap();
            Busy = false;
            // Pushes nextProbe 20 seconds of unscaled time into the future.
            nextProbe = Time.unscaledTime + 20f;
            if (Changed != null) Changed();
            // Reports the server's error text, or a no-response message when none was parsed.
            complete(status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        /// <summary>
        /// Full quest state, null until LoadQuests succeeds or a quest reply carries one.
        /// </summary>
        public BrineTix.Core.QuestState Quests { get; private set; }
        public bool QuestsLoading { get; private set; }
        /// <summary>
        /// The summary comes from the bootstrap and is rewritten by ApplyQuests whenever a full
        /// quest state arrives.
        /// </summary>
        public BrineTix.Core.QuestSummary QuestSummary { get { return Snapshot != null ? Snapshot.quests : null; } }

        public void LoadQuests(Action<string> complete = null)
        {
            if (!Ready) { if (complete != null) complete("Дождитесь соединения с сервером."); return; }
            // Unlike LoadGuardianLadder, a call during a running load returns without invoking
            // complete.
            if (QuestsLoading) return;
            StartCoroutine(LoadQuestsRoutine(complete));
        }

        private void ApplyQuests(BrineTix.Core.QuestState state)
        {
            // Quests is stored even without a snapshot; only the summary and battle pass need one.
            Quests = state;
            if (Snapshot == null) return;
            Snapshot.quests = BrineTix.Core.QuestRules.Summary(state);
            // The battle pass is replaced only when the quest state carries a pass with a
            // non-empty status.
            if (state.pass != null && !string.IsNullOrEmpty(state.pass.status)) Snapshot.battlePass = state.pass;
        }

        private IEnumerator LoadQuestsRoutine(Action<string> complete)
        {
            // Same shape as GuardianRequest: flag, one request, store on success or pick an error
            // message, then Changed and the callback.
            QuestsLoading = true;
            BrineTix.Core.QuestState state = null;
            long status = 0;
            string error = null;
            yield return Http("/api/quests", null, delegate(string body, long code)
            {
                status = code;
                if (code == 200) state = Parse<BrineTix.Core.QuestState>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            QuestsLoading = false;
            // Unlike the ladder read, any parsed 200 state is accepted.
            if (status == 200 && state != null)
            {
                ApplyQuests(state);
                QuestsError = "";
            }
            else
            {
                // Same precedence as the ladder: server text, then the 404 message about an
                // outdated server, then the generic connection message.
                QuestsError = error ?? (status == 404 ? "Сервер ещё не обновлён: задания появятся после перезапуска сервера с новой сборкой." : "Не удалось загрузить задания. Проверьте соединение.");
            }
            if (Changed != null) Changed();
            if (complete != null) complete(status == 200 ? null : QuestsError);
        }

        public void ClaimQuest(BrineTix.Core.QuestView quest, Action<BrineTix.Core.QuestReply, string> complete)
        {
            // A loaded quest state is required because its version is sent with the claim.
            if (!Ready || Busy || Quests == null || quest == null) { complete(null, "Дождитесь соединения с сервером."); return; }
            QuestClaimRequest request = new QuestClaimRequest();
            // Sends the kind and id of the quest shown together with the version of the loaded
            // state.
            request.kind = quest.kind; request.questId = quest.id; request.version = Quests.version;
            StartCoroutine(QuestMutation("/api/quests/claim", request, complete));
        }

        public void ClaimQuestNorm(Action<BrineTix.Core.QuestReply, string> complete)
        {
            // The norm claim carries only the version of the loaded state.
            if (!Ready || Busy || Quests == null) { complete(null, "Дождитесь соединения с сервером."); return; }
            QuestNormRequest request = new QuestNormRequest();
            request.version = Quests.version;
            StartCoroutine(QuestMutation("/api/quests/norm", request, complete));
        }

        private IEnumerator QuestMutation(string path, object payload, Action<BrineTix.Core.QuestReply, string> complete)
        {
            Busy = true;
            if (Changed != null) Changed();
            BrineTix.Core.QuestReply reply = null;
            string error = null;
            long status = 0;
            // At most two requests, and a retry only after no status or a 5xx; for example, 503
            // then 200 makes two calls, while a 409 stops after one.
            for (int attempt = 0; attempt < 2 && status != 200 && (status == 0 || status >= 500); attempt++)
            {
                yield return Http(path, payload, delegate(string body, long code)
                {
                    status = code;
                    if (code == 200) reply = Parse<BrineTix.Core.QuestReply>(body);
                    else error = Parse<AccountReply>(body)?.error;
                });
            }
            // A parsed reply patches quests, progress and both balances from the reply instead of
            // refetching the whole account.
            if (status == 200 && reply != null)
            {
                if (reply.quests != null) ApplyQuests(reply.quests);
                if (Snapshot != null)
                {
                    if (reply.progress != null) Snapshot.progress = reply.progress;
                    // Coins and crystals are overwritten with the reply's values, not adjusted.
                    if (Snapshot.profile != null) { Snapshot.profile.coins = reply.coins; Snapshot.profile.crystals = reply.crystals; }
                }
            }
            else if (status == 200) yield return Bootstrap();
            // A 200 whose body did not parse falls back to a full Bootstrap refetch just above,
            // before Busy is cleared here.
            Busy = false;
            nextProbe = Time.unscaledTime + 20f;
            // On 409 or 400 the quest list is reloaded after Busy is released, so the next attempt
            // uses a fresh version; this reload has no callback of its own.
            if (status == 409 || status == 400) yield return LoadQuestsRoutine(null);
            if (Changed != null) Changed();
            // The reply is passed only on success; otherwise null with the error text.
            complete(status == 200 ? reply : null, status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        /// <summary>
        /// Read straight from the bootstrap; null when there is no snapshot.
        /// </summary>
        public BrineTix.Core.SeasonSummary Season { get { return Snapshot != null ? Snapshot.season : null; } }

        private static void RegisterSeasonTitles()
        {
            // Reads the Seasons text asset from Resources; a missing asset logs a warning and
            // registers nothing.
            TextAsset asset = Resources.Load<TextAsset>("Seasons");
            if (asset == null) { Debug.LogWarning("Seasons.json не найден: сезонные титулы без названий."); return; }
            // Malformed JSON raises ArgumentException, which is logged as an error, leaving season
            // titles without names.
            try { BrineTix.Core.SeasonRules.RegisterTitles(JsonUtility.FromJson<BrineTix.Core.SeasonDocument>(asset.text)); }
            catch (ArgumentException error) { Debug.LogError("Seasons.json не прочитан: " + error.Message); }
        }

        /// <summary>Claims one season's reward. The server owns that decision, so this refetches the account afterwards as the
        /// quest claims do.</summary>
        public void ClaimSeason(int season, Action<BrineTix.Core.SeasonReply, string> complete)
        {
            // Not Ready or Busy answers at once with the wait message and a null reply.
            if (!Ready || Busy) { complete(null, "Дождитесь соединения с сервером."); return; }
            StartCoroutine(ClaimSeasonRoutine(season, complete));
        }

        private IEnumerator ClaimSeasonRoutine(int season, Action<BrineTix.Core.SeasonReply, string> complete)
        {
            Busy = true; if (Changed != null) Changed();
            BrineTix.Core.SeasonReply reply = null;
            string error = null;
            long status = 0;
            // Same two-attempt retry rule as quest claims: only no status or a 5xx is retried.
            for (int attempt = 0; attempt < 2 && status != 200 && (status == 0 || status >= 500); attempt++)
            {
                yield return Http("/api/season/claim", new SeasonRequest { season = season }, delegate(string body, long code)
                {
                    status = code;
                    if (code == 200) reply = Parse<BrineTix.Core.SeasonReply>(body);
                    else error = Parse<AccountReply>(body)?.error;
                });
            }
            // A parsed success patches progress and balances immediately; the Bootstrap after this
            // runs in every case and overwrites them with the server's account.
            if (status == 200 && reply != null && Snapshot != null)
            {
                if (reply.progress != null) Snapshot.progress = reply.progress;
                if (Snapshot.profile != null) { Snapshot.profile.coins = reply.coins; Snapshot.profile.crystals = reply.crystals; }
            }
            // Refetch whatever happened, so this client shows the server's truth.
            yield return Bootstrap();
            // Busy was held across the refetch, so no other mutation can start until the account
            // has been reloaded.
            Busy = false;
            nextProbe = Time.unscaledTime + 20f;
            if (Changed != null) Changed();
            // As with quests, the reply goes to the caller only on a 200.
            complete(status == 200 ? reply : null, status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        /// <summary>Closes the entrance animation for the given season. Best effort: the reply is not awaited.</summary>
        public void MarkSeasonSeen(int season)
        {
            // Clears the entrance flag when the displayed season is at or below the given one; a
            // later season's entrance stays pending.
            if (Snapshot != null && Snapshot.season != null && Snapshot.season.show <= season) Snapshot.season.show = 0;
            // Marks every inactive season numbered at or below the given one as seen locally,
            // active seasons excepted.
            if (Snapshot != null && Snapshot.progress != null && Snapshot.progress.seasons != null)
                foreach (BrineTix.Core.ProfileSeason entry in Snapshot.progress.seasons)
                    if (!entry.active && entry.number <= season) entry.seen = true;
            // The local marks above apply even offline; only the server notice needs a connection.
            if (!Ready) return;
            // The callback ignores the reply, and the request neither sets Busy nor fires Changed.
            StartCoroutine(Http("/api/season/seen", new SeasonRequest { season = season }, delegate(string body, long code) { }));
        }

        /// <summary>
        /// Shop state, null until LoadShop succeeds.
        /// </summary>
        public BrineTix.Core.ShopState Shop { get; private set; }
        public bool ShopLoading { get; private set; }

        public void LoadShop(Action<string> complete = null)
        {
            if (!Ready) { if (complete != null) complete("Дождитесь соединения с сервером."); return; }
            // A call while the shop is loading returns without invoking complete, as with quests.
            if (ShopLoading) return;
            StartCoroutine(LoadShopRoutine(complete));
        }

        private IEnumerator LoadShopRoutine(Action<string> complete = null)
        {
            // Same load pattern as the quest and ladder reads.
            ShopLoading = true;
            BrineTix.Core.ShopState state = null;
            long status = 0;
            string error = null;
            yield return Http("/api/shop", null, delegate(string body, long code)
            {
                status = code;
                if (code == 200) state = Parse<BrineTix.Core.ShopState>(body);
                else error = Parse<AccountReply>(body)?.error;
            });
            ShopLoading = false;
            if (status == 200 && state != null)
            {
                Shop = state;
                ShopError = "";
                // The shop reply also carries balances, which overwrite the snapshot's coins and
                // crystals.
                if (Snapshot != null && Snapshot.profile != null) { Snapshot.profile.coins = state.coins; Snapshot.profile.crystals = state.crystals; }
            }
            else
            {
                // Server text first, then the 404 message, then the connection message.
                ShopError = error ?? (status == 404 ? "Сервер ещё не обновлён: магазин появится после перезапуска сервера с новой сборкой." : "Не удалось загрузить магазин. Проверьте соединение.");
            }
            if (Changed != null) Changed();
            if (complete != null) complete(status == 200 ? null : ShopError);
        }

        // One request id per attempted purchase, so a retried buy does not charge twice when the first answer was lost.
        private static string PendingId(ref PendingShopRequest pending, string key)
        {
            // Keeps the same request id while the key stays the same and makes a new Guid when it
            // changes; for example, buying offer "a" with quantity 2 twice reuses one id, but
            // switching to quantity 3 gets a new one.
            if (pending == null || pending.key != key) { pending = new PendingShopRequest(); pending.key = key; pending.requestId = Guid.NewGuid().ToString(); }
            return pending.requestId;
        }

        public void BuyShopItem(BrineTix.Core.ShopOffer offer, int quantity, Action<BrineTix.Core.ShopReply, string> complete)
        {
            if (!Ready || Busy || Shop == null || offer == null) { complete(null, "Дождитесь соединения с сервером."); return; }
            // The key is the offer id and quantity joined by "|"; BuyShopItem hands ShopMutation a
            // delegate that drops pendingBuy.
            string requestId = PendingId(ref pendingBuy, offer.id + "|" + quantity);
            BrineTix.Core.ShopOffer shown = Shop.offers.Find(delegate(BrineTix.Core.ShopOffer o) { return o.id == offer.id; });
            // The used count and the day|week period are captured before the request so the check
            // below can tell whether this purchase landed.
            int usedBefore = shown != null ? shown.used : 0;
            string periodBefore = Shop.serverDay + "|" + Shop.week;
            ShopBuyRequest request = new ShopBuyRequest();
            request.itemId = offer.id;
            request.quantity = quantity;
            // The price on screen.
            request.expectedPrice = offer.price;
            // The arena on screen.
            request.arena = offer.arena;
            // The reused request id and the version of the loaded shop go out with the on-screen
            // price and arena.
            request.requestId = requestId;
            // Shop.version comes from the last shop load.
            request.version = Shop.version;
            StartCoroutine(ShopMutation("/api/shop/buy", request, delegate() { pendingBuy = null; }, delegate()
            {
                // Reports whether the current Shop already reflects this purchase; a vanished
                // offer counts as not bought.
                BrineTix.Core.ShopOffer now = Shop != null ? Shop.offers.Find(delegate(BrineTix.Core.ShopOffer o) { return o.id == offer.id; }) : null;
                if (now == null) return false;
                // A chest stock refreshes every day and every week, so the count is only compared within the same period.
                if (offer.kind == EventChest) return Shop.serverDay + "|" + Shop.week == periodBefore && now.used >= usedBefore + quantity;
                // Non-chest offers count as bought once the offer shows as owned; for chests,
                // usedBefore 1 and quantity 2 need now.used of at least 3 within the same day and
                // week.
                return now.owned;
            }, complete));
        }

        public void ExchangeCrystals(int packs, Action<BrineTix.Core.ShopReply, string> complete)
        {
            if (!Ready || Busy || Shop == null) { complete(null, "Дождитесь соединения с сервером."); return; }
            // The pack count alone is the key, so retrying the same number of packs reuses the
            // request id.
            string requestId = PendingId(ref pendingExchange, packs.ToString());
            long crystalsBefore = Snapshot != null && Snapshot.profile != null ? Snapshot.profile.crystals : 0;
            long coinsBefore = Snapshot != null && Snapshot.profile != null ? Snapshot.profile.coins : 0;
            // Cost and gain are the exchange rate times packs, 0 when the shop has no exchange
            // block; for example, a 10-crystal to 1000-coin rate with 3 packs gives pay 30 and get
            // 3000.
            long pay = (Shop.exchange != null ? Shop.exchange.crystals : 0) * packs;
            long get = (Shop.exchange != null ? Shop.exchange.coins : 0) * packs;
            ShopExchangeRequest request = new ShopExchangeRequest();
            request.packs = packs;
            request.requestId = requestId;
            request.version = Shop.version;
            StartCoroutine(ShopMutation("/api/shop/exchange", request, delegate() { pendingExchange = null; }, delegate()
            {
                // Counts as done only when crystals fell by at least pay and coins rose by at
                // least get; a zero pay never counts.
                return pay > 0 && Snapshot != null && Snapshot.profile != null && Snapshot.profile.crystals <= crystalsBefore - pay && Snapshot.profile.coins >= coinsBefore + get;
            }, complete));
        }
    }
}
