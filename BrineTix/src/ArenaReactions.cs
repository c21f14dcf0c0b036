/*
 * Makes the arena answer combat: every wave start fires a wind gust, and on a boss wave it
 * schedules a rising series of beats that drive glow, particle bursts, portal swelling and a
 * shader ring. Static WaveStarted and Tick forward to the most recently enabled instance. OnWave
 * resets the schedule and queues the first beat, OnTick adds regular beats and fits one final
 * double beat before the boss exits, and Update sums the live beats into Pulse and writes it out.
 * Base colours are read from shared materials in OnEnable, before any property block is set, and
 * every frame multiplies those cached values.
 */
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Арена ОТВЕЧАЕТ на бой. При каждом старте волны — порыв ветра ArenaWind.Gust.
    /// На волне босса — нарастающие удары пульсации (портал, кристаллы, трещины, пятно света,
    /// дымка, нарисованный декор) через MaterialPropertyBlock, выброс искр и кольцо толчка от
    /// портала ('_RgRift' / '_RgRift2'); перед выходом босса — один финальный двойной удар,
    /// после выхода пульсация гаснет.
    /// Уважает рельсы масштаба: с GraphicsQuality.RiftPulse == 0 арена не реагирует, кольцо —
    /// только в 2; ниже полного качества арены — средняя сила.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArenaReactions : MonoBehaviour
    {
        /// <summary>Последняя активная арена — волны старта и бой зовут её сами.</summary>
        public static ArenaReactions Active { get; private set; }

        /// <summary>Именованный ребёнок — берёт ПЕРВОГО. Нет ребёнка с именем — пусто.</summary>
        public T Named<T>(string name) where T : Component
        {
            // Falls back to the own transform while searchRoot is still unset, includes inactive
            // children, and returns the first component whose GameObject name matches exactly.
            foreach (T c in (searchRoot != null ? searchRoot : transform).GetComponentsInChildren<T>(true))
                if (c.name == name) return c;
            return null;
        }

        /// <summary>
        /// x counts glow decor renderers and y counts tint decor renderers, as last filled by
        /// FindDecor.
        /// </summary>
        public Vector2Int DecorFound => new Vector2Int(glowDecor.Count, tintDecor.Count);

        [Tooltip("Настройки реакций (Bastion/Arena 1 reactions.asset). Правки действуют со следующего события в Play.")]
        public ArenaReactionsSettings settings;
        [Tooltip("Портал арены (ArenaPortal; его центр — центр кольца толчка).")]
        public ArenaPortal portal;
        [Tooltip("3D-кристаллы разлома (City Surface, _Emission). В игре на арене 1 их удаляет нарисованный декор (hiddenWithPaintedDecor) — тогда ссылка пуста, а светлеют нарисованные кристаллы через PaintedPileLights.")]
        public Renderer crystals;
        [Tooltip("3D-трещины разлома (Battlefield Board, _GlowColor2). В игре их тоже заменяет нарисованная порча разлома.")]
        public Renderer cracks;
        [Tooltip("Фиолетовое пятно света на земле (Arena Ground Accent, _BaseColor).")]
        public Renderer groundLight;
        [Tooltip("Фиолетовая дымка (частицы, _BaseColor).")]
        public ParticleSystem haze;
        [Tooltip("Фиолетовые искры разлома (из них — выброс при ударе).")]
        public ParticleSystem motes;

        /// <summary>Рендереры нарисованного декора и их исходные значения (_GlowStrength / _Tint).</summary>
        private readonly System.Collections.Generic.List<(Renderer  r, float k)> glowDecor = new System.Collections.Generic.List<(Renderer, float)>();
        /// <summary>
        /// Filled only in ApplyBlocks when blocks go from cleared to applied; k keeps the original
        /// _GlowStrength and c the original _Tint, and each frame multiplies these originals rather
        /// than the current values.
        /// </summary>
        private readonly System.Collections.Generic.List<(Renderer  r, Color c)> tintDecor = new System.Collections.Generic.List<(Renderer, Color)>();

        /// <summary>
        /// Supplies both the quality level and the root under which reactors are searched.
        /// </summary>
        private ArenaEnvironment environment;
        private Transform searchRoot;
        /// <summary>Уровень качества арены (environment.quality), без окружения — общий GraphicsQuality.Level.</summary>
        private int Level => environment != null ? environment.quality : GraphicsQuality.Level;

        /// <summary>
        /// Renderer of the portal opening; rim and highlight are read from its shared material.
        /// </summary>
        private Renderer opening;
        private Renderer hazeRenderer;
        /// <summary>
        /// One block reused for every renderer and cleared before each use so properties from one
        /// renderer do not carry to the next.
        /// </summary>
        private MaterialPropertyBlock block;
        private Color rim, highlight, crackGlow, groundColour, hazeColour;
        private float emission;
        /// <summary>
        /// blocksApplied lets ClearBlocks reset renderers only once; ringApplied forces one extra
        /// WriteRing after the ring amplitude drops to zero, so the global amplitude is written
        /// back as zero.
        /// </summary>
        private bool blocksApplied, ringApplied;

        private bool bossWave;
        /// <summary>
        /// Time of the latest ring launch; ringFront grows from it in Update.
        /// </summary>
        private float ringStart;
        private float ringAmp;
        private float ringFront;
        /// <summary>
        /// Start time of the next regular beat; OnTick moves it forward by beatInterval.
        /// </summary>
        private float nextBeat;
        private float lastBeat = -100f;
        /// <summary>Когда закончится последний запланированный удар.</summary>
        private float lastEnd = -100f;
        /// <summary>Финальный удар перед выходом босса уже запланирован (или на него не хватило места).</summary>
        private bool climaxPlanned;
        private float climaxAt = -1f;
        /// <summary>
        /// Below zero means no exit fade is running; set when the boss appears and reset only by
        /// the next boss wave.
        /// </summary>
        private float fadeStart = -1f;
        /// <summary>
        /// Multiplier from 1 down to 0 during the exit fade, applied to pulse and ring amplitude.
        /// </summary>
        private float fade = 1f;
        /// <summary>Число обычных ударов текущей волны босса.</summary>
        private int regular;
        /// <summary>Ступень последнего запланированного удара (5 — финальный).</summary>
        public int LastStep { get; private set; }
        /// <summary>
        /// Incremented for each handled wave start and each planned climax; Beats counts beats
        /// accepted by Add.
        /// </summary>
        public int Events { get; private set; }
        public int Beats { get; private set; }

        /// <summary>Текущая интенсивность пульсации (для теста).</summary>
        public float Pulse { get; private set; }
        /// <summary>Кольцо толчка: фронт и амплитуда.</summary>
        public Vector2 Ring => new Vector2(ringFront, ringAmp);

        /// <summary>
        /// Add refuses a beat once 12 are queued.
        /// </summary>
        private readonly System.Collections.Generic.List<Beat> beats = new System.Collections.Generic.List<Beat>(12);

        /// <summary>
        /// A struct, so Update writes each modified copy back into the list. scale stretches the
        /// beat in time (0.5 plays it twice as fast) without changing amp; doubled means two fast
        /// pulses; the flags ensure each burst fires once.
        /// </summary>
        private struct Beat
        {
            public float time;
            public float amp;
            public float scale;
            public bool doubled;
            public bool launched;
            public bool secondLaunched;
        }

        /// <summary>Волна началась. boss — на волне босса.</summary>
        public static void WaveStarted(bool boss) { if (Active != null) Active.OnWave(boss); }

        /// <summary>Бой идет: combat — идёт ли бой, secondsToBoss — сколько секунд до выхода босса (≤ 0 — босс вышел, пульсация гаснет).</summary>
        public static void Tick(bool combat, float secondsToBoss) { if (Active != null) Active.OnTick(combat, secondsToBoss); }

        /// <summary>Хочет ли активная арена боссового настроения (settings.bossMood).</summary>
        public static bool WantsBossMood => Active != null && Active.settings != null && Active.settings.bossMood;

        /// <summary>
        /// Does nothing in edit mode. References left empty in the inspector are filled by name
        /// search; Active is set last, after the base colours are cached.
        /// </summary>
        private void OnEnable()
        {
            if (!Application.isPlaying) return;
            environment = GetComponentInParent<ArenaEnvironment>(true);
            searchRoot = environment != null ? environment.transform : transform;
            if (portal == null) portal = searchRoot.GetComponentInChildren<ArenaPortal>(true);
            if (crystals == null) crystals = Named<Renderer>(CrystalsName);
            if (cracks == null) cracks = Named<Renderer>(CracksName);
            if (groundLight == null) groundLight = Named<Renderer>(GroundLightName);
            if (haze == null) haze = Named<ParticleSystem>(HazeName);
            if (motes == null) motes = Named<ParticleSystem>(MotesName);
            opening = portal != null && portal.opening != null ? portal.opening.GetComponent<Renderer>() : null;
            hazeRenderer = haze != null ? haze.GetComponent<Renderer>() : null;
            if (block == null) block = new MaterialPropertyBlock();
            rim = Get(opening, RimColor); highlight = Get(opening, HighlightColor);
            crackGlow = Get(cracks, GlowColor2); groundColour = Get(groundLight, BaseColor); hazeColour = Get(hazeRenderer, BaseColor);
            emission = crystals != null && crystals.sharedMaterial != null && crystals.sharedMaterial.HasProperty(Emission)
                ? crystals.sharedMaterial.GetFloat(Emission) : 0f;
            beats.Clear(); Pulse = 0f; ringAmp = 0f; bossWave = false;
            Active = this;
        }

        /// <summary>
        /// Resets every reaction this component drives: renderers revert to their materials, the
        /// global ring amplitude is written as zero and painted lights lose the portal boost.
        /// </summary>
        private void OnDisable()
        {
            if (Active == this) Active = null;
            beats.Clear();
            Pulse = 0f; bossWave = false;
            ClearBlocks();
            ringAmp = 0f; WriteRing();
            if (portal != null) portal.pulseScale = 1f;   // иначе уже распустившийся портал остаётся раздутым до конца боя (2026-10-14)
            PaintedPileLights.PortalBoost = 0f;
        }

        /// <summary>
        /// x and y hold the ring centre's world x and z, z the front radius and w the amplitude
        /// multiplied by fade.
        /// </summary>
        private static readonly int Rift = Shader.PropertyToID("_RgRift");
        private static readonly int Rift2 = Shader.PropertyToID("_RgRift2");      // x = 1/ширина фронта, y = 1/дальность кольца
        private static readonly int RimColor = Shader.PropertyToID("_RimColor");
        private static readonly int HighlightColor = Shader.PropertyToID("_HighlightColor");
        private static readonly int Emission = Shader.PropertyToID("_Emission");
        private static readonly int GlowColor2 = Shader.PropertyToID("_GlowColor2");
        private static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        private static readonly int GlowStrength = Shader.PropertyToID("_GlowStrength");
        private static readonly int Tint = Shader.PropertyToID("_Tint");

        /// <summary>Имена реакторов в сцене — по ним реакторы ищутся, если ссылка пуста.</summary>
        public const string CrystalsName = "Rift crystals";
        /// <summary>
        /// Exact GameObject names matched by Named in OnEnable.
        /// </summary>
        public const string CracksName = "Rift cracks";
        public const string GroundLightName = "Rift light";
        public const string HazeName = "Haze";
        public const string MotesName = "Violet motes";

        /// <summary>
        /// Рендереры декорации 'Painted decor • {id}' и их исходные значения. Ищутся заново, пока
        /// список пуст или ссылка битая.
        /// </summary>
        private static void FindDecor<T>(string id, System.Collections.Generic.List<(Renderer r, T v)> list, System.Func<Material, T> value)
        {
            // An empty id clears the list. Otherwise the list is rebuilt only when it is empty or
            // holds a destroyed renderer, by scanning every PaintedPile, including inactive ones,
            // with that exact name and adding each child MeshRenderer that has a material. A
            // search that finds nothing leaves the list empty, so it runs again the next time
            // blocks are first applied.
            if (string.IsNullOrEmpty(id)) { list.Clear(); return; }
            bool stale = list.Count == 0;
            foreach (var d in list) if (d.r == null) { stale = true; break; }
            if (!stale) return;
            list.Clear();
            string name = "Painted decor • " + id;
            foreach (PaintedPile p in Object.FindObjectsByType<PaintedPile>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (p == null || p.name != name) continue;
                foreach (var mr in p.GetComponentsInChildren<MeshRenderer>(true))
                    if (mr.sharedMaterial != null) list.Add((mr, value(mr.sharedMaterial)));
            }
        }

        /// <summary>
        /// A missing renderer, material or property gives black, so any later multiplication of it
        /// stays black.
        /// </summary>
        private static Color Get(Renderer r, int id)
            => r != null && r.sharedMaterial != null && r.sharedMaterial.HasProperty(id) ? r.sharedMaterial.GetColor(id) : Color.black;

        /// <summary>
        /// Without settings nothing happens, not even the gust or the counter. The pulse runs only
        /// on boss waves at a quality level of at least pulseMinimumLevel. The first beat lands 0.1
        /// s from now. With now = 10 and beatInterval = 2, it lands at 10.1 and the next regular
        /// beat at 12.1.
        /// </summary>
        private void OnWave(bool boss)
        {
            if (settings == null) return;
            Events++;
            float gust = boss ? settings.bossWaveGust : settings.waveGust;
            if (gust > 0f) ArenaWind.Gust(gust, settings.waveGustDuration);
            bossWave = boss && Level >= settings.pulseMinimumLevel;
            if (!bossWave) return;
            float now = Time.time;
            beats.Clear();
            fadeStart = -1f;
            fade = 1f;
            climaxPlanned = false;
            climaxAt = -1f;
            lastEnd = -100f;
            regular = 0;
            Regular(now + 0.1f);
            nextBeat = now + 0.1f + settings.beatInterval;
        }

        /// <summary>Длина двойного удара.</summary>
        private float DoubleLength => 2f * (settings.fastAttack + settings.fastFall) + settings.doubleGap;

        /// <summary>
        /// Leaving combat stops scheduling but lets beats already queued play out. When the boss
        /// appears, the exit fade starts and beats that have not begun yet are dropped.
        /// </summary>
        private void OnTick(bool combat, float secondsToBoss)
        {
            if (!bossWave || settings == null) return;
            if (!combat) { bossWave = false; return; }
            float now = Time.time;
            if (secondsToBoss <= 0f)
            {
                bossWave = false;
                fadeStart = now;
                for (int i = beats.Count - 1; i >= 0; i--)
                    if (beats[i].time > now) beats.RemoveAt(i);
                return;
            }
            // Runs once, as soon as the remaining time fits only a double beat plus exitMargin.
            // The beat is squeezed between the end of the last beat and exitMargin before the
            // boss. With secondsToBoss 1.3, exitMargin 0.5, DoubleLength 1.0, now 20 and lastEnd
            // 20.1: exit 20.8, from 20.15, room 0.65, scale 0.65, climaxAt 20.15.
            if (!climaxPlanned && secondsToBoss <= DoubleLength + settings.exitMargin && settings.emergeStrength > 0f)
            {
                climaxPlanned = true;
                float exit = now + secondsToBoss - settings.exitMargin;
                float from = Mathf.Max(now, lastEnd + 0.05f);
                float room = exit - from;
                float length = DoubleLength;
                float scale = room >= length ? 1f : room / length;
                // Below minClimaxSpeed the climax is skipped, but climaxPlanned stays true, so it
                // is not retried and no more regular beats are added.
                if (scale >= settings.minClimaxSpeed)
                {
                    climaxAt = exit - length * scale;
                    Events++;
                    LastStep = 5;
                    // The climax is at least as strong as the next regular step would have been.
                    Add(climaxAt, Mathf.Max(settings.emergeStrength, StepStrength(Mathf.Min(regular + 1, 4))), true, scale);
                }
            }
            if (now >= nextBeat && settings.beatInterval > 0f)
            {
                // need is the length of the next beat, which is doubled from step 3 on. left keeps
                // room for the climax. With secondsToBoss 4, exitMargin 0.5 and DoubleLength 1.0,
                // left is 2.5, so a doubled beat still fits.
                float need = Mathf.Min(regular + 1, 4) >= 3 ? DoubleLength : settings.beatAttack + settings.beatFall;
                float left = secondsToBoss - settings.exitMargin - (settings.emergeStrength > 0f ? DoubleLength : 0f);
                if (!climaxPlanned && need <= left) Regular(now);
                nextBeat += settings.beatInterval;
                // If ticks stopped for longer than an interval, the schedule restarts from now
                // instead of firing missed beats one after another.
                if (nextBeat < now) nextBeat = now + settings.beatInterval;
            }
        }

        /// <summary>
        /// Steps at or below 1 use step1Strength, and steps of 4 and above use step4Strength.
        /// </summary>
        private float StepStrength(int step)
        {
            if (step <= 1) return settings.step1Strength;
            if (step == 2) return settings.step2Strength;
            if (step == 3) return settings.step3Strength;
            return settings.step4Strength;
        }

        /// <summary>
        /// The step rises by one per regular beat and caps at 4; steps 3 and 4 become double beats.
        /// </summary>
        private void Regular(float time)
        {
            regular++;
            int step = Mathf.Min(regular, 4);
            LastStep = step;
            Add(time, StepStrength(step), step >= 3);
        }

        /// <summary>
        /// Rejects silent beats, a full queue and a RiftPulse of 0. Scale is floored at 0.1.
        /// lastEnd records the end of the latest-ending beat, and the climax placement starts after
        /// it.
        /// </summary>
        private void Add(float time, float amp, bool doubled, float scale = 1f)
        {
            if (amp <= 0f || beats.Count >= 12 || GraphicsQuality.RiftPulse == 0) return;
            var beat = new Beat { time = time, amp = amp, doubled = doubled, scale = Mathf.Max(0.1f, scale) };
            beats.Add(beat);
            Beats++;
            lastBeat = Mathf.Max(lastBeat, time);
            lastEnd = Mathf.Max(lastEnd, time + Life(beat, settings));
        }

        /// <summary>
        /// Smoothstep rise to 1 at t = attack, then smoothstep fall to 0 at attack + fall. With
        /// attack 0.2 and t 0.1: u is 0.5, which gives 0.5.
        /// </summary>
        private static float Smooth(float t, float attack, float fall)
        {
            if (t < 0f) return 0f;
            if (t < attack)
            {
                float u = t / attack;
                return u * u * (3f - 2f * u);
            }
            float d = 1f - (t - attack) / fall;
            if (d <= 0f) return 0f;
            return d * d * (3f - 2f * d);
        }

        /// <summary>
        /// Delay from the start of a double beat to its second pulse: one full fast pulse plus
        /// doubleGap.
        /// </summary>
        private static float SecondPulse(ArenaReactionsSettings s) => s.fastAttack + s.fastFall + s.doubleGap;

        /// <summary>
        /// For a double beat this equals DoubleLength, and in both cases it is stretched by scale.
        /// </summary>
        private static float Life(Beat b, ArenaReactionsSettings s)
            => (b.doubled ? SecondPulse(s) + s.fastAttack + s.fastFall : s.beatAttack + s.beatFall) * b.scale;

        /// <summary>
        /// Dividing t by scale squeezes the envelope in time and leaves its height unchanged.
        /// </summary>
        private static float Shape(Beat b, float t, ArenaReactionsSettings s)
        {
            t /= b.scale;
            if (!b.doubled) return Smooth(t, s.beatAttack, s.beatFall);
            // The second bump starts doubleGap after the first bump has fallen away.
            return Smooth(t, s.fastAttack, s.fastFall) + Smooth(t - SecondPulse(s), s.fastAttack, s.fastFall);
        }

        /// <summary>
        /// Only the active instance drives the shared globals. Below full RiftPulse quality the
        /// ring is cut every frame, and when the pulse is not allowed, queued beats are dropped.
        /// </summary>
        private void Update()
        {
            if (Active != this || settings == null) return;
            ArenaReactionsSettings s = settings;
            float now = Time.time;
            int quality = GraphicsQuality.RiftPulse;
            bool allowed = Level >= s.pulseMinimumLevel && quality != 0;
            if (quality != 2) ringAmp = 0f;
            if (!allowed) { beats.Clear(); bossWave = false; }

            float pulse = 0f;
            // The loop runs backwards so RemoveAt does not skip entries; expired beats are removed
            // before they add to the pulse.
            for (int i = beats.Count - 1; i >= 0; i--)
            {
                Beat b = beats[i];
                float age = now - b.time;
                if (age > Life(b, s)) { beats.RemoveAt(i); continue; }
                // Beat onsets launch the ring and motes only while no exit fade runs. Each launch
                // restarts the single ring with the newest beat's amplitude.
                if (age >= 0f && !b.launched && fadeStart < 0f)
                {
                    b.launched = true;
                    beats[i] = b;
                    if (s.radialBend > 0f && ArenaWind.KeywordOn && quality == 2)
                    {
                        ringStart = now;
                        ringAmp = b.amp * s.radialBend;
                    }
                    Motes(b.amp, s);
                }
                // The second pulse of a double beat fires its own mote burst once its scaled delay
                // has passed.
                if (b.doubled && age >= SecondPulse(s) * b.scale && !b.secondLaunched)
                {
                    b.secondLaunched = true;
                    beats[i] = b;
                    Motes(b.amp, s);
                }
                pulse += b.amp * Shape(b, age, s);
            }

            // Linear fade over exitFade seconds (at least 0.01). With exitFade 2, one second after
            // the boss appears fade is 0.5; at 0 the queue and ring are cleared.
            fade = fadeStart < 0f ? 1f : Mathf.Clamp01(1f - (now - fadeStart) / Mathf.Max(0.01f, s.exitFade));
            if (fadeStart >= 0f && fade <= 0f) { beats.Clear(); ringAmp = 0f; }
            pulse *= fade;
            // Levels below 2 use the medium strength.
            if (Level < 2) pulse *= s.mediumPulse;
            Pulse = pulse;

            // When surroundingsNeedFull is set, tint decor and painted lights react only at
            // RiftPulse 2.
            bool surroundings = !s.surroundingsNeedFull || quality == 2;
            // Near-zero pulses remove the blocks instead of writing values that equal the base
            // ones.
            if (pulse > 0.002f) ApplyBlocks(pulse, s, surroundings);
            else ClearBlocks();
            PaintedPileLights.PortalBoost = surroundings ? pulse * s.paintedLight : 0f;
            // Swelling is capped at pulse 1.6: with portalSwell 0.1 and pulse 2, the scale is
            // 1.16.
            if (portal != null) portal.pulseScale = 1f + s.portalSwell * Mathf.Min(pulse, 1.6f);

            if (ringAmp > 0f)
            {
                // The front starts 0.4 units from the centre and grows at ringSpeed; it ends past
                // ringReach + ringWidth or when the wind keyword turns off.
                ringFront = 0.4f + (now - ringStart) * s.ringSpeed;
                if (ringFront > s.ringReach + s.ringWidth || !ArenaWind.KeywordOn) ringAmp = 0f;
            }
            // Writes while the ring lives, plus one frame after it ends to zero the amplitude.
            if (ringAmp > 0f || ringApplied) WriteRing();
        }

        private void Motes(float amp, ArenaReactionsSettings s)
        {
            // With moteBurst 20 and amp 0.35, seven particles are emitted; an inactive mote system
            // emits none.
            int count = Mathf.RoundToInt(s.moteBurst * amp);
            if (count > 0 && motes != null && motes.gameObject.activeInHierarchy) motes.Emit(count);
        }

        private void ApplyBlocks(float p, ArenaReactionsSettings s, bool surroundings)
        {
            // Decor is looked up only when blocks go from cleared to applied, not every frame.
            if (!blocksApplied)
            {
                if (s.glowDecorBoost > 0f)
                    FindDecor(s.glowDecor, glowDecor, m => m.HasProperty(GlowStrength) ? m.GetFloat(GlowStrength) : 0f);
                if (s.tintDecorBoost > 0f)
                    FindDecor(s.tintDecor, tintDecor, m => m.HasProperty(Tint) ? m.GetColor(Tint) : Color.white);
            }
            if (s.glowDecorBoost > 0f)
            {
                foreach (var d in glowDecor)
                {
                    // A zero original glow strength would stay zero after multiplying, so that
                    // renderer is skipped.
                    if (d.r == null || d.k <= 0f) continue;
                    block.Clear();
                    block.SetFloat(GlowStrength, d.k * (1f + p * s.glowDecorBoost));
                    d.r.SetPropertyBlock(block);
                }
            }
            foreach (var d in tintDecor)
            {
                if (d.r == null) continue;
                // When surroundings may not react, the tint block is removed so the decor shows
                // its material tint.
                if (s.tintDecorBoost > 0f && surroundings)
                {
                    float k = 1f + p * s.tintDecorBoost;
                    block.Clear();
                    block.SetColor(Tint, new Color(d.c.r * k, d.c.g * k, d.c.b * k, d.c.a));
                    d.r.SetPropertyBlock(block);
                }
                else d.r.SetPropertyBlock(null);
            }
            if (opening != null)
            {
                block.Clear();
                block.SetColor(RimColor, rim * (1f + p * s.portalGlow));
                // The highlight rises at 0.6 of the rim's rate.
                block.SetColor(HighlightColor, highlight * (1f + p * s.portalGlow * 0.6f));
                opening.SetPropertyBlock(block);
            }
            if (crystals != null)
            {
                block.Clear();
                block.SetFloat(Emission, emission * (1f + p * s.crystalGlow));
                crystals.SetPropertyBlock(block);
            }
            if (cracks != null)
            {
                block.Clear();
                block.SetColor(GlowColor2, crackGlow * (1f + p * s.crackGlow));
                cracks.SetPropertyBlock(block);
            }
            if (groundLight != null)
            {
                Color c = groundColour;
                // Only alpha grows, so the ground light's colour stays the same while it gets
                // stronger.
                c.a *= 1f + p * s.groundGlow;
                block.Clear();
                block.SetColor(BaseColor, c);
                groundLight.SetPropertyBlock(block);
            }
            if (hazeRenderer != null)
            {
                Color c = hazeColour;
                float k = 1f + p * s.hazeGlow;
                block.Clear();
                // Haze brightens in RGB while its alpha stays the same.
                block.SetColor(BaseColor, new Color(c.r * k, c.g * k, c.b * k, c.a));
                hazeRenderer.SetPropertyBlock(block);
            }
            blocksApplied = true;
        }

        private void ClearBlocks()
        {
            // Null blocks make each renderer show its material values again; the decor lists are
            // kept for the next time blocks are applied.
            if (!blocksApplied) return;
            if (opening != null) opening.SetPropertyBlock(null);
            if (crystals != null) crystals.SetPropertyBlock(null);
            if (cracks != null) cracks.SetPropertyBlock(null);
            if (groundLight != null) groundLight.SetPropertyBlock(null);
            if (hazeRenderer != null) hazeRenderer.SetPropertyBlock(null);
            foreach (var d in glowDecor) if (d.r != null) d.r.SetPropertyBlock(null);
            foreach (var d in tintDecor) if (d.r != null) d.r.SetPropertyBlock(null);
            blocksApplied = false;
        }

        private void WriteRing()
        {
            // Only x and z of the centre are written, so the ring lies in the ground plane around
            // the portal, or around this object when there is no portal.
            Vector3 centre = portal != null ? portal.transform.position : transform.position;
            ArenaReactionsSettings s = settings;
            Shader.SetGlobalVector(Rift, new Vector4(centre.x, centre.z, ringFront, ringAmp * fade));
            // Width and reach are sent as reciprocals, clamped to at least 0.1 and 0.5; without
            // settings both are zero.
            Shader.SetGlobalVector(Rift2, s != null
                ? new Vector4(1f / Mathf.Max(0.1f, s.ringWidth), 1f / Mathf.Max(0.5f, s.ringReach), 0f, 0f)
                : Vector4.zero);
            ringApplied = ringAmp > 0f;
        }
    }
}
