// Stand-in for Unity's engine: ParticleSystem with its modules as value holders, and a particle count that
// follows Unity's life cycle: play on awake, emission by rate while playing, Emit by hand, particles dying
// after their lifetime, a non-looping system ending after its duration. Nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public partial class ParticleSystem : Component
    {
        public partial struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public partial struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; }
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public partial struct EmitParams
        {
            internal bool m_Lifetime, m_Size, m_Color;
            private float m_StartLifetime, m_StartSize;
            private Color32 m_StartColor;
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get => m_StartLifetime; set { m_StartLifetime = value; m_Lifetime = true; } }
            public float startSize { get => m_StartSize; set { m_StartSize = value; m_Size = true; } }
            public Color32 startColor { get => m_StartColor; set { m_StartColor = value; m_Color = true; } }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        [Serializable] public sealed partial class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
        }

        [Serializable] public sealed partial class EmissionModule { public bool enabled { get; set; } = true; public MinMaxCurve rateOverTime { get; set; } = 10f; }
        [Serializable] public sealed partial class ShapeModule { public bool enabled { get; set; } = true; }
        [Serializable] public sealed partial class SizeOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve size { get; set; } = 1f; }
        [Serializable] public sealed partial class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = Color.white; }
        [Serializable] public sealed partial class RotationOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve z { get; set; } }
        [Serializable] public sealed partial class VelocityOverLifetimeModule { public MinMaxCurve x { get; set; } public MinMaxCurve z { get; set; } }
        [Serializable] public sealed partial class ForceOverLifetimeModule { public bool enabled { get; set; } public ParticleSystemSimulationSpace space { get; set; } public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } }
        [Serializable] public sealed partial class LimitVelocityOverLifetimeModule { public bool enabled { get; set; } public MinMaxCurve limit { get; set; } = 1f; public float drag { get; set; } }
        [Serializable] public sealed partial class NoiseModule
        {
            public bool enabled { get; set; }
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
            public int octaveCount { get; set; } = 1;
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; }
        }

        public ParticleSystem() { Registry<ParticleSystem>.Add(this); }
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        private readonly List<float> m_Life = new List<float>();
        private bool m_Playing, m_Emitting, m_WokeUp;
        private float m_Pending, m_Time;
        private readonly System.Random m_Random = new System.Random();
        public bool isPlaying => m_Playing;
        public int particleCount => m_Life.Count;

        private IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var s in Systems(withChildren))
            {
                if (!s.m_Playing) s.m_Time = 0f;
                s.m_WokeUp = s.m_Playing = s.m_Emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var s in Systems(withChildren))
            {
                s.m_WokeUp = true;
                s.m_Playing = s.m_Emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Life.Clear();
            }
        }

        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.m_Life.Clear(); }

        public void Emit(int count) => Spawn(count, -1f);
        /// <summary>
        /// Of the parameters only startLifetime is used; position, velocity, size, color and
        /// rotation are dropped, whereas Unity applies them to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Spawn(count, emitParams.m_Lifetime ? emitParams.startLifetime : -1f);

        /// <summary>
        /// Curve and TwoCurves modes give constantMax here, ignoring curve and curveMultiplier,
        /// where Unity evaluates the curves. For example, emission.rateOverTime set as a curve
        /// emits at its constantMax, which is 0 unless set.
        /// </summary>
        private float Value(MinMaxCurve c) => c.mode == ParticleSystemCurveMode.TwoConstants ? c.constantMin + (float)m_Random.NextDouble() * (c.constantMax - c.constantMin) : c.constantMax;

        private void Spawn(int count, float lifetime)
        {
            for (int i = 0; i < count && m_Life.Count < main.maxParticles; i++) m_Life.Add(lifetime >= 0f ? lifetime : Value(main.startLifetime));
        }

        /// <summary>
        /// Only remaining lifetimes advance here: particles have no position, speed or size, so
        /// shape, velocity, force, noise and the other modules never change anything, unlike in
        /// Unity's simulation.
        /// </summary>
        private void Step()
        {
            if (!m_WokeUp) { m_WokeUp = true; if (main.playOnAwake) Play(false); }
            float dt = Time.deltaTime;
            for (int i = m_Life.Count - 1; i >= 0; i--) { m_Life[i] -= dt; if (m_Life[i] <= 0f) m_Life.RemoveAt(i); }
            if (!m_Playing) return;
            m_Time += dt;
            if (m_Emitting && emission.enabled)
            {
                m_Pending += Value(emission.rateOverTime) * dt;
                int n = (int)m_Pending;
                m_Pending -= n;
                Spawn(n, -1f);
            }
            // With loop off, emission ends once duration has passed, and isPlaying turns false
            // only on a later frame when no particle is left alive.
            if (!main.loop && m_Time >= main.duration)
            {
                m_Emitting = false;
                if (m_Life.Count == 0) m_Playing = false;
            }
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterFrame() => StandIn.PlayerHooks.Frame.Add(() => { foreach (var s in Registry<ParticleSystem>.Live()) s.Step(); });
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float cameraVelocityScale { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
