/*
 * Caches one audio clip per track id and reports a loading state and progress that the music menu
 * can show. Built-in tracks load asynchronously from Resources. Remote tracks are checked against
 * ContentPacks at most every half second; the code requests or raises a download when needed, and
 * once the track is installed it loads the clip through Addressables. Get is the call polled by
 * whoever plays or lists a track; Prepare and Downloaded only look at the packs, and Trim and
 * Release drop clips that were not queried in the last frame. All state lives in the static
 * entries dictionary, which the polling methods and the load callbacks share.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace BrineTix.Content
{
    // кеш загружённых треков поверх механизма пакетов контента: встроенные треки
    // берутся из Resources (грузятся асинхронно), скачанные — из докачки по требованию.
    public static class MusicClips
    {
        /// <summary>
        /// One record per track id, created lazily by EntryOf. Both the polling methods and the
        /// completion callbacks mutate it. loading stops a second load from starting, loadFailed
        /// stops further loads until Retry, retried allows one fresh download after a failed
        /// Addressables load, installed caches the packs' answer, and askedOnce marks that the
        /// player's explicit request has already been passed on.
        /// </summary>
        private sealed class Entry
        {
            // загружённый трек; для встроенного — запрос к Resources
            public AudioClip clip;
            public ResourceRequest resource;
            // скачанный трек, загружается из кеша Addressables
            public AsyncOperationHandle<AudioClip> handle;
            public MusicClipState state = MusicClipState.Loading;
            public bool loading, loadFailed, retried, installed, askedOnce;
            /// <summary>
            /// Realtime moment before which Check is not run again for this track; zero makes the
            /// next poll check at once.
            /// </summary>
            public float nextCheck;
            /// <summary>
            /// Frame of the last Get call, which Trim uses to keep clips that are still being
            /// queried.
            /// </summary>
            public int frame;
            /// <summary>
            /// Progress from 0 to 1 as last reported for the menu; a loaded clip reports 1.
            /// </summary>
            public float progress;
        }

        private static readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        /// <summary>
        /// Track ids already warned about, so each missing file or catalog entry is logged once per
        /// session.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        /// <summary>
        /// Minimum gap between checks of one track: a Check at 10.0 s sets nextCheck to 10.5 s, and
        /// polls before then reuse the stored state.
        /// </summary>
        private const float CheckSeconds = 0.5f;

        // сброс статических кешей при входе в игру без перезагрузки домена
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            entries.Clear();
            warned.Clear();
        }

        private static Entry EntryOf(string id)
        {
            Entry entry;
            // Missing entries are created here, so any id passed to Get, Prepare or Downloaded
            // stays in the dictionary until Release removes it.
            if (!entries.TryGetValue(id, out entry)) entries[id] = entry = new Entry();
            return entry;
        }

        // state/progress — для выбранного игроком трека: явное Downloading/Paused/Waiting/
        // Failed/Missing/Loading, чтобы пункт меню говорил что происходит, а не молчал.
        public static AudioClip Get(GameMusic.Track track, bool asked, out MusicClipState state, out float progress)
        {
            progress = 0f;
            if (track == null) { state = MusicClipState.Missing; return null; }
            var entry = EntryOf(track.id);
            // Recording the frame before any early return keeps Trim from dropping a clip that was
            // queried in this frame or the one before.
            entry.frame = Time.frameCount;
            if (entry.clip) { state = entry.state = MusicClipState.Ready; progress = entry.progress = 1f; return entry.clip; }
            // While a load is in flight no second load starts; progress reads 1 because the data
            // is already on the device and only the clip is being created.
            if (entry.loading) { state = entry.state = MusicClipState.Loading; progress = 1f; return null; }

            if (!track.remote)
            {
                // A built-in clip that failed once is reported Missing on every later call; Retry
                // clears loadFailed so the next Get loads it again.
                if (entry.loadFailed) { state = entry.state = MusicClipState.Missing; return null; }
                LoadBuiltIn(track, entry);
                state = entry.state = MusicClipState.Loading;
                return null;
            }

            // An installed remote track is loaded without asking the packs again; LoadRemote sets
            // loading, so the following calls stop at the loading branch above.
            if (entry.installed && !entry.loadFailed && ContentPacks.IsReady)
            {
                LoadRemote(track, entry);
                state = MusicClipState.Loading;
                progress = 1f;
                return null;
            }

            // явный запрос игрока проверяется сразу, без ожидания интервала
            if (asked && !entry.askedOnce && entry.state != MusicClipState.Failed) entry.nextCheck = 0f;
            // Between checks the state and progress left by the last Check are returned unchanged.
            if (Time.realtimeSinceStartup >= entry.nextCheck) Check(track, entry, asked);
            state = entry.state;
            progress = entry.progress;
            return null;
        }

        // фоновая проверка трека, о котором игрок ещё не просил: без загрузки клипа
        public static void Prepare(GameMusic.Track track)
        {
            if (track == null || !track.remote) return;
            var entry = EntryOf(track.id);
            // Loaded, loading and known-installed tracks are skipped, and the check interval is
            // respected. With load: false, an installed track is only marked Ready and no clip is
            // created.
            if (entry.clip || entry.loading || entry.installed || Time.realtimeSinceStartup < entry.nextCheck) return;
            Check(track, entry, false, load: false);
        }

        // только признак наличия трека на устройстве, без загрузки и без постановки докачки
        public static bool Downloaded(GameMusic.Track track)
        {
            if (track == null) return false;
            if (!track.remote) return true;
            var entry = EntryOf(track.id);
            if (entry.clip || entry.installed) return true;
            // Before ContentPacks is ready, the cached flag is returned as it stands (false for a
            // new entry); the packs are asked at most once per interval.
            if (Time.realtimeSinceStartup >= entry.nextCheck && ContentPacks.IsReady)
            {
                entry.installed = ContentPacks.MusicInstalled(track.clip);
                entry.nextCheck = Time.realtimeSinceStartup + CheckSeconds;
            }
            return entry.installed;
        }

        // последнее известное состояние трека без новых проверок.
        // Возвращает Ready, если трек неизвестен или уже загружен.
        public static MusicClipState LastState(string id, out float progress)
        {
            progress = 0f;
            // Unlike EntryOf, this never creates an entry, so asking about an unknown id leaves
            // the dictionary unchanged.
            if (id == null || !entries.TryGetValue(id, out var entry)) return MusicClipState.Ready;
            progress = entry.progress;
            return entry.clip ? MusicClipState.Ready : entry.state;
        }

        // пункт "Повторить" — заново просить докачку со сброса ошибки
        public static void Retry(GameMusic.Track track)
        {
            // Only tracks that already have an entry are reset; the retried flag is kept, so the
            // single fresh download after a failed load is not granted again.
            if (track == null || !entries.TryGetValue(track.id, out var entry)) return;
            entry.askedOnce = false;
            entry.loadFailed = false;
            entry.nextCheck = 0f;
            // Downloading is shown at once, before the next Check has replaced it with the job's
            // real state.
            entry.state = MusicClipState.Downloading;
            entry.progress = 0;
            // Setting askedOnce keeps the next Check from sending a second priority request for
            // the same press. Built-in tracks only have their flags cleared, and the next Get
            // starts LoadBuiltIn again.
            if (track.remote) { ContentPacks.RequestMusic(track.clip, true); entry.askedOnce = true; }
        }

        private static void LoadBuiltIn(GameMusic.Track track, Entry entry)
        {
            entry.loading = true;
            // The clip name is looked up under the Audio folder of Resources.
            var request = Resources.LoadAsync<AudioClip>("Audio/" + track.clip);
            entry.resource = request;
            request.completed += _ =>
            {
                entry.loading = false;
                entry.resource = null;
                entry.clip = request.asset as AudioClip;
                // A missing asset, or one that is not an AudioClip, sets loadFailed, which Get
                // then reports as Missing.
                if (!entry.clip)
                {
                    entry.loadFailed = true;
                    if (warned.Add(track.id)) Debug.LogWarning("Файл музыки не найден: Resources/Audio/" + track.clip);
                }
            };
        }

        private static void Check(GameMusic.Track track, Entry entry, bool asked, bool load = true)
        {
            // The next check time is set first, so every early return below still respects the
            // interval.
            entry.nextCheck = Time.realtimeSinceStartup + CheckSeconds;
            if (!ContentPacks.IsReady)
            {
                var readyTask = ContentPacks.ReadyAsync();
                // A finished readiness task with IsReady still false is shown as Missing; while
                // the task runs, the track shows Loading.
                entry.state = readyTask.IsCompleted ? MusicClipState.Missing : MusicClipState.Loading;
                entry.progress = 0;
                return;
            }
            // A clip name absent from the catalog stays Missing and is checked again after each
            // interval.
            if (!ContentPacks.MusicKnown(track.clip))
            {
                entry.state = MusicClipState.Missing;
                if (warned.Add(track.id)) Debug.LogWarning($"[Content] music {track.clip} is not in the Addressables catalog");
                return;
            }
            // For an installed track, an earlier load failure shows Failed; otherwise Get's path
            // loads the clip, and Prepare's path only reports Ready.
            entry.installed = ContentPacks.MusicInstalled(track.clip);
            if (entry.installed)
            {
                if (entry.loadFailed) entry.state = MusicClipState.Failed;
                else if (load) LoadRemote(track, entry);
                else entry.state = MusicClipState.Ready;
                return;
            }
            var job = ContentPacks.MusicJob(track.clip);
            if (asked && !entry.askedOnce && (job == null || job.Background || job.Paused || !job.AllowMobileData))
            {
                // запрос из меню: задачи нет или она фоновая/на паузе/запрещена
                // без Wi-Fi — поднимаем и ставим заново.
                job = ContentPacks.RequestMusic(track.clip, true);
                entry.askedOnce = true;
            }
            else if (asked && !entry.askedOnce)
            {
                // задача уже приоритетная — только отмечаем, что игрок просил
                entry.askedOnce = true;
            }
            // With asked set, job can only be null here after the player's request was already
            // passed on earlier.
            if (job == null)
            {
                // прошлая ошибка показывается игроку как есть; без его запроса докачка повторяется в фоне
                if (ContentPacks.MusicFailed(track.clip))
                {
                    entry.state = MusicClipState.Failed;
                    entry.progress = ContentPacks.LastMusicJob(track.clip).Progress;
                    // On the player's path the old failure stays on screen until Retry; a
                    // background check falls through and requests the download again with priority
                    // false.
                    if (asked) return;
                }
                job = ContentPacks.RequestMusic(track.clip, false);
            }
            else if (!asked && job.Background && (!job.Priority || job.Paused || !job.AllowMobileData))
            {
                // A background check passes a background job that is not priority, is paused or is
                // barred from mobile data to RequestMusic again with priority false.
                job = ContentPacks.RequestMusic(track.clip, false);
            }
            entry.progress = job.Progress;
            // Failure is tested first. Done shows Loading because the clip still has to be
            // created. A paused job shows Paused even when it is also waiting for Wi-Fi.
            entry.state = job.State == ContentJobState.Failed ? MusicClipState.Failed
                        : job.State == ContentJobState.Done ? MusicClipState.Loading
                        : job.Paused ? MusicClipState.Paused
                        : job.Wait == ContentWait.MobileData ? MusicClipState.WaitingWifi
                        : job.Wait == ContentWait.Offline ? MusicClipState.Offline
                        : MusicClipState.Downloading;
            // докачка завершена: сразу же проверим снова и загрузим клип
            if (job.State == ContentJobState.Done) entry.nextCheck = 0;
        }

        private static void LoadRemote(GameMusic.Track track, Entry entry)
        {
            entry.loading = true;
            entry.state = MusicClipState.Loading;
            entry.progress = 1f;
            // Remote clips are looked up by the track's clip name as the Addressables key.
            var handle = Addressables.LoadAssetAsync<AudioClip>(track.clip);
            entry.handle = handle;
            handle.Completed += done =>
            {
                entry.loading = false;
                // Success needs both a Succeeded status and a non-null clip.
                if (done.Status == AsyncOperationStatus.Succeeded && done.Result)
                {
                    entry.clip = done.Result;
                    entry.state = MusicClipState.Ready;
                    return;
                }
                Debug.LogError($"[Content] music {track.clip} failed to load: {done.OperationException?.Message}");
                // The failed handle is released and cleared here, so Release does not release it a
                // second time.
                if (done.IsValid()) Addressables.Release(done);
                entry.handle = default;
                // не помечать трек установленным: следующая проверка заново спросит состояние пакета.
                entry.installed = false;
                // Zero makes the very next Get check the packs again instead of waiting out the
                // interval.
                entry.nextCheck = 0;
                if (!entry.retried)
                {
                    // трек мог успеть протухнуть между проверкой и загрузкой (ротация):
                    // один раз перекачиваем свежее и пробуем снова.
                    entry.retried = true;
                    // After Discard, installed is false, so the next Check requests a download; a
                    // second failed load sets loadFailed, and Check then reports Failed on its
                    // installed branch.
                    ContentPacks.Discard(track.clip);
                    entry.state = MusicClipState.Downloading;
                    return;
                }
                entry.loadFailed = true;
                entry.state = MusicClipState.Failed;
            };
        }

        // освобождает трек и его хэндл; загружающийся трек не трогает
        public static void Release(string id)
        {
            // Entries still loading are kept because their completion callback will write into
            // them.
            if (id == null || !entries.TryGetValue(id, out var entry) || entry.loading) return;
            // The next query creates a fresh entry, so failure, retry and request flags start
            // over.
            entries.Remove(id);
            // Only Addressables loads hold a handle; built-in clips have none to release here.
            if (entry.handle.IsValid()) Addressables.Release(entry.handle);
        }

        // оставляет в памяти только keepA/keepB и треки, запрошенные в этом или прошлом кадре
        public static void Trim(string keepA, string keepB)
        {
            // The list is created only when something is dropped, so a Trim that drops nothing
            // allocates nothing.
            List<string> drop = null;
            foreach (var pair in entries)
            {
                if (pair.Key == keepA || pair.Key == keepB) continue;
                // Entries without a clip or still loading are kept, since they hold download state
                // and flags.
                if (!pair.Value.clip || pair.Value.loading) continue;
                // With Time.frameCount at 100, entries last queried in frame 99 or 100 are kept.
                if (pair.Value.frame >= Time.frameCount - 1) continue;
                (drop ??= new List<string>()).Add(pair.Key);
            }
            // Release removes entries from the dictionary, so it runs only after the enumeration
            // has finished.
            if (drop != null) foreach (var id in drop) Release(id);
        }
    }
}
