// Stand-in for Unity's engine: audio and legacy animation with their clocks and no output. A playing source
// reports isPlaying until its clip's length has passed in unscaled time (forever when looping); an animation
// state runs its clip's length by its wrap mode. No sound is made and no pose is evaluated.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum PlayMode { StopSameLayer = 0, StopAll = 4 }

    public partial class AudioClip
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 1;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public bool preloadAudioData => true;

        /// <summary>A clip of lengthSamples samples at frequency (the sample data itself is not kept).</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public partial class AudioBehaviour : Behaviour { }

    public sealed partial class AudioListener : AudioBehaviour
    {
        private static bool s_Pause;
        public static float volume { get; set; } = 1f;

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
        private float m_Offset, m_OneShotUntil;
        private AudioClip m_Clip;

        public AudioSource() { Registry<AudioSource>.Add(this); }
        public AudioClip clip { get => m_Clip; set { m_Clip = value; m_Offset = 0f; } }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float panStereo { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }

        private static double Now => Time.unscaledTimeAsDouble;
        private bool Running => m_Playing && !m_Paused && !m_Held;
        private float Elapsed => m_Offset + (Running ? (float)(Now - m_StartedAt) * Mathf.Abs(pitch) : 0f);

        /// <summary>The playback position in seconds, wrapped when looping.</summary>
        public float time
        {
            get { float len = m_Clip ? m_Clip.length : 0f; float t = Elapsed; return len <= 0f ? 0f : loop ? t % len : Mathf.Min(t, len); }
            set { m_Offset = Mathf.Max(0f, value); m_StartedAt = Now; }
        }
        public int timeSamples { get => m_Clip ? (int)(time * m_Clip.frequency) : 0; set => time = m_Clip ? value / (float)m_Clip.frequency : 0f; }

        public bool isPlaying
        {
            get
            {
                if (m_Held) return false;
                if (!m_Paused && (float)Now < m_OneShotUntil) return true;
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

        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip || !isActiveAndEnabled) return;
            m_OneShotUntil = Mathf.Max(m_OneShotUntil, (float)Now + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        }

        public void Stop() { m_Playing = m_Paused = false; m_Offset = 0f; m_OneShotUntil = 0f; }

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
        public AnimationClip() { }
        public float length { get; internal set; }
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public bool empty => length <= 0f;
    }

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
        public float normalizedTime { get => length > 0f ? time / length : 0f; set => time = value * length; }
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
        public bool animatePhysics { get; set; }
        public bool isPlaying => m_States.Exists(s => s.enabled);
        public AnimationState this[string name] => m_States.Find(s => s.name == name);
        public IEnumerator GetEnumerator() => m_States.ToArray().GetEnumerator();
        public int GetClipCount() => m_States.Count;
        public AnimationClip GetClip(string name) => this[name]?.clip;

        public void AddClip(AnimationClip clip, string newName)
        {
            var state = this[newName];
            if (state == null) m_States.Add(state = new AnimationState { name = newName });
            state.clip = clip;
            state.wrapMode = clip && clip.wrapMode != WrapMode.Default ? clip.wrapMode : wrapMode;
        }

        public void RemoveClip(string clipName) => m_States.RemoveAll(s => s.name == clipName);
        public bool IsPlaying(string name) => this[name]?.enabled == true;

        public bool Play(PlayMode mode = PlayMode.StopSameLayer) => clip && Play(clip.name, mode);

        /// <summary>Starts the state (without rewinding one already playing) and stops the others.</summary>
        public bool Play(string animation, PlayMode mode = PlayMode.StopSameLayer)
        {
            var state = this[animation];
            if (state == null) return false;
            foreach (var s in m_States) if (s != state && (mode == PlayMode.StopAll || s.layer == state.layer)) { s.enabled = false; s.time = 0f; }
            state.enabled = true;
            state.weight = 1f;
            return true;
        }

        public void CrossFade(string animation, float fadeLength = 0.3f, PlayMode mode = PlayMode.StopSameLayer) => Play(animation, mode);
        public void Stop() { foreach (var s in m_States) { s.enabled = false; s.time = 0f; } }
        public void Stop(string name) { var s = this[name]; if (s != null) { s.enabled = false; s.time = 0f; } }
        public void Rewind() { foreach (var s in m_States) s.time = 0f; }
        public void Rewind(string name) { var s = this[name]; if (s != null) s.time = 0f; }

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
