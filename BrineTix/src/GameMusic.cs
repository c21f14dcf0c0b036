/*
 * Chooses background music for menu and battle from a JSON track catalog and plays it through a
 * persistent two-source crossfader. The catalog loads lazily from Resources and can be replaced at
 * runtime by Apply after validation; ownership combines tracks whose source is default with ids
 * returned by the Granted callback. Each slot's choice is stored in PlayerPrefs, resolved through
 * MusicCatalog.ResolveSlot and cached for half a second, and Changed fires when a choice, the
 * preview or the catalog changes. MusicPlayer polls Wanted every frame and fades between tracks;
 * BackpackPointerTarget splits one pointer's drag between moving an item and scrolling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrineTix.Content;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Фоновая музыка меню и боя.
    /// </summary>
    public static class GameMusic
    {
        /// <summary>
        /// Slot names, also used as PlayerPrefs key suffixes under SlotKey and matched against a
        /// track's defaultSlot.
        /// </summary>
        public const string MenuSlot = "menu";
        public const string BattleSlot = "battle";
        private const string SlotKey = "music.slot.";
        /// <summary>
        /// Null until Load runs; byId indexes the same tracks by id.
        /// </summary>
        private static Track[] tracks;
        private static Dictionary<string, Track> byId;

        /// <summary>
        /// Catalog record read by JsonUtility; for Apply to accept it, a remote track needs a clip
        /// address and any other track must already be built in.
        /// </summary>
        [Serializable]
        public sealed class Track
        {
            public string id = "";
            public string title = "";
            public string author = "";
            public string display = "";
            public string section = "";
            public string theme = "";
            public string themeTitle = "";
            public string themeCaption = "";
            public bool obtainable;
            public bool remote;
            public int tier;
            public int passLevel;
            public long price;
            public float duration;
            public string defaultSlot = "";
            public string source = "";
            public string clip = "";
            public string achievement = "";
            public string passTrack = "";
            public int rarity = -1;
        }

        [Serializable]
        private sealed class Catalog
        {
            public Track[] tracks = Array.Empty<Track>();
        }

        public static event Action Changed;

        /// <summary>
        /// Id of the track being previewed, or empty when none; Wanted gives it priority over the
        /// slot tracks.
        /// </summary>
        public static string Preview { get; private set; } = "";

        public static IReadOnlyList<Track> Tracks { get { Load(); return tracks; } }
        /// <summary>
        /// A null or unknown id returns null.
        /// </summary>
        public static Track Find(string id)  { Load(); Track t; return id != null && byId.TryGetValue(id, out t) ? t: null; }

        /// <summary>
        /// Supplies granted track ids; while it is unset or returns null, only default tracks count
        /// as owned and ValidateSlots leaves saved choices alone.
        /// </summary>
        public static Func<IEnumerable<string>> Granted;

        /// <summary>
        /// Null and unknown granted ids are skipped, so the set holds only ids present in the
        /// catalog.
        /// </summary>
        public static HashSet<string> OwnedIds()
        {
            Load();
            var result = new HashSet<string>();
            foreach (Track t in tracks) if (t.source == "default") result.Add(t.id);
            IEnumerable<string> granted = Granted?.Invoke();
            if (granted != null) foreach (string id in granted)
                if (id != null && byId.ContainsKey(id)) result.Add(id);
            return result;
        }
        /// <summary>
        /// Calls Granted on every check, while OwnedIds calls it once per set.
        /// </summary>
        public static bool Owned(string id)  { Track t = Find(id); return t != null && (t.source == "default" || Granted?.Invoke()?.Contains(id) == true); }
        /// <summary>
        /// First track whose defaultSlot matches, else the first catalog track, else an empty
        /// string for an empty catalog.
        /// </summary>
        public static string DefaultTrack(string slot)
        {
            Load();
            foreach (Track t in tracks) if (t.defaultSlot == slot) return t.id;
            return tracks.Length > 0 ? tracks[0].id : "";
        }

        /// <summary>
        /// Per-slot resolved id and the realtime until which it stays valid.
        /// </summary>
        private static readonly Dictionary<string, (float until, string id)> slotCache = new Dictionary<string, (float, string)>();

        public static string Slot(string slot)
        {
            float now = Time.realtimeSinceStartup;
            // A hit within half a second skips Load, PlayerPrefs and resolution; SetSlot,
            // ValidateSlots and Apply clear the cache, so their changes show at once.
            if (slotCache.TryGetValue(slot, out var cache) && now < cache.until) return cache.id;

            Load();
            string saved = PlayerPrefs.GetString(SlotKey + slot, "");
            // Resolution sees the saved id and the Owned check, so its result can differ from what
            // was saved.
            string chosen = MusicCatalog.ResolveSlot(tracks, t=>t.id, t=>t.section, t=>t.defaultSlot, slot, saved, Owned);

            slotCache[slot] = (now + .5f, chosen);
            return chosen;
        }

        /// <summary>
        /// Rewrites each saved choice whose resolved id differs from it, then saves and raises
        /// Changed once if any were rewritten.
        /// </summary>
        public static void ValidateSlots()
        {
            slotCache.Clear();
            // Without an ownership answer nothing is rewritten, so choices are not overwritten
            // before grants are known.
            if (Granted?.Invoke() == null) return;
            bool changed = false;
            foreach (string slot in new[] { MenuSlot, BattleSlot })
            {
                string saved = PlayerPrefs.GetString(SlotKey + slot, "");
                // Slots never chosen stay unsaved; the cache is cleared after a rewrite so the
                // next slot resolves afresh.
                if (saved != "") { string effective = Slot(slot); if (effective != saved) { PlayerPrefs.SetString(SlotKey + slot, effective); changed = true; slotCache.Clear(); } }
            }
            if (changed) { PlayerPrefs.Save(); Changed?.Invoke(); }
        }
        public static string Slot(bool battle) { return Slot(battle ? BattleSlot : MenuSlot); }
        public static bool SetSlot(string slot, string id)
        {
            // Only the two known slots and owned tracks are accepted; a refusal changes nothing.
            if ((slot != MenuSlot && slot != BattleSlot) || !Owned(id)) return false;
            PlayerPrefs.SetString(SlotKey + slot, id); slotCache.Clear(); PlayerPrefs.Save(); Changed?.Invoke();
            return true;
        }
        /// <summary>
        /// Unknown ids and repeats of the current preview are ignored, so Changed fires only on a
        /// real change.
        /// </summary>
        public static void StartPreview(string id) { if (Find(id) == null || Preview == id) return; Preview = id; Changed?.Invoke(); }
        public static void StopPreview() { if (Preview == "") return; Preview = ""; Changed?.Invoke(); }

        public static float PreviewVolume {
            // The preview can run in either context, so it takes the louder music level: master
            // 80, menu 50 and battle 100 give max(0.4, 0.8) = 0.8.
            get { return Mathf.Max(GameAudio.MusicVolume(false), GameAudio.MusicVolume(true)); }
        }

        /// <summary>
        /// Called each frame by MusicPlayer; a null clip with a loading state means wait rather
        /// than switch.
        /// </summary>
        internal static AudioClip Wanted(out string id, out float volume)
        {
            // Entering a match cancels a preview without raising Changed.
            if (Preview != "" && GameAudio.InMatch) Preview = "";   // в бою предпросмотр не играет
            float progress;
            if (Preview != "")
            {
                MusicClipState previewState;
                AudioClip previewClip = MusicClips.Get(Find(Preview), true, out previewState, out progress);
                // A preview that failed to load falls through to the slot track; one still loading
                // keeps the preview id with a null clip.
                if (previewClip || previewState == MusicClipState.Loading)
                {
                    id = Preview;
                    volume = PreviewVolume;
                    return previewClip;
                }
            }
            string slot = GameAudio.InMatch ? BattleSlot : MenuSlot;
            volume = GameAudio.MusicVolume(GameAudio.InMatch);
            id = Slot(slot);
            MusicClipState state;
            AudioClip clip = MusicClips.Get(Find(id), false, out state, out progress);
            // While the chosen track loads, its id comes back with a null clip, so MusicPlayer
            // keeps the current track instead of switching to the default.
            if (clip || state == MusicClipState.Loading) return clip;
            id = DefaultTrack(slot);                                // выбранный трек недоступен — играет трек слота по умолчанию
            return MusicClips.Get(Find(id), false, out state, out progress);
        }
        /// <summary>
        /// MusicPlayer calls this about once a second to have both slot tracks prepared ahead of a
        /// switch.
        /// </summary>
        internal static void PrepareSlots()
        {
            Load();
            MusicClips.Prepare(Find(Slot(MenuSlot)));
            MusicClips.Prepare(Find(Slot(BattleSlot)));
        }

        public static MusicClipState TrackState(string id, out float progress)
        {
            return MusicClips.LastState(id, out progress);
        }
        public static bool Downloaded(string id) { return MusicClips.Downloaded(Find(id)); }
        public static void RetryDownload(string id) { MusicClips.Retry(Find(id)); }

        /// <summary>Заменяет каталог присланным JSON, если он проходит проверку; иначе возвращает причину отказа.</summary>
        public static bool Apply(string json, out string error)
        {
            error = null;
            Track[] incoming;
            // A parse error returns its message; a missing track list counts as empty, which then
            // fails the default check.
            try { incoming = JsonUtility.FromJson<Catalog>(json)?.tracks ?? Array.Empty<Track>(); }
            catch (Exception e) { error = e.Message; return false; }
            Load();
            var builtIn = new HashSet<string>();
            // Built-in ids come from the currently loaded catalog.
            foreach (Track t in tracks) if (!t.remote) builtIn.Add(t.id);
            var seen = new HashSet<string>();
            bool hasMenu = false, hasBattle = false;
            // Every rejection returns before tracks is touched, so a bad catalog leaves the
            // current one in place.
            foreach (Track t in incoming)
            {
                if (t == null || string.IsNullOrEmpty(t.id) || !seen.Add(t.id)) { error = "empty or repeated id"; return false; }
                if (!t.remote && !builtIn.Contains(t.id)) { error = "track " + t.id + " is not built into this app (remote false)"; return false; }
                if (t.remote && string.IsNullOrEmpty(t.clip)) { error = "track " + t.id + " has no clip address"; return false; }
                if (t.defaultSlot == MenuSlot) hasMenu = true;
                if (t.defaultSlot == BattleSlot) hasBattle = true;
            }
            // Each slot needs a track naming it as default, so DefaultTrack finds a match for
            // both.
            if (!hasMenu || !hasBattle) { error = "no menu or battle default"; return false; }
            tracks = incoming;
            byId = new Dictionary<string, Track>();
            foreach (Track t in tracks) byId[t.id] = t;
            // Cached slot results must resolve again against the new catalog.
            slotCache.Clear();
            Changed?.Invoke();
            return true;
        }

        private static void Load()
        {
            // tracks is set to empty before reading, so a missing asset is not retried on every
            // call.
            if (tracks != null) return;
            tracks = Array.Empty<Track>();
            byId = new Dictionary<string, Track>();
            TextAsset asset = Resources.Load<TextAsset>("Audio/music-catalog");
            if (!asset)
            {
                Debug.LogWarning("Каталог музыки не найден: Resources/Audio/music-catalog.json");
                return;
            }
            tracks = JsonUtility.FromJson<Catalog>(asset.text).tracks ?? Array.Empty<Track>();
            // A later track with the same id replaces the earlier one in byId.
            foreach (Track t in tracks) byId[t.id] = t;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            // Clearing Changed drops every subscriber, so each play session starts with no old
            // handlers or cached slots.
            tracks = null; byId = null; Preview = ""; Changed = null;
            slotCache.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            GameObject root = new GameObject("Game music");
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<MusicPlayer>();
        }
    }

    /// <summary>Два источника с плавным переходом между треками меню, боя и предпросмотра.</summary>
    internal sealed class MusicPlayer : MonoBehaviour
    {
        /// <summary>
        /// Seconds for a full fade from silence to full level or back.
        /// </summary>
        private const float Fade = 1.5f;
        private AudioSource[] sources = new AudioSource[2];
        private string[] ids = { "", "" };
        private float[] fades = new float[2];
        /// <summary>
        /// Index of the source meant to be heard, or -1 before the first switch.
        /// </summary>
        private int active = -1;
        private float nextPrepare;

        private void Awake() { Ensure(); }

        /// <summary>
        /// Repairs the arrays and sources when missing or lost, reusing AudioSource components
        /// already on the object before adding new ones; a lost source clears both ids and the
        /// active index, so the next Update switches to the wanted track again.
        /// </summary>
        private void Ensure()
        {
            if (sources == null || sources.Length != 2) sources = new AudioSource[2];
            if (ids == null || ids.Length != 2) ids = new[] { "", "" };
            if (fades == null || fades.Length != 2) { fades = new float[2]; active = -1; }
            if (sources[0] && sources[1]) return;
            active = -1;
            ids[0] = ids[1] = "";
            AudioSource[] existing = GetComponents<AudioSource>();
            for (int i = 0; i < 2; i++)
            {
                if (sources[i]) continue;
                AudioSource source = i < existing.Length ? existing[i] : gameObject.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0f;
                source.ignoreListenerPause = true;
                source.volume = 0f;
                // 0 is Unity's highest source priority, so music is the last to be dropped when
                // many sources play.
                source.priority = 0;
                sources[i] = source;
            }
        }

        private void Update()
        {
            Ensure();
            string id;
            float volume;
            AudioClip clip = GameMusic.Wanted(out id, out volume);
            MusicClips.Trim(ids[0], ids[1]);
            if (Time.realtimeSinceStartup >= nextPrepare)
            {
                nextPrepare = Time.realtimeSinceStartup + 1f;
                GameMusic.PrepareSlots();
            }
            // At zero volume both sources pause and fades reset, so when the level returns the
            // active track resumes where it stopped.
            if (volume <= 0f) { Silence(); return; }
            // Switches only for a loaded clip whose id differs from the active source's.
            if (clip && (active < 0 || ids[active] != id)) Switch(id, clip);
            // With Fade 1.5 at 60 frames per second the step is about 0.011, so a full crossfade
            // takes 1.5 seconds regardless of time scale.
            float step = Time.unscaledDeltaTime / Fade;
            for (int i = 0; i < 2; i++)
            {
                AudioSource source = sources[i];
                if (!source.clip) continue;
                fades[i] = Mathf.MoveTowards(fades[i], i == active ? 1f : 0f, step);
                source.volume = fades[i] * volume;
                // UnPause resumes a paused source; if it still is not playing, it was never
                // started and Play starts it.
                if (i == active && !source.isPlaying) source.UnPause();
                if (i == active && !source.isPlaying) source.Play();
                // A faded-out source is paused, not stopped, so switching back continues from its
                // position.
                if (i != active && fades[i] <= 0f && source.isPlaying) source.Pause();
            }
        }

        private void Silence()
        {
            Ensure();
            for (int i = 0; i < 2; i++)
            {
                if (sources[i].isPlaying) sources[i].Pause();
                fades[i] = 0f;
                sources[i].volume = 0f;
            }
        }

        private void Switch(string id, AudioClip clip)
        {
            Ensure();
            // Alternates between the two sources; the first switch uses source 0.
            int next = active < 0 ? 0 : 1 - active;
            // If the other source already holds this id, as when switching back mid-fade, it is
            // only made active and fades up from its current level.
            if (ids[next] != id)
            {
                string previous = ids[next];
                sources[next].Stop();
                sources[next].clip = clip;
                sources[next].time = 0f;
                ids[next] = id;
                fades[next] = 0f;
                // The replaced track is released only when the other source is not using it.
                if (previous != "" && previous != ids[1 - next]) MusicClips.Release(previous);
                EnsureListener();
            }
            active = next;
        }

        private void EnsureListener()
        {
            if (!FindAnyObjectByType<AudioListener>()) gameObject.AddComponent<AudioListener>();
        }
    }

    /// <summary>
    /// Reports press and release of one pointer through hold, and routes its drag either to the
    /// item callbacks or to the parent ScrollRect.
    /// </summary>
    public sealed class BackpackPointerTarget : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerUpHandler, UnityEngine.EventSystems.IInitializePotentialDragHandler, UnityEngine.EventSystems.IBeginDragHandler, UnityEngine.EventSystems.IDragHandler, UnityEngine.EventSystems.IEndDragHandler
    {
        public int heroUid = -1; public bool canMoveItem; public Action<bool> hold;
        public Action<Vector2> beginItem; public Action<Vector2> moveItem; public Action<Vector2, bool> endItem;
        private UnityEngine.UI.ScrollRect scroll; private bool held, moving, scrolling; private int pointer;
        /// <summary>
        /// Only the first pointer down is tracked; other pointers are ignored until the hold is
        /// released.
        /// </summary>
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData data) { if (held) return; pointer = data.pointerId; held = true; hold?.Invoke(true); }
        public void OnPointerUp(UnityEngine.EventSystems.PointerEventData data) { if (data.pointerId == pointer) ReleaseHold(); }
        public void OnInitializePotentialDrag(UnityEngine.EventSystems.PointerEventData data) {
            // Looks up the enclosing ScrollRect on each press and lets it prepare, so a scroll
            // that starts later has seen the press.
            scroll = GetComponentInParent<UnityEngine.UI.ScrollRect>(); if (scroll) scroll.OnInitializePotentialDrag(data);
        }
        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData data) {
            // Turning off eligibleForClick keeps the release from counting as a click.
            if (data.pointerId != pointer) return; data.eligibleForClick = false;
            Vector2 move = data.position - data.pressPosition;
            // An item moves only when allowed and the drag leans more upward than sideways: (100,
            // 100) to (110, 140) gives (10, 40) and 40 > 10, so the item moves; to (140, 110) it
            // scrolls.
            moving = canMoveItem && move.y > Mathf.Abs(move.x); scrolling = !moving;
            if (moving) { beginItem?.Invoke(data.position); return; } if (scroll) scroll.OnBeginDrag(data);
        }
        public void OnDrag(UnityEngine.EventSystems.PointerEventData data) {
            if (data.pointerId != pointer) return;
            // A second touch cancels the gesture.
            if (Input.touchCount > 1) { Cancel(); return; }
            if (moving) moveItem?.Invoke(data.position);
            else if (scrolling && scroll) scroll.OnDrag(data);
        }
        public void OnEndDrag(UnityEngine.EventSystems.PointerEventData data) {
            // The scroll gets its end only if it was scrolling; an item drop is reported after the
            // hold is released, with false where Cancel passes true.
            if (data.pointerId != pointer) return; bool drop = moving; moving = false;
            if (!drop && scroll) scroll.OnEndDrag(data); scrolling = false; ReleaseHold();
            if (drop) endItem?.Invoke(data.position, false);
        }
        private void ReleaseHold() { if (!held) return; held = false; hold?.Invoke(false); }
        /// <summary>
        /// Stops scroll inertia, releases the hold and closes an item drag with Vector2.zero and
        /// true.
        /// </summary>
        private void Cancel() { bool drop = moving; moving = scrolling = false; if (scroll) scroll.StopMovement(); ReleaseHold(); if (drop) endItem?.Invoke(Vector2.zero, true); }
        /// <summary>
        /// Disabling mid-gesture closes an open item drag or hold through the callbacks.
        /// </summary>
        private void OnDisable() => Cancel();
    }
}
