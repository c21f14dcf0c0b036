/*
 * Keeps the game balance in step with the server: CheckBalance compares the server's rules key and
 * version, RequestBalance starts DownloadBalance, which takes a validated snapshot from the disk
 * cache or the server, and TickBalance applies it only when BalanceSafeMoment allows, then stores
 * its hash so LoadCachedBalance restores it on the next launch. Maintenance info from each check
 * is saved to PlayerPrefs the same way. Achievements and the battle pass share one pattern: a load
 * coroutine guarded by a loading flag, and claim coroutines that set Busy, retry once on no answer
 * or a 5xx, merge the reply into Snapshot and reload after a conflict. The chat dialog list is
 * fetched under a shared quiet period after a 429 and dropped if the friends session changed
 * during the request. Results are announced through the Changed or ChatChanged events.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Клиент аккаунта и серверного прогресса.
    /// Счета — истина сервера, здесь только то, что есть на устройстве: сеанс,
    /// версия API и балансовые файлы.
    /// </summary>
    public sealed partial class AccountClient : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key holding the hash of the last applied balance. TickBalance writes it and
        /// LoadCachedBalance reads it on startup.
        /// </summary>
        private const string ActiveBalanceKey = "rg.balance.active";
        /// <summary>
        /// PlayerPrefs key holding the balance version whose patch notes were marked seen.
        /// </summary>
        private const string SeenNotesKey = "rg.balance.notes.seen";
        /// <summary>
        /// PlayerPrefs key holding the last maintenance info as JSON, so a launch without a server
        /// answer still knows about it.
        /// </summary>
        private const string MaintenanceKey = "rg.maintenance.last";

        /// <summary>Баланс применяется, только когда эта проверка разрешает.</summary>
        public System.Func<bool> BalanceSafeMoment;

        /// <summary>
        /// Downloaded and validated snapshot waiting for TickBalance. It is applied only while its
        /// version still equals BalanceTarget, and it is cleared once applied.
        /// </summary>
        private Balance.Snapshot pendingBalance;
        /// <summary>
        /// True while a DownloadBalance coroutine runs. It stops RequestBalance from starting a
        /// second download for the same target and makes RetryBalance reconnect instead.
        /// </summary>
        private bool balanceDownloading;

        /// <summary>Статус текущего обновления баланса.</summary>
        public bool BalanceFailed { get; private set; }
        /// <summary>
        /// An empty BalanceTarget means no update is wanted. Any set target counts as loading until
        /// the attempt is marked failed.
        /// </summary>
        public bool BalanceLoading => BalanceTarget != "" && !BalanceFailed;
        /// <summary>
        /// Worked out on each read from the stored maintenance info and the server clock, not the
        /// device clock.
        /// </summary>
        public MaintenancePhase MaintenancePhase =>
            MaintenanceRules.Phase(Maintenance, ServerNow.UtcDateTime);
        /// <summary>Новый баланс применён.</summary>
        public event System.Action BalanceApplied;

        /// <summary>
        /// Cache folder for balance snapshots and their notes, both named by the balance hash.
        /// </summary>
        private static string BalanceFolder =>
            System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "balance");

        /// <summary>
        /// Example: hash "ab…" gives "&lt;persistentDataPath&gt;/balance/ab….bytes".
        /// </summary>
        private static string BalanceFile(string hash) =>
            System.IO.Path.Combine(BalanceFolder, hash + ".bytes");

        private static string NotesFile(string hash) =>
            System.IO.Path.Combine(BalanceFolder, hash + ".notes.json");

        /// <summary>
        /// Accepts exactly 64 characters, each a digit or a lowercase a–f, so uppercase hex fails.
        /// Because only these characters pass, a checked value is safe to use as a file name and as
        /// a URL path segment.
        /// </summary>
        private static bool Hash(string value) =>
            value != null && value.Length == 64 && System.Linq.Enumerable.All(value, c =>
                (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        /// <summary>Активный баланс с диска, если он отличается от встроенного в сборку.</summary>
        private void LoadCachedBalance()
        {
            // Restores the saved maintenance info first, even when no cached balance exists.
            // Malformed JSON throws ArgumentException and falls back to empty info.
            try
            {
                Maintenance = UnityEngine.JsonUtility.FromJson<MaintenanceInfo>(
                    UnityEngine.PlayerPrefs.GetString(MaintenanceKey, "")) ?? new MaintenanceInfo();
            }
            catch (System.ArgumentException)
            {
                Maintenance = new MaintenanceInfo();
            }
            // The stored hash is ignored if it is malformed or equals the balance already active,
            // since there is nothing to load in either case.
            var active = UnityEngine.PlayerPrefs.GetString(ActiveBalanceKey, "");
            if (!Hash(active) || active == Balance.Version) return;
            // A missing file and a rejected file both give null here.
            var snapshot = ReadBalance(active, ReadFile(BalanceFile(active)));
            if (snapshot != null)
            {
                Balance.Configure(snapshot);
                // Substring(0, 12) cannot throw, because Hash already guaranteed 64 characters.
                UnityEngine.Debug.Log("[Balance] cached balance " + active.Substring(0, 12));
            }
            else
            {
                // Forgets a cached balance that failed validation, so the next launch starts from
                // the built-in balance and does not retry the bad file.
                UnityEngine.PlayerPrefs.DeleteKey(ActiveBalanceKey);
            }
        }

        /// <summary>
        /// Returns null for a missing file and for IO or permission errors. Callers treat null as
        /// "not cached", which leads to a fresh download.
        /// </summary>
        private static byte[] ReadFile(string path)
        {
            try
            {
                return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
            }
            catch (System.Exception error) when (error is System.IO.IOException ||
                                                 error is System.UnauthorizedAccessException)
            {
                // Файл повреждён или закрыт: считаем отсутствующим, качаем заново.
                return null;
            }
        }

        /// <summary>
        /// Decodes the bytes, then rejects the snapshot when its version is not the requested hash,
        /// when its rulesKey differs from the built-in assets (or no built-in assets exist), or
        /// when any hero has no local model. Each rejection is logged and returns null. Null bytes
        /// return null with no log.
        /// </summary>
        private static Balance.Snapshot ReadBalance(string hash, byte[] bytes)
        {
            if (bytes == null) return null;
            try
            {
                var snapshot = Balance.Snapshot.Build(BalanceBinary.Decode(bytes));
                var builtIn = BalanceAssetLibrary.BuiltIn;
                if (snapshot.version != hash)
                    throw new System.IO.InvalidDataException(
                        "хэш " + snapshot.version + " вместо " + hash);
                if (builtIn == null || snapshot.rulesKey != builtIn.rulesKey)
                    throw new System.IO.InvalidDataException("другая структура (rulesKey)");
                // Example: if the snapshot lists hero "x" and BalanceAssetLibrary.Find("x") is
                // null, the whole snapshot is refused, because the client could not display that
                // hero.
                var missing = System.Linq.Enumerable.FirstOrDefault(snapshot.data.heroes,
                    h => BalanceAssetLibrary.Find(h.id) == null);
                if (missing != null) throw new System.IO.InvalidDataException(
                    "нет локальной модели героя " + missing.id);
                return snapshot;
            }
            catch (System.Exception error) when (error is System.IO.InvalidDataException ||
                                                 error is System.ArgumentException ||
                                                 error is System.IO.EndOfStreamException ||
                                                 error is System.IO.IOException)
            {
                // Logs at most the first 12 characters of the hash, so a shorter hash cannot make
                // Substring throw.
                UnityEngine.Debug.LogWarning("[Balance] " + hash.Substring(0,
                    System.Math.Min(12, hash.Length)) + " rejected: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Сверяет баланс сервера с локальным: другая структура правил требует
        /// обновления клиента, другая версия — загрузки файла баланса.
        /// </summary>
        private BalanceCheck CheckBalance(string rulesKey, string version,
            MaintenanceInfo maintenance)
        {
            // Maintenance is recorded before any balance decision, so every server check refreshes
            // it whatever the balance outcome.
            NoteMaintenance(maintenance);
            // The local rules key comes from the built-in assets and falls back to
            // Balance.RulesKey when none are loaded.
            var local = BalanceAssetLibrary.BuiltIn?.rulesKey ?? Balance.RulesKey;
            if (string.IsNullOrEmpty(rulesKey))
            {
                // Ответ без ключа правил: в ногу, только если версия та же, что у этой сборки.
                return version == Balance.Version ? BalanceCheck.InStep : BalanceCheck.UpdateRequired;
            }
            // A different rules key means this build cannot read the server's balance format, so
            // only a client update helps.
            if (rulesKey != local) return BalanceCheck.UpdateRequired;
            if (version == Balance.Version)
            {
                if (BalanceTarget != "")
                {
                    // Dropping the target also leaves any pendingBalance unused, because
                    // TickBalance applies a snapshot only when it matches BalanceTarget.
                    BalanceTarget = "";
                    BalanceFailed = false;
                }
                return BalanceCheck.InStep;
            }
            // With a matching rules key, an empty server version is accepted as in step.
            if (string.IsNullOrEmpty(version)) return BalanceCheck.InStep;
            // Example: rulesKey matches, server version "9f…" differs from Balance.Version "3a…",
            // so the download of "9f…" starts and the caller gets Pending.
            RequestBalance(version);
            return BalanceCheck.Pending;
        }

        private void NoteMaintenance(MaintenanceInfo info)
        {
            // A null reply is treated as empty maintenance info, so the comparison below never
            // dereferences null.
            if (info == null) info = new MaintenanceInfo();
            if (info.startsAt == Maintenance.startsAt && info.endsAt == Maintenance.endsAt &&
                info.closesAt == Maintenance.closesAt && info.ended == Maintenance.ended)
            {
                // Unchanged info is not written again, which avoids a PlayerPrefs save on every
                // check.
                return;
            }
            Maintenance = info;
            // Новый запуск должен показать окно, даже если вход прошёл офлайн.
            UnityEngine.PlayerPrefs.SetString(MaintenanceKey, UnityEngine.JsonUtility.ToJson(info));
            // Saved at once so the maintenance window survives a crash or a kill before the next
            // normal save.
            UnityEngine.PlayerPrefs.Save();
        }

        public void RequestBalance(string version)
        {
            // Ignores malformed hashes and the balance already active.
            if (!Hash(version) || version == Balance.Version) return;
            // Does not restart when the same target is already downloading, is waiting to be
            // applied, or has failed. A failed target restarts only through RetryBalance.
            if (BalanceTarget == version && (balanceDownloading || pendingBalance != null ||
                                             BalanceFailed)) return;
            BalanceTarget = version;
            BalanceFailed = false;
            // Clearing Ready holds back actions that require it, such as LoadAchievements and the
            // claim methods, until the new balance is in place.
            Ready = false;
            Status = "Загружаем обновление баланса…";
            StartCoroutine(DownloadBalance(version));
        }

        /// <summary>Повтор загрузки баланса; без цели или во время загрузки — переподключение.</summary>
        public void RetryBalance()
        {
            // Without a target there is no balance to fetch, and a running download must not be
            // doubled, so a reconnect is done instead.
            if (BalanceTarget == "" || balanceDownloading)
            {
                Reconnect();
                return;
            }
            BalanceFailed = false;
            Status = "Загружаем обновление баланса…";
            Changed?.Invoke();
            StartCoroutine(DownloadBalance(BalanceTarget));
        }

        /// <summary>
        /// Uses the disk cache when it holds a valid snapshot. Otherwise it downloads, validates
        /// and caches the balance, then fetches patch notes once if absent. The result is kept only
        /// if the target has not changed meanwhile.
        /// </summary>
        private System.Collections.IEnumerator DownloadBalance(string version)
        {
            balanceDownloading = true;
            Changed?.Invoke();
            // A cached file that fails validation counts as missing and is downloaded again.
            var snapshot = ReadBalance(version, ReadFile(BalanceFile(version)));
            if (snapshot == null)
            {
                byte[] bytes = null;
                using (var request = UnityEngine.Networking.UnityWebRequest.Get(
                           Endpoint + "/api/balance/" + version))
                {
                    // 30 s timeout with redirects refused. Only a successful request with status
                    // 200 provides bytes; anything else leaves bytes null, and ReadBalance rejects
                    // that.
                    request.timeout = 30;
                    request.redirectLimit = 0;
                    yield return request.SendWebRequest();
                    if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success &&
                        request.responseCode == 200) bytes = request.downloadHandler.data;
                }
                snapshot = ReadBalance(version, bytes);
                // Only bytes that passed validation are cached, so a corrupt download never lands
                // on disk under the hash name.
                if (snapshot != null) Save(BalanceFile(version), bytes);
            }
            // Заметки не блокируют баланс: их нет — просто нечего показывать.
            if (!System.IO.File.Exists(NotesFile(version)))
            {
                using var request = UnityEngine.Networking.UnityWebRequest.Get(
                    Endpoint + "/api/balance/" + version + "/notes");
                // Shorter timeout than the balance. A failed notes request is ignored and is tried
                // again on the next download of this version, because the file still does not
                // exist.
                request.timeout = 15;
                request.redirectLimit = 0;
                yield return request.SendWebRequest();
                if (request.result == UnityEngine.Networking.UnityWebRequest.Result.Success &&
                    request.responseCode == 200)
                {
                    Save(NotesFile(version),
                        System.Text.Encoding.UTF8.GetBytes(request.downloadHandler.text));
                }
            }
            // The flag is cleared before the target check, so a result dropped below still frees
            // RetryBalance and RequestBalance.
            balanceDownloading = false;
            // If CheckBalance cleared the target or another version was requested during the
            // download, this result is discarded without any state change.
            if (BalanceTarget != version) yield break;
            if (snapshot == null)
            {
                // A failed state stays until RetryBalance, because RequestBalance will not restart
                // a failed target on its own.
                BalanceFailed = true;
                Ready = false;
                Status = "Не удалось загрузить баланс";
                Changed?.Invoke();
                yield break;
            }
            // Application is left to TickBalance, which waits for a safe moment.
            pendingBalance = snapshot;
            Changed?.Invoke();
        }

        /// <summary>
        /// Writes to a ".tmp" file and then moves it into place, so the final name never holds a
        /// half-written file. IO and permission errors are logged and the cache is simply skipped.
        /// </summary>
        private static void Save(string path, byte[] bytes)
        {
            try
            {
                System.IO.Directory.CreateDirectory(BalanceFolder);
                var temp = path + ".tmp";
                System.IO.File.WriteAllBytes(temp, bytes);
                // File.Move does not overwrite an existing target, so the old file is deleted
                // first.
                if (System.IO.File.Exists(path)) System.IO.File.Delete(path);
                System.IO.File.Move(temp, path);
            }
            catch (System.Exception error) when (error is System.IO.IOException ||
                                                 error is System.UnauthorizedAccessException)
            {
                // Кэш не обязателен: качнём заново при следующем входе.
                UnityEngine.Debug.LogWarning("[Balance] cache not written: " + error.Message);
            }
        }

        /// <summary>Применяет скачанный баланс, когда момент безопасен.</summary>
        private void TickBalance()
        {
            // Runs repeatedly. It does nothing until a downloaded snapshot exists that still
            // matches the wanted version.
            if (pendingBalance == null || BalanceTarget != pendingBalance.version) return;
            // With no check set, any moment counts as safe.
            if (BalanceSafeMoment != null && !BalanceSafeMoment()) return;
            var next = pendingBalance;
            // Pending is cleared before Configure, so the same snapshot is never applied twice.
            pendingBalance = null;
            Balance.Configure(next);
            BalanceTarget = "";
            BalanceFailed = false;
            // Saving the hash lets LoadCachedBalance restore this balance on the next launch
            // instead of the built-in one.
            UnityEngine.PlayerPrefs.SetString(ActiveBalanceKey, next.version);
            UnityEngine.PlayerPrefs.Save();
            // Pruning runs after the new hash is stored, so the active file is always kept.
            PruneBalances(next.version);
            UnityEngine.Debug.Log("[Balance] applied " + next.version.Substring(0, 12));
            try
            {
                BalanceApplied?.Invoke();
            }
            catch (System.Exception error)
            {
                // Подписчик не должен ломать применение: баланс уже применён и сохранён.
                UnityEngine.Debug.LogException(error);
            }
            // Zeroing both timers makes the next probe and health check due at once under the new
            // balance.
            nextProbe = 0;
            nextHealth = 0;
            Changed?.Invoke();
        }

        /// <summary>
        /// Keeps the three most recently written ".bytes" files plus the one named keep, and
        /// deletes every older file together with its notes. Example: with five files, the two
        /// oldest go, unless one of them is keep.
        /// </summary>
        private static void PruneBalances(string keep)
        {
            try
            {
                if (!System.IO.Directory.Exists(BalanceFolder)) return;
                foreach (var file in new System.IO.DirectoryInfo(BalanceFolder).GetFiles("*.bytes")
                             .OrderByDescending(f => f.LastWriteTimeUtc).Skip(3))
                {
                    var name = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                    // The active balance survives even if it is older than the three newest files.
                    if (name == keep) continue;
                    file.Delete();
                    var notes = new System.IO.FileInfo(NotesFile(name));
                    if (notes.Exists) notes.Delete();
                }
            }
            catch (System.Exception error) when (error is System.IO.IOException ||
                                                 error is System.UnauthorizedAccessException)
            {
                // Лишний файл останется до следующей очистки.
            }
        }

        /// <summary>Заметки активного баланса.</summary>
        public BalanceNotes ActiveNotes
        {
            get
            {
                // Reads the disk on every access, keyed by the active balance version.
                var bytes = ReadFile(NotesFile(Balance.Version));
                if (bytes == null) return null;
                try
                {
                    var notes = UnityEngine.JsonUtility.FromJson<BalanceNotes>(
                        System.Text.Encoding.UTF8.GetString(bytes));
                    // Notes without entries count as absent, so an empty file never triggers the
                    // "unseen" state.
                    return notes?.notes != null && notes.notes.Length > 0 ? notes : null;
                }
                catch (System.ArgumentException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// True only when the active version's notes were not yet marked seen and non-empty notes
        /// exist. Applying a new balance makes it true again once that version has notes.
        /// </summary>
        public bool PatchNotesUnseen =>
            UnityEngine.PlayerPrefs.GetString(SeenNotesKey, "") != Balance.Version &&
            ActiveNotes != null;

        public void MarkPatchNotesSeen()
        {
            UnityEngine.PlayerPrefs.SetString(SeenNotesKey, Balance.Version);
            UnityEngine.PlayerPrefs.Save();
        }

        /// <summary>Идёт технический перерыв.</summary>
        public bool InMaintenance => MaintenancePhase == MaintenancePhase.Active;

        /// <summary>
        /// Returns null for an empty body or malformed JSON, so callers need only one null check.
        /// </summary>
        private static HealthVersions Versions(string body)
        {
            try
            {
                return string.IsNullOrEmpty(body) ? null : UnityEngine.JsonUtility.FromJson<HealthVersions>(body);
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }

        // Достижения за единое серверное состояние профиля.

        public AchievementState Achievements { get; private set; }
        /// <summary>
        /// Guards against parallel loads. While it is true, LoadAchievements returns without
        /// calling its callback.
        /// </summary>
        public bool AchievementsLoading { get; private set; }
        /// <summary>
        /// Both summaries come from the profile snapshot and are null until one exists.
        /// </summary>
        public AchievementSummary AchievementSummary => Snapshot?.achievements;
        public RankCheckSummary RankCheck => Snapshot?.rankCheck;

        public void LoadAchievements(Action<string> complete = null)
        {
            if (!Ready)
            {
                complete?.Invoke("Дождитесь соединения с сервером.");
                return;
            }
            // A second request during a load is dropped, and its complete callback is never
            // called.
            if (AchievementsLoading) return;
            StartCoroutine(LoadAchievementsRoutine(complete));
        }

        /// <summary>
        /// Also refreshes the summary stored in Snapshot, so views that read AchievementSummary
        /// match the full state.
        /// </summary>
        private void ApplyAchievements(AchievementState state)
        {
            Achievements = state;
            if (Snapshot != null) Snapshot.achievements = AchievementRules.Summary(state);
        }

        private IEnumerator LoadAchievementsRoutine(Action<string> complete)
        {
            AchievementsLoading = true;
            AchievementState state = null;
            long status = 0;
            string error = null;
            // Http is given no payload. On 200 the body is parsed as the state, otherwise as an
            // error reply whose error text is kept.
            yield return Http("/api/achievements", null, (body, code) =>
            {
                status = code;
                if (code == 200) state = Parse<AchievementState>(body);
                else
                {
                    var reply = Parse<AccountReply>(body);
                    error = reply?.error;
                }
            });
            AchievementsLoading = false;
            if (status == 200 && state != null)
            {
                ApplyAchievements(state);
                AchievementsError = "";
            }
            else
            {
                // The server's own error text comes first. A 404 is reported as a server lacking
                // this feature, and any other failure as a connection problem.
                AchievementsError = error ?? (status == 404
                    ? "Сервер ещё не обновлён: достижения появятся после перезапуска сервера с новой сборкой."
                    : "Не удалось загрузить достижения. Проверьте соединение.");
            }
            Changed?.Invoke();
            // The callback receives null on status 200, otherwise the error text.
            complete?.Invoke(status == 200 ? null : AchievementsError);
        }

        public void ClaimAchievement(AchievementView view, Action<AchievementReply, string> complete)
        {
            // Requires a connection, no other mutation in flight, loaded achievements and a view.
            // Otherwise it answers at once with the connection message.
            if (!Ready || Busy || Achievements == null || view == null)
            {
                complete(null, "Дождитесь соединения с сервером.");
                return;
            }
            // Sends the version of the loaded achievement state so the server can tell the claim
            // was based on an older state.
            StartCoroutine(AchievementMutation(new AchievementClaimRequest
            {
                achievementId = view.id,
                tier = view.tier,
                version = Achievements.version
            }, complete));
        }

        private IEnumerator AchievementMutation(AchievementClaimRequest payload,
            Action<AchievementReply, string> complete)
        {
            // Busy blocks other claims until this one finishes.
            Busy = true;
            Changed?.Invoke();
            AchievementReply reply = null;
            string error = null;
            long status = 0;
            // At most two requests. A second is sent only when the first got no answer (status 0)
            // or a 5xx. Example: 503 then 200 gives two requests; 400 gives just one.
            for (var attempt = 0; attempt < 2 && status != 200 && (status == 0 || status >= 500); attempt++)
            {
                yield return Http("/api/achievements/claim", payload, (body, code) =>
                {
                    status = code;
                    if (code == 200) reply = Parse<AchievementReply>(body);
                    else
                    {
                        var data = Parse<AccountReply>(body);
                        error = data?.error;
                    }
                });
            }
            if (status == 200 && reply != null)
            {
                // Each part of the reply is merged only if present. Coins and crystals are always
                // copied when a profile exists.
                if (reply.achievements != null) ApplyAchievements(reply.achievements);
                if (Snapshot != null)
                {
                    if (reply.progress != null) Snapshot.progress = reply.progress;
                    if (Snapshot.profile != null)
                    {
                        Snapshot.profile.coins = reply.coins;
                        Snapshot.profile.crystals = reply.crystals;
                    }
                }
            }
            else if (status == 200) yield return Bootstrap();
            Busy = false;
            // Pushes the next probe 20 s into the future, since the claim just proved the
            // connection works.
            nextProbe = Time.unscaledTime + 20f;
            // A 409 or 400 means the local state was out of date, so achievements are reloaded
            // before the callback.
            if (status == 409 || status == 400) yield return LoadAchievementsRoutine(null);
            Changed?.Invoke();
            // The callback always runs, with the reply on success or an error text; with no server
            // text the "no answer" message is used.
            complete(status == 200 ? reply : null,
                status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        // Боевой пропуск за свежим серверным состоянием.

        public BattlePassState Pass { get; private set; }
        public bool PassLoading { get; private set; }
        /// <summary>Сводка пропуска; до первой загрузки берётся из входа/синхронизации.</summary>
        public BattlePassSummary PassSummary
        {
            // Prefers the summary from the last login or sync, and computes one from the full pass
            // state only when the snapshot has none.
            get
            {
                var summary = Snapshot?.battlePass;
                if (summary == null && Pass != null) summary = BattlePassRules.Summary(Pass);
                return summary;
            }
        }

        /// <summary>Полное состояние пропуска; complete получает текст ошибки или null.</summary>
        public void LoadPass(Action<string> complete = null)
        {
            if (!Ready)
            {
                complete?.Invoke("Дождитесь соединения с сервером.");
                return;
            }
            // Like achievements, a load already running makes this call return without calling
            // complete.
            if (PassLoading) return;
            StartCoroutine(LoadPassRoutine(complete));
        }

        private IEnumerator LoadPassRoutine(Action<string> complete)
        {
            PassLoading = true;
            BattlePassState state = null;
            long status = 0;
            string error = null;
            yield return Http("/api/pass", null, (body, code) =>
            {
                status = code;
                if (code == 200) state = Parse<BattlePassState>(body);
                else
                {
                    var reply = Parse<AccountReply>(body);
                    error = reply?.error;
                }
            });
            PassLoading = false;
            if (status == 200 && state != null)
            {
                Pass = state;
                PassError = "";
                // Keeps the snapshot's summary consistent with the freshly loaded full state.
                if (Snapshot != null) Snapshot.battlePass = BattlePassRules.Summary(state);
            }
            else
            {
                // Same error precedence as achievements: server text, then 404, then a connection
                // message.
                PassError = error ?? (status == 404
                    ? "Сервер ещё не обновлён: боевой пропуск появится после перезапуска сервера с новой сборкой."
                    : "Не удалось загрузить боевой пропуск. Проверьте соединение.");
            }
            Changed?.Invoke();
            complete?.Invoke(status == 200 ? null : PassError);
        }

        /// <summary>
        /// Claims one level on one track. It needs a loaded pass, because the pass version is sent
        /// along.
        /// </summary>
        public void ClaimPass(string track, int level, Action<BattlePassReply, string> complete)
        {
            if (!Ready || Busy || Pass == null)
            {
                complete(null, "Дождитесь соединения с сервером.");
                return;
            }
            StartCoroutine(PassMutation("/api/pass/claim", new PassClaimRequest
            {
                track = track,
                level = level,
                version = Pass.version
            }, complete));
        }

        /// <summary>
        /// Claims everything available in one request, based on the loaded pass version.
        /// </summary>
        public void ClaimAllPass(Action<BattlePassReply, string> complete)
        {
            if (!Ready || Busy || Pass == null)
            {
                complete(null, "Дождитесь соединения с сервером.");
                return;
            }
            StartCoroutine(PassMutation("/api/pass/claim-all",
                new PassClaimAllRequest { version = Pass.version }, complete));
        }

        /// <summary>
        /// Shared by both pass claims, with the same retry, merge and callback rules as the
        /// achievement claim.
        /// </summary>
        private IEnumerator PassMutation(string path, object payload,
            Action<BattlePassReply, string> complete)
        {
            Busy = true;
            Changed?.Invoke();
            BattlePassReply reply = null;
            string error = null;
            long status = 0;
            // Повтор при отсутствии ответа или ошибке сервера.
            for (var attempt = 0; attempt < 2 && status != 200 && (status == 0 || status >= 500); attempt++)
            {
                yield return Http(path, payload, (body, code) =>
                {
                    status = code;
                    if (code == 200) reply = Parse<BattlePassReply>(body);
                    else
                    {
                        var data = Parse<AccountReply>(body);
                        error = data?.error;
                    }
                });
            }
            if (status == 200 && reply != null)
            {
                // The summary is recomputed below from the newest pass, so the snapshot reflects
                // this claim.
                if (reply.pass != null) Pass = reply.pass;
                if (Snapshot != null)
                {
                    if (reply.progress != null) Snapshot.progress = reply.progress;
                    if (Snapshot.profile != null)
                    {
                        Snapshot.profile.coins = reply.coins;
                        Snapshot.profile.crystals = reply.crystals;
                    }
                    if (Pass != null) Snapshot.battlePass = BattlePassRules.Summary(Pass);
                }
            }
            else if (status == 200) yield return Bootstrap();
            Busy = false;
            nextProbe = Time.unscaledTime + 20f;
            // 409: версия устарела — перечитать и показать новое состояние.
            if (status == 409 || status == 403) yield return LoadPassRoutine(null);
            Changed?.Invoke();
            complete(status == 200 ? reply : null,
                status == 200 ? null : error ?? "Нет ответа сервера. Попробуйте ещё раз.");
        }

        // Личная переписка внутри каркаса друзей и уведомлений.

        /// <summary>Наибольшая длина сообщения.</summary>
        public const int ChatMaxLength = 300;

        /// <summary>
        /// Chat timings, all in seconds of unscaled time.
        /// </summary>
        private const float ChatReadInterval = 10f;
        /// <summary>Тишина после 429.</summary>
        private const float ChatQuietAfterLimit = 60f;
        private const float ChatSendSpacing = 1f;
        private const float ChatAckWait = 10f;
        private const float ChatReadSpacing = 1f;
        /// <summary>Сколько отметка о просмотре диалога считается свежей.</summary>
        private const float ChatFresh = 1f;
        private const float ChatEventWindow = 2f;

        /// <summary>
        /// Total unread count from the last dialog list, minus dialogs already marked read locally.
        /// </summary>
        private int chatUnread;
        private int outgoingVersion;
        private bool chatDestroyed;
        private int chatCommands;
        private bool chatWanted;
        private bool viewingAtEnd;
        private bool blocksStale;
        private bool blocksLoading;
        private float chatQuietUntil;
        private float nextSendAt;
        private float nextReadAt;
        private System.Collections.Generic.IReadOnlyList<ChatOutgoing> listedOutgoing;

        /// <summary>
        /// Requires friends support and the chat capability in the current profile snapshot.
        /// </summary>
        public bool CanChat => CanFriends && Snapshot.capabilities.chat;
        /// <summary>
        /// Also requires the notification channel to be ready.
        /// </summary>
        public bool ChatOnline => CanChat && NotifyReady;
        public ChatDialogsReply Chat { get; private set; }
        public bool ChatLoading { get; private set; }
        /// <summary>
        /// Reported as zero whenever chat is unavailable, so badges disappear along with chat.
        /// </summary>
        public int ChatUnread => CanChat ? chatUnread : 0;
        /// <summary>
        /// Returns the server's mute text only while that moment is still in the future, and an
        /// empty string otherwise.
        /// </summary>
        public string ChatMutedUntil => chatMutedUtc > System.DateTime.UtcNow ? chatMutedText : "";
        public ChatBlocksReply Blocks { get; private set; }
        public bool BlocksFailed { get; private set; }
        public event System.Action ChatChanged;
        /// <summary>
        /// Per-dialog unread count, filled by ApplyDialogs. It is zero for unknown uids, a null
        /// uid, or chat being off.
        /// </summary>
        public int ChatUnreadFrom(string uid) =>
            CanChat && uid != null && unreadByPeer.TryGetValue(uid, out var count) ? count : 0;

        /// <summary>Запросить список разговоров.</summary>
        public void RefreshChat() => chatWanted = true;

        /// <summary>Окно переписки показали на экране.</summary>
        public void ChatWindowShown() => chatWindowAt = Time.unscaledTime;

        /// <summary>Какой диалог сейчас на экране и дошёл ли он до конца.</summary>
        public void ChatViewing(string uid, bool atEnd)
        {
            // A null uid becomes an empty string, so comparisons with OpenDialog never meet null.
            viewingUid = uid ?? "";
            viewingAtEnd = atEnd;
            // The time of this call decides how long the dialog counts as open.
            chatViewingAt = Time.unscaledTime;
        }

        /// <summary>
        /// A dialog counts as open only if ChatViewing was called less than ChatFresh (1 s) ago, so
        /// the window must keep reporting it. Otherwise the result is an empty string.
        /// </summary>
        private string OpenDialog =>
            Time.unscaledTime - chatViewingAt < ChatFresh ? viewingUid : "";

        /// <summary>
        /// Returns null for a null or never-loaded uid. LoadChatHistory creates threads on demand.
        /// </summary>
        public ChatThread ChatThreadWith(string uid) =>
            uid != null && chatThreads.TryGetValue(uid, out var thread) ? thread : null;

        private void LimitedChat(long status)
        {
            // Only a 429 starts the 60 s quiet period; other statuses leave it unchanged.
            if (status == 429) chatQuietUntil = Time.unscaledTime + ChatQuietAfterLimit;
        }

        private void TickChatLoad()
        {
            if (!chatWanted || !CanChat || ChatLoading) return;
            // После 429 список тоже молчит.
            var now = Time.unscaledTime;
            // Loads are spaced at least GroupAckWait (10 s) apart. Example: a load started at
            // t=100 allows the next at t=110, unless a 429 pushed chatQuietUntil further.
            if (now < chatQuietUntil || now < chatLoadStartedAt + GroupAckWait) return;
            // The request flag is cleared before the coroutine starts, so a new RefreshChat during
            // the load queues exactly one more.
            chatWanted = false;
            chatLoadStartedAt = now;
            StartCoroutine(LoadChat());
        }

        private IEnumerator LoadChat()
        {
            ChatLoading = true;
            // Remembers the friends session, so an answer from before a session change is not
            // applied to the new one.
            var session = friendsSession;
            ChatDialogsReply reply = null;
            string error = null;
            long status = 0;
            yield return Http("/api/chat", null, (body, code) =>
            {
                status = code;
                if (code == 200) reply = Parse<ChatDialogsReply>(body);
                else
                {
                    var data = Parse<AccountReply>(body);
                    error = data?.error;
                }
            });
            // A result for an old session is discarded with no state or event changes.
            if (session != friendsSession) yield break;
            ChatLoading = false;
            // A 429 here also silences history loads, because LoadChatHistory checks the same
            // chatQuietUntil.
            LimitedChat(status);
            if (status == 200 && reply != null)
            {
                ApplyDialogs(reply);
                ChatError = "";
            }
            else
                ChatError = error ?? (status == 0
                    ? "Не удалось загрузить сообщения. Проверьте соединение."
                    : FriendFailure(status));
            ChatChanged?.Invoke();
        }

        private void ApplyDialogs(ChatDialogsReply reply)
        {
            // Missing arrays and entries are replaced with empty objects, so later readers of Chat
            // need no null checks on them.
            var dialogs = reply.dialogs ?? new ChatDialogInfo[0];
            reply.dialogs = dialogs;
            unreadByPeer.Clear();
            // Уже отправленная пометка «прочитано» до последнего сообщения собеседника
            // снимает непрочитанное этого диалога.
            var unread = reply.unread;
            foreach (var dialog in dialogs)
            {
                dialog.peer = dialog.peer ?? new ChatPeerInfo();
                dialog.last = dialog.last ?? new ChatMessageInfo();
                // Example: reply.unread 7, a dialog with 3 unread whose last message id 42 came
                // from the peer, and a read mark for 42 already sent: the dialog drops to 0 and
                // the total to 4.
                if (dialog.unread > 0 && dialog.last.from == dialog.peer.uid &&
                    chatReadSent.TryGetValue(dialog.peer.uid, out var sent) &&
                    sent >= dialog.last.id)
                {
                    unread -= dialog.unread;
                    dialog.unread = 0;
                }
                // The map is rebuilt from scratch on each list, so dialogs absent from the reply
                // lose their counts.
                unreadByPeer[dialog.peer.uid] = dialog.unread;
            }
            Chat = reply;
            // Clamped so local subtractions can never show a negative badge.
            chatUnread = Mathf.Max(0, unread);
            SetMuted(reply.mutedUntil);
        }

        /// <summary>
        /// Parses the server's mute time as UTC with the invariant culture. Empty or unparsable
        /// text clears the mute, leaving MinValue, which ChatMutedUntil treats as not muted.
        /// </summary>
        private void SetMuted(string until)
        {
            chatMutedText = until ?? "";
            chatMutedUtc = System.DateTime.MinValue;
            if (chatMutedText.Length > 0 && System.DateTime.TryParse(
                    chatMutedText, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out var parsed)) chatMutedUtc = parsed;
            else chatMutedText = "";
        }

        /// <summary>older: страница перед самым старым загруженным сообщением, иначе первая страница.</summary>
        public void LoadChatHistory(string uid, bool older)
        {
            if (string.IsNullOrEmpty(uid)) return;
            // A thread is created on first request, so later calls and ChatThreadWith find it.
            if (!chatThreads.TryGetValue(uid, out var thread))
            {
                thread = new ChatThread();
                thread.peer.uid = uid;
                chatThreads[uid] = thread;
            }
            if (thread.loading)
            {
                // While a load runs, a request for the newest page is remembered for later; a
                // request for older messages is simply dropped.
                if (!older) thread.refreshPending = true;
                return;
            }
            // Только повтор: первая загрузка диалога стартует сразу.
            if (!older && Time.unscaledTime - thread.failedAt < 5f) return;
            long before = 0;
            if (older)
            {
                // Older pages need the server to have reported more, plus at least one loaded
                // message; the oldest id is the paging cursor.
                if (!thread.more || thread.messages.Count == 0) return;
                before = thread.messages[0].id;
            }
            // Without chat support, or inside the quiet period after a 429, the request becomes an
            // error on the thread instead of a network call.
            var block = CanChat ? null : ChatNoServer;
            if (block == null && Time.unscaledTime < chatQuietUntil)
                block = FriendFailure(429);
            if (block != null)
            {
                // ChatChanged fires only when the error text actually changes, so repeated blocked
                // calls do not flood listeners.
                if (thread.error != block)
                {
                    thread.error = block;
                    ChatChanged?.Invoke();
                }
                return;
            }
            // The loading flag is set before the coroutine starts, so calls in the same frame take
            // the loading branch above.
            thread.loading = true;
            thread.error = "";
            StartCoroutine(HistoryRoutine(thread, older, before));
        }

        // Сундуки, согласия и события.

        public const string ChestLostAnswer = "Связь прервалась: сундук мог открыться.";
        private bool consentSending;
        public const string DeletionWord = "УДАЛИТЬ";
        public const string DeletionWordLatin = "DELETE";
        public const string EventActive = "active";
        public const string EventShopOnly = "shop";
        public const string EventChest = "chest";
        public const string EventExchange = "coins";
        public const string EventEmotion = "emotion";
        private bool eventGoalSeenSending;
        private PendingShopRequest pendingEventBuy;

        // Отзывы.

        public const int FeedbackMaxText = 2000;
        public const int FeedbackLogBytes = 40000;
        public static Func<string> FeedbackMatch;
        private bool feedbackSending;

        // Друзья и уведомления.

        private const float FriendsOpenInterval = 3f;
        private const float FriendsClosedInterval = 10f;
        private const float FriendsQuietAfterLimit = 60f;
        private const float OwnHintWindow = 1f;
        private const float NotifyStableSeconds = 30f;
        private const float NotifySilenceSeconds = 60f;
        private const float NotifyReadyWait = 15f;
        private NotifyClient notify;
        private string notifyPongEndpoint;
        private float notifyRetryAt;
        private float notifyPingAt;
        private float notifyStartedAt;
        private float notifyReadyAt;
        private float notifyHeardAt;
        private float friendsLoadedAt;
        private float friendsQuietUntil;
        private int notifyFailures;
        private int friendsSession;
        private int friendsVersion;
        private int friendsCommands;
        private bool notifyReady;
        private bool activityBattle;
        private bool friendsWanted;

        // Задержка.

        private const float LatencyProbeSeconds = 2f;
        private const float LatencyFreshSeconds = 60f;
        private const int LatencySamples = 5;
        private int latencyNext;
        private int latencyCount;

        // Группа.

        private const float GroupAckWait = 10f;
        private const float GroupChatSpacing = 1f;
        private const float NoteDeclinedWindow = 5f;
        private float groupStateAt;
        private float groupNextSendAt;

        // Матчи и учебный прогресс.

        public const int GuestFormTimeout = 5;
        private MatchProgressBlock trainingProgress;
        private bool trainingProgressFailed;
        private LiveTraining liveTraining;

        // Магазин.

        public const string ShopLostAnswer = "Нет ответа сервера. " +
                                             "Проверьте баланс: покупка могла пройти.";
        public const string ShopConfirmedAfterLoss = "Связь прерывалась, но покупка прошла. Баланс обновлён.";

        private PendingShopRequest pendingBuy;
        private PendingShopRequest pendingExchange;

        // Обучение.

        public const string TutorialDoneKey = "tutorial.done";
        private bool tutorialSending;
        public const string TutorialRewardSkin = "bran_winter";

        // Состояние соединения и профиля.

        private bool updateDismissed;
        private bool healthChecking;
        private int healthRevision;
        /// <summary>
        /// TickBalance zeroes this, making the health check due at once after a balance change.
        /// </summary>
        private float nextHealth;
        public const int ApiVersion = 1;
        private string storageKey;
        /// <summary>
        /// Unscaled time of the next probe. Claims push it 20 s out, and TickBalance zeroes it to
        /// make it due at once.
        /// </summary>
        private float nextProbe;
        private bool initialized;
        public const int NicknameMinLength = 5;
        public const int KnownNicknameMinLength = 2;
        public const int NicknameMaxLength = 18;
        private System.TimeSpan? clockOffset;
    }
}
