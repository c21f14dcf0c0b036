/*
 * Plays short sound events described by a JSON catalog in Resources, and mixes six
 * PlayerPrefs-backed volume groups into each play. Play looks up an entry by id and multiplies the
 * master level with the group levels chosen by InMatch and the entry's mix. It then checks the
 * entry's minimum gap, the shared bus start limit and the per-entry voice limit before it takes
 * one of twelve pooled 2D sources. The catalog, buses and pool are built on first use and cleared
 * by Reset when the runtime starts. MenuClickSounds hooks UI Toolkit panels and turns clicks on
 * toggles, tabs and buttons into Play calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Каталог коротких игровых событий. Код задаёт только id и высоту голоса;
    /// выбор файла, раздельная громкость и все ограничения остаются здесь.
    /// </summary>
    public static class GameAudio
    {
        /// <summary>
        /// Size of the shared source pool; when all twelve are busy, a new play takes over the one
        /// that started earliest.
        /// </summary>
        private const int SourceCount = 12;
        /// <summary>
        /// PlayerPrefs keys are indexed by the Group value, so their order must match the enum;
        /// Titles follows the same order.
        /// </summary>
        private static readonly string[] Keys =
        {
            "audio.sfx.volume", "audio.ui.volume", "audio.characters.volume",
            "audio.battle.volume", "audio.music.menu.volume", "audio.music.battle.volume"
        };
        public static readonly string[] Titles =
        {
            "Общая громкость", "Интерфейс", "Персонажи", "Звуки боя", "Музыка в меню", "Музыка в бою"
        };
        /// <summary>
        /// Six preset percentages in steps of 20; Volume and SetVolume accept any value and clamp
        /// it to 0–100.
        /// </summary>
        public static readonly int[] VolumeSteps = { 0, 20, 40, 60, 80, 100 };

        /// <summary>
        /// Null until Load runs, which is how Load tells that the catalog has not been read yet.
        /// </summary>
        private static Dictionary<string, Entry> entries;
        /// <summary>
        /// Start limits shared by every entry whose bus field names them; an entry with an unknown
        /// bus has no such limit.
        /// </summary>
        private static Dictionary<string, BusLimit> buses;
        private static AudioSource[] sources;
        /// <summary>
        /// Parallel to sources: which entry each source is playing, used to count voices of one
        /// entry; cleared when a source is found stopped.
        /// </summary>
        private static Entry[] owners;
        /// <summary>
        /// Unscaled start time per source, used to pick the oldest source to replace.
        /// </summary>
        private static float[] startedAt;
        /// <summary>
        /// Keys already warned about, so a missing id or file logs once per run instead of on every
        /// play.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        public enum Group
        {
            Master,
            Interface,
            Characters,
            Battle,
            MenuMusic,
            BattleMusic
        }

        /// <summary>
        /// Reads the stored percentage clamped to 0–100; when nothing was saved, master defaults to
        /// 80 and every other group to 100.
        /// </summary>
        public static int Volume(Group group)
        {
            return Mathf.Clamp(PlayerPrefs.GetInt(Keys[(int)group], group == Group.Master ? 80 : 100), 0, 100);
        }

        /// <summary>
        /// Clamps before saving, so 150 is stored as 100 and -5 as 0, then writes at once.
        /// </summary>
        public static void SetVolume(Group group, int percent)
        {
            PlayerPrefs.SetInt(Keys[(int)group], Mathf.Clamp(percent, 0, 100));
            PlayerPrefs.Save();
        }

        public static int VolumePercent
        {
            get { return Volume(Group.Master); }
            set { SetVolume(Group.Master, value); }
        }

        public static int Count { get; private set; }
        /// <summary>
        /// Switches Mix from the interface group to the battle group, and also scales character
        /// sounds by the battle level.
        /// </summary>
        public static bool InMatch;

        /// <summary>
        /// Turns percentages into a 0–1 factor: character sounds use Characters, times Battle in a
        /// match; others use Battle in a match and Interface outside it; both are multiplied by
        /// Master. Example: master 80, characters 100, battle 50 in a match gives 0.8 × 1.0 × 0.5 =
        /// 0.4.
        /// </summary>
        private static float Mix(bool character)
        {
            float local = character
                ? Volume(Group.Characters) / 100f * (InMatch ? Volume(Group.Battle) / 100f : 1f)
                : Volume(InMatch ? Group.Battle : Group.Interface) / 100f;
            return Volume(Group.Master) / 100f * local;
        }
        /// <summary>Фоновая музыка настраивается отдельно для меню и боя.</summary>
        public static float MusicVolume(bool battle)
        {
            // Example: master 80 and menu music 50 give 0.8 × 50 / 100 = 0.4.
            return Volume(Group.Master) / 100f * Volume(battle ? Group.BattleMusic : Group.MenuMusic) / 100f;
        }

        /// <summary>Кнопка звучания на самом экране настройки: пользователь сразу слышит выбранный уровень.</summary>
        public static void Preview(Group group)
        {
            // Mix picks the group of ui_toggle from InMatch, so the Interface and Battle sliders
            // set it for this one play and are heard at their own level.
            bool inMatch = InMatch;
            if (group == Group.Interface || group == Group.Battle) InMatch = group == Group.Battle;
            // Characters previews with ult_bran when the catalog has it, else ui_toggle; Master
            // plays ui_toggle under the current InMatch, and the two music groups play nothing.
            if (group == Group.Characters) Play(Has("ult_bran") ? "ult_bran" : "ui_toggle");
            else if (group != Group.MenuMusic && group != Group.BattleMusic) Play("ui_toggle");
            // Restores the caller's flag so the preview leaves the match state unchanged.
            InMatch = inMatch;
        }
        public static bool Has(string id)
        {
            Load();
            return entries.ContainsKey(id);
        }
        public static IEnumerable<string> Ids
        {
            get
            {
                Load();
                return entries.Keys;
            }
        }

        /// <summary>Воспроизводит звук; отсутствие файла или лишний спам не влияет на бой.</summary>
        public static void Play(string id, float pitch = 1f)
        {
            // Outside play mode nothing is loaded or created.
            if (!Application.isPlaying) return;
            Load();
            Entry entry;
            if (!entries.TryGetValue(id, out entry)) { Warn(id, "Звука нет в каталоге: " + id); return; }
            // A muted mix returns before the gap and bus checks, so silenced plays use up neither
            // the entry's gap nor a bus slot.
            float mix = Mix(entry.mix == "character");
            if (mix <= 0f) return;
            float now = Time.unscaledTime;
            // lastTime starts at -100, so a first play is not held back by a gap of a few seconds.
            if (now - entry.lastTime < entry.gap) return;
            BusLimit bus;
            // An unknown or empty bus name leaves bus null, which skips the bus limit.
            buses.TryGetValue(entry.bus, out bus);
            if (bus != null && BusFull(bus, now)) return;
            Prepare();
            // One pass frees stopped sources, takes the first free index, counts sources still
            // playing this entry and finds the earliest start; oldest is used only when no source
            // is free, and then every source is playing.
            int active = 0, free = -1, oldest = 0;
            for (int i = 0; i < sources.Length; i++)
            {
                if (!sources[i].isPlaying) { owners[i] = null; if (free < 0) free = i; }
                else
                {
                    if (owners[i] == entry) active++;               // повтор того же голоса
                    if (startedAt[i] < startedAt[oldest]) oldest = i;
                }
            }
            // Voice limit: with voices 2 and two sources still playing this entry, a third play is
            // dropped rather than taking over a source.
            if (active >= entry.voices) return;
            AudioClip clip = Clip(entry);
            if (!clip) return;
            int index = free >= 0 ? free : oldest;                  // лишние звуки заменяют самый старый
            AudioSource source = sources[index];
            // The chosen source may still be playing a sound being replaced.
            source.Stop();
            source.clip = clip;
            source.volume = entry.volume * mix;
            // entry.pitch is a random spread around the requested pitch: argument 1 with spread
            // 0.1 gives a value between 0.9 and 1.1.
            source.pitch = pitch * (1f + UnityEngine.Random.Range(-entry.pitch, entry.pitch));
            source.Play();
            owners[index] = entry;
            startedAt[index] = now;
            // Timestamps and counters change only for plays that started, so rejected plays leave
            // gap, bus and statistics untouched.
            entry.lastTime = now;
            Count++;
            if (bus != null) bus.times.Add(now);
            int x;
            Played[id] = Played.TryGetValue(id, out x) ? x + 1 : 1;
        }

        /// <summary>Сколько раз каждый идентификатор запускал голос в этом запуске.</summary>
        public static readonly Dictionary<string, int> Played = new Dictionary<string, int>();

        private static void Load()
        {
            // Runs once; a missing asset leaves empty dictionaries, so later calls find nothing
            // and do not retry the load.
            if (entries != null) return;
            entries = new Dictionary<string, Entry>();
            buses = new Dictionary<string, BusLimit>();
            TextAsset asset = Resources.Load<TextAsset>("Audio/audio-catalog");
            if (!asset)
            {
                Debug.LogWarning("Каталог звуков не найден: Resources/Audio/audio-catalog.json");
                return;
            }
            Catalog catalog = JsonUtility.FromJson<Catalog>(asset.text);
            // Each entry gets a clip cache sized to its file list; a later entry with the same id
            // replaces the earlier one.
            foreach (Entry entry in catalog.events) { entry.loaded = new AudioClip[entry.clips.Length]; entries[entry.id] = entry; }
            foreach (BusLimit bus in catalog.buses) buses[bus.id] = bus;
        }
        /// <summary>
        /// Sliding window: drops start times at least window seconds old, then compares the rest
        /// with starts. With starts 3, window 1 and starts at 0.1, 0.5 and 0.9, a play at 1.0 is
        /// refused; at 1.1 the first has expired and it passes.
        /// </summary>
        private static bool BusFull(BusLimit bus, float now)
        {
            bus.times.RemoveAll(time => now - time >= bus.window);
            return bus.times.Count >= bus.starts;
        }

        /// <summary>
        /// Picks a random file, loads it from Resources/Audio on first use and caches it on the
        /// entry; an entry with no files yields null.
        /// </summary>
        private static AudioClip Clip(Entry entry)
        {
            if (entry.clips.Length == 0) return null;
            int index = UnityEngine.Random.Range(0, entry.clips.Length);
            // No file twice in a row: with three files, last 1 and a roll of 1, index becomes 2;
            // last 2 and a roll of 2 wrap to 0.
            if (entry.clips.Length > 1 && index == entry.last) index = (index + 1) % entry.clips.Length; // без повторов подряд
            entry.last = index;
            if (!entry.loaded[index]) entry.loaded[index] = Resources.Load<AudioClip>("Audio/" + entry.clips[index]);
            // A failed load stays null in the cache, so it is tried again on the next pick.
            if (!entry.loaded[index]) Warn(entry.clips[index], "Файл звука не найден: Resources/Audio/" + entry.clips[index]);
            return entry.loaded[index];
        }

        private static void Prepare()
        {
            // Unity's destroyed-object check on the first source detects a pool lost with its
            // object; the whole pool is then rebuilt.
            if (sources != null && sources[0]) return;
            GameObject root = new GameObject("Game audio");
            UnityEngine.Object.DontDestroyOnLoad(root);
            sources = new AudioSource[SourceCount];
            owners = new Entry[SourceCount];
            startedAt = new float[SourceCount];
            for (int i = 0; i < SourceCount; i++)
            {
                AudioSource source = root.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.spatialBlend = 0f; // 2D: голоса не зависят от позиции камеры
                // Keeps sounds audible while AudioListener.pause is set.
                source.ignoreListenerPause = true;
                sources[i] = source;
            }
            // Одна сцена = единственный слушатель; все голоса боя идут через него.
            if (!UnityEngine.Object.FindAnyObjectByType<AudioListener>()) root.AddComponent<AudioListener>();
        }

        private static void Warn(string key, string text)
        {
            if (warned.Add(key)) Debug.LogWarning(text);
        }

        /// <summary>
        /// Runs before the first scene loads and clears all static state, so each play session
        /// starts with a fresh catalog, pool and counters.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            entries = null; buses = null; sources = null; owners = null; startedAt = null;
            warned.Clear(); Played.Clear(); Count = 0; InMatch = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Start()
        {
            GameObject root = new GameObject("Menu click sounds");
            UnityEngine.Object.DontDestroyOnLoad(root);
            root.AddComponent<MenuClickSounds>();
        }
        [Serializable]
        private sealed class Catalog
        {
            public Entry[] events = Array.Empty<Entry>();
            public BusLimit[] buses = Array.Empty<BusLimit>();
        }
        /// <summary>
        /// Limits how many sounds on one bus may start within window seconds; times holds recent
        /// starts at runtime and is not read from JSON.
        /// </summary>
        [Serializable]
        private sealed class BusLimit
        {
            public string id = "";
            public int starts = 1;
            public float window = 1f;
            [NonSerialized] public readonly List<float> times = new List<float>();
        }
        /// <summary>
        /// One sound event with its bus, mix, candidate files, level, pitch spread, voice limit and
        /// minimum gap in seconds; the non-serialized fields are runtime caches.
        /// </summary>
        [Serializable]
        private sealed class Entry
        {
            public string id = "";
            public string bus = "";
            /// <summary>character — громкость персонажей; любое другое значение — интерфейс или бой.</summary>
            public string mix = "";
            public string[] clips = Array.Empty<string>();
            public float volume = 1f;
            public float pitch;
            public int voices = 1;
            public float gap;
            [NonSerialized] public AudioClip[] loaded;
            [NonSerialized] public int last = -1;
            [NonSerialized] public float lastTime = -100f;
        }
    }

    internal sealed class MenuClickSounds : MonoBehaviour
    {
        private float nextScan;
        public MenuClickSounds()
        {
        }

        /// <summary>
        /// Rescans twice a second on unscaled time, so UI documents created later are picked up
        /// even while time is paused.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + .5f;
            foreach (UnityEngine.UIElements.UIDocument document in FindObjectsByType<UnityEngine.UIElements.UIDocument>(FindObjectsSortMode.None))
            {
                var root = document.rootVisualElement?.panel?.visualTree;
                // A TrickleDown callback on the panel's visual tree sees every click on that
                // panel; the hooked set stops a panel shared by several documents from getting it
                // twice.
                if (root != null && hooked.Add(root)) root.RegisterCallback<UnityEngine.UIElements.ClickEvent>(Clicked, UnityEngine.UIElements.TrickleDown.TrickleDown);
            }
        }

        private readonly HashSet<UnityEngine.UIElements.VisualElement> hooked =
            new HashSet<UnityEngine.UIElements.VisualElement>();

        /// <summary>
        /// Walks from the clicked element up through its parents: any ancestor marked rg-sound-none
        /// or a close button silences the click, otherwise the nearest element that maps to a sound
        /// wins.
        /// </summary>
        private static void Clicked(UnityEngine.UIElements.ClickEvent click)
        {
            string chosen = null;
            for (var element = click.target as UnityEngine.UIElements.VisualElement; element != null; element = element.parent)
            {
                if (element.ClassListContains("rg-sound-none") || IsClose(element)) return;
                if (chosen == null) chosen = Sound(element);
            }
            if (chosen != null) GameAudio.Play(chosen);
        }

        private static string Sound(UnityEngine.UIElements.VisualElement element)
        {
            // A disabled element gives no sound, but its parents are still checked.
            if (!element.enabledInHierarchy) return null;
            // Order matters: a Button that also carries a tab class gets ui_tab because IsTab is
            // tested before the Button case.
            if (element is UnityEngine.UIElements.Toggle) return "ui_toggle";
            if (IsTab(element)) return "ui_tab";
            if (element is UnityEngine.UIElements.Button) return "ui_click";
            return null;
        }

        /// <summary>
        /// A close button is known by name alone, case-insensitively, so both "CloseButton" and
        /// "btn-close" match.
        /// </summary>
        private static bool IsClose(UnityEngine.UIElements.VisualElement element)
        {
            return element is UnityEngine.UIElements.Button && element.name != null &&
                   element.name.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A tab is any element with the class nav-item or a class ending in -tab.
        /// </summary>
        private static bool IsTab(UnityEngine.UIElements.VisualElement element)
        {
            foreach (string name in element.GetClasses())
                if (name == "nav-item" || name.EndsWith("-tab", StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
