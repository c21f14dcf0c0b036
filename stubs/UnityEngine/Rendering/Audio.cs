// Stand-in for Unity's engine: audio and legacy animation with their clocks and no output. A playing source
// reports isPlaying until its clip's length has passed in unscaled time (forever when looping); an animation
// state runs its clip's length by its wrap mode. No sound is made and no pose is evaluated.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public partial class AudioClip
    {
        /// <summary>In seconds; a blank placeholder clip has none.</summary>
        public float length { get; internal set; }
    }

    public partial class AudioBehaviour : Behaviour { }

    public sealed partial class AudioListener : AudioBehaviour
    {
        private static bool s_Pause;

        /// <summary>Pauses every source that does not ignore the listener's pause; they resume where they were.</summary>
        public static bool pause
        {
            get => s_Pause;
            set
            {
                if (s_Pause == value) return;
                s_Pause = value;
                foreach (var s in Registry<AudioSource>.Live()) if (!s.ignoreListenerPause) s.Hold(value);
            }
        }
    }

    public sealed partial class AudioSource : AudioBehaviour
    {
        private bool m_Playing, m_Paused, m_Held, m_WokeUp;
        private double m_StartedAt;
        private float m_Offset;
        private AudioClip m_Clip;

        public AudioSource() { Registry<AudioSource>.Add(this); }
        public AudioClip clip { get => m_Clip; set { m_Clip = value; m_Offset = 0f; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }

        private static double Now => Time.unscaledTimeAsDouble;
        private bool Running => m_Playing && !m_Paused && !m_Held;
        private float Elapsed => m_Offset + (Running ? (float)(Now - m_StartedAt) * Mathf.Abs(pitch) : 0f);

        /// <summary>The playback position in seconds, wrapped when looping.</summary>
        public float time
        {
            get { float len = m_Clip ? m_Clip.length : 0f; float t = Elapsed; return len <= 0f ? 0f : loop ? t % len : Mathf.Min(t, len); }
            set { m_Offset = Mathf.Max(0f, value); m_StartedAt = Now; }
        }

        public bool isPlaying
        {
            get
            {
                if (m_Held) return false;
                if (!Running || !m_Clip) return false;
                if (loop) return true;
                if (Elapsed < m_Clip.length) return true;
                m_Playing = false;
                m_Offset = 0f;
                return false;
            }
        }

        /// <summary>Starts from the current position (0 after Stop or the clip's end, or where time was set); a playing source restarts.</summary>
        public void Play()
        {
            if (!isActiveAndEnabled) return;
            if (isPlaying && !m_Paused) m_Offset = 0f;
            if (m_Clip && !loop && m_Offset >= m_Clip.length) m_Offset = 0f;
            m_Playing = true;
            m_Paused = false;
            m_StartedAt = Now;
            m_Held = AudioListener.pause && !ignoreListenerPause;
        }

        public void Stop() { m_Playing = m_Paused = false; m_Offset = 0f; }

        public void Pause()
        {
            if (!Running) return;
            m_Offset = Elapsed;
            m_Paused = true;
        }

        public void UnPause()
        {
            if (!m_Paused) return;
            m_Paused = false;
            m_StartedAt = Now;
        }

        internal void Hold(bool held)
        {
            if (held == m_Held) return;
            if (held) { m_Offset = Elapsed; m_Held = true; }
            else { m_Held = false; m_StartedAt = Now; }
        }

        /// <summary>Unity starts a source with playOnAwake and a clip when it first becomes active.</summary>
        internal void Awaken()
        {
            if (m_WokeUp) return;
            m_WokeUp = true;
            if (playOnAwake && m_Clip) Play();
        }
    }

    public partial class AnimationClip : Object
    {
        public float length { get; internal set; }
        public bool legacy { get; set; }
    }

    [System.Serializable]
    public partial class AnimationState
    {
        public string name { get; set; }
        public AnimationClip clip { get; internal set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public int layer { get; set; }
        public float length => clip ? clip.length : 0f;
    }

    /// <summary>Legacy animation: named states over clips; playing states advance each frame and stop at their end unless they loop or clamp.</summary>
    public sealed partial class Animation : Behaviour, IEnumerable
    {
        private readonly List<AnimationState> m_States = new List<AnimationState>();
        private bool m_AutoPlayed;
        public Animation() { Registry<Animation>.Add(this); }
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public AnimationState this[string name] => m_States.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();

        public void AddClip(AnimationClip clip, string newName)
        {
            var state = this[newName];
            if (state == null) m_States.Add(state = new AnimationState { name = newName });
            state.clip = clip;
            state.wrapMode = wrapMode;
        }

        public bool IsPlaying(string name) => this[name]?.enabled == true;

        /// <summary>Starts the state (without rewinding one already playing) and stops the others.</summary>
        public bool Play(string animation)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in m_States) if (s != state) { s.enabled = false; s.time = 0f; }
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        /// <summary>As Play; the fade itself (a blend of poses) has nothing to blend here.</summary>
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);
        public void Stop() { foreach (var s in m_States) { s.enabled = false; s.time = 0f; } }

        /// <summary>Applies the current pose at once; the clips hold no curves here, so there is no pose to apply.</summary>
        public void Sample() { }

        private void Step(float dt)
        {
            if (!m_AutoPlayed)
            {
                m_AutoPlayed = true;
                if (clip && this[clip.name] == null) AddClip(clip, clip.name);
                if (playAutomatically && clip) Play(clip.name);
            }
            foreach (var s in m_States)
            {
                if (!s.enabled) continue;
                s.time += dt * s.speed;
                var mode = s.wrapMode == WrapMode.Default ? WrapMode.Once : s.wrapMode;
                if (mode == WrapMode.Once && (s.speed >= 0f ? s.time >= s.length : s.time <= 0f)) { s.enabled = false; s.time = 0f; }
            }
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFrame() => StandIn.PlayerHooks.Frame.Add(() =>
        {
            foreach (var a in Registry<Animation>.Live()) a.Step(Time.deltaTime);
            foreach (var s in Registry<AudioSource>.Live()) s.Awaken();
        });
    }
}
