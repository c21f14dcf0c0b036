using System;
using UnityEngine;

namespace BrineTix {
// Flames and embers over the burning quarter. Flames are ArenaFlame cards with
// halo renderers behind them; embers are one pooled particle system that is
// emitted from every lit flame and carried by the arena wind. Only the full mode
// shows halos, embers and ash; below it the flipbook runs at lowFps and, in the
// lowest mode, without frame blending. On a boss wave (ArenaBossMood) the flames
// grow brighter and taller.
[DisallowMultipleComponent]
public sealed class CityFire : MonoBehaviour {
  static readonly int BoostId = Shader.PropertyToID("_RgCityFireBoost");
  static readonly int FpsId = Shader.PropertyToID("_RgCityFireFps");
  static readonly int BlendId = Shader.PropertyToID("_RgCityFireBlend");
  static readonly int Wind0 = Shader.PropertyToID("_RgWind0");

  [Tooltip("Искры (EM1) — одна система на все пожары; излучает этот компонент.")]
  public ParticleSystem embers;
  [Tooltip("Ореолы за карточками пламени («Высокое»+).")]
  public Renderer[] halos;
  [Tooltip("Пламена (записываются построителем).")]
  public ArenaFlame[] flames;
  [Tooltip("Тлеющие угольки, медленно летящие над горящим кварталом: штук в секунду на всю область (0 — нет). «Высокое»+, только при включённом «Ветре»."),
   Range(0f, 5f)]
  public float ashRate;

  [Range(0, 4)] public int fullLevel = 2;
  [Range(0, 4)] public int liteLevel = 1;
  [Tooltip("Кадров в секунду (лист FL1, 16 кадров по кругу) на «Среднем» и выше.")]
  [Range(0f, 30f)] public float fps = 5f;
  [Tooltip("Кадров в секунду на «Низком» (без смешивания кадров)."), Range(0f, 30f)]
  public float lowFps = 3f;
  [Tooltip("Искр в секунду на одно пламя (в порыв больше)."), Range(0, 30)]
  public float emberRate = 1f;
  [Range(0f, 6f)] public float emberGust = 1.2f;
  public Vector2 emberLife = new Vector2(1.5f, 2.6f);
  public Vector2 emberSize = new Vector2(0.05f, 0.1f);
  public Vector2 emberRise = new Vector2(0.45f, 0.9f);
  [Tooltip("Снос искр ветром арены (м/с на единицу силы ветра)."),
   Range(0f, 3f)]
  public float emberWind = 0.35f;

  // Boss mood: inactive unless ArenaBossMood is raised.
  [Header("Настроение на волне босса и тлеющий пепел")]
  [Tooltip("На волне босса (ArenaBossMood) пламя ярче на эту долю и выше на её половину («Высокое»+; 10 с туда и обратно)."),
   Range(0f, 1f)]
  public float bossFlare = 0.25f;
  [Tooltip("Где рождаются угольки (мир): над крышами горящего квартала у края кадра, не над полем.")]
  public Bounds ashArea = new Bounds(new Vector3(9f, 1.5f, -3.7f), new Vector3(2f, 1f, 3f));
  public Vector2 ashLife = new Vector2(5f, 7.5f);
  public Vector2 ashSize = new Vector2(0.05f, 0.08f);
  public Vector2 ashRise = new Vector2(0.08f, 0.18f);
  [Tooltip("Снос угольков ветром арены (м/с на единицу силы ветра + порыва)."), Range(0f, 2f)]
  public float ashWind = 0.3f;

  float[] baseWidth;
  float[] baseHeight;
  float ashDebt;
  float appliedFlare = -1f;
  int applied = -1;
  ArenaEnvironment environment;
  float[] debt;
  /// <summary>
  /// Fixed seed, so the ember and ash scatter follow the same random sequence on every run.
  /// </summary>
  readonly System.Random rng = new System.Random(1811);

  public int Mode => applied >= 0 ? applied : 0;

  void OnEnable() {
    // Setting applied to -1 makes the next LateUpdate reapply halos and embers, whatever state
    // they were left in.
    environment = GetComponentInParent<ArenaEnvironment>(true);
    applied = -1;
  }

  void LateUpdate() {
    if (!Application.isPlaying)
      return;
    var level = environment ? environment.quality : GraphicsQuality.Level;
    // With the defaults (fullLevel 2, liteLevel 1), level 0 gives mode 0, level 1 gives mode 1,
    // and level 2 and up give mode 2.
    var mode = level >= fullLevel
      ? 2
      : level >= liteLevel ? 1 : 0;
    if (mode != applied)
      Apply(mode);
    Shader.SetGlobalFloat(FpsId, mode > 0 ? fps : lowFps);
    Shader.SetGlobalFloat(BlendId,
      mode > 0 ? 1f : 0f);
    // Below full mode k is 0, which puts the flames back at their base size.
    Flare(mode == 2 ? bossFlare * ArenaBossMood.Amount : 0f);
    if (mode == 2) {
      Emit(Time.deltaTime);
      Ash(Time.deltaTime);
    }
  }

  // The flame brightness boost + the flame scale follow the boss wave.
  public float FlareNow => Mathf.Max(0f, appliedFlare);

  void Flare(float k) {
    // Changes under 0.002 are ignored so flame sizes are not rewritten every frame, except a return
    // to 0, which snaps the flames back to their base size. appliedFlare starts at -1, so the
    // first call always applies.
    if (Mathf.Abs(k - appliedFlare) < 0.002f && (k != 0f || appliedFlare == 0f))
      return;
    appliedFlare = k;
    Shader.SetGlobalFloat(BoostId, k);
    if (flames == null)
      return;
    // On the first call the flames are still unscaled. Later scales multiply these base sizes,
    // never the current ones, so repeated boosts do not compound.
    if (baseWidth == null || baseWidth.Length != flames.Length) {
      baseWidth = new float[flames.Length];
      baseHeight = new float[flames.Length];
      for (var i = 0; i < flames.Length; i++)
        if (flames[i]) {
          baseWidth[i] = flames[i].width;
          baseHeight[i] = flames[i].height;
        }
    }
    // Width and height grow by half the boost. For example, bossFlare 0.25 at full boss mood gives
    // k 0.25 and a scale of 1.125.
    var scale = 1f + k * 0.5f;
    for (var i = 0; i < flames.Length; i++)
      if (flames[i]) {
        flames[i].width = baseWidth[i] * scale;
        flames[i].height = baseHeight[i] * scale;
      }
  }

  void OnDisable() {
    // Restores the base sizes before the component stops. Resetting to -1 afterwards makes the
    // next enable apply the boost afresh.
    if (appliedFlare > 0f)
      Flare(0f);
    Shader.SetGlobalFloat(BoostId, 0f);
    appliedFlare = -1f;
  }

  // The smouldering ash: spawned anywhere in ashArea, in the calm as well as in
  // the gusts. Full mode only, with the wind on.
  void Ash(float dt) {
    if (!embers || ashRate <= 0f || dt <= 0f || !ArenaWind.KeywordOn || !GraphicsQuality.WindSetting)
      return;
    // Fractional spawns carry over between frames. At ashRate 0.4, one ember leaves every 2.5 s
    // whatever the frame rate.
    ashDebt += dt * ashRate;
    var spawn = Mathf.FloorToInt(ashDebt);
    ashDebt -= spawn;
    if (spawn == 0)
      return;
    // The x and y of this vector give the horizontal drift axis; z is the wind strength.
    var w = Shader.GetGlobalVector(Wind0);
    var axis = new Vector3(w.x, 0f, w.y);
    var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
    for (var n = 0; n < spawn; n++) {
      // extents are half sizes, so the default area (size 2×1×3 centred at x 9) spawns across x 8
      // to 10.
      var p = ashArea.center + Vector3.Scale(ashArea.extents,
        new Vector3(Rand(-1f, 1f), Rand(-1f, 1f), Rand(-1f, 1f)));
      var gust = (w.z + ArenaFire.Gust(p)) * ashWind * Rand(0.7f, 1.2f);
      emit.position = p;
      emit.velocity = Vector3.up * Rand(ashRise.x, ashRise.y) + axis * gust
        + new Vector3(Rand(-0.05f, 0.05f), 0f, Rand(-0.05f, 0.05f));
      emit.startLifetime = Rand(ashLife.x, ashLife.y);
      emit.startSize = Rand(ashSize.x, ashSize.y);
      emit.startColor = new Color(1f, 1f, 1f, Rand(0.55f, 0.9f));
      embers.Emit(emit, 1);
    }
  }

  public void Apply(int mode) {
    applied = mode;
    if (halos != null)
      foreach (var h in halos)
        if (h)
          h.enabled = mode == 2;
    if (!embers)
      return;
    var pr = embers.GetComponent<ParticleSystemRenderer>();
    if (mode == 2) {
      if (pr)
        pr.enabled = true;
      if (!embers.isPlaying)
        embers.Play();
    } else {
      // Clear removes live particles at once, and disabling the renderer keeps anything left over
      // from being drawn.
      embers.Clear();
      if (pr)
        pr.enabled = false;
    }
  }

  float Rand(float a, float b) => a + (float)rng.NextDouble() * (b - a);

  void Emit(float dt) {
    if (!embers || flames == null || dt <= 0f)
      return;
    // A new array, so pending fractions reset whenever the flame list changes size.
    if (debt == null || debt.Length != flames.Length)
      debt = new float[flames.Length];
    Vector3 axis;
    float wind;
    if (ArenaWind.KeywordOn) {
      var w = Shader.GetGlobalVector(Wind0);
      axis = new Vector3(w.x, 0f, w.y);
      wind = w.z;
    } else {
      // Wind off: a faint fixed drift.
      axis = new Vector3(1f, 0f, 0.4f).normalized;
      wind = 0.3f;
    }
    var emit = new ParticleSystem.EmitParams { applyShapeToPosition = false };
    for (var i = 0; i < flames.Length; i++) {
      var f = flames[i];
      if (!f || !f.isActiveAndEnabled)
        continue;
      var pos = f.transform.position;
      var gust = ArenaFire.Gust(pos);
      // Gusts raise the rate. With emberRate 1, gust 1 and emberGust 1.2, this flame emits 2.2
      // embers per second.
      debt[i] += dt * emberRate * (1f + gust * emberGust);
      var count = Mathf.FloorToInt(debt[i]);
      debt[i] -= count;
      for (var n = 0; n < count; n++) {
        var a = Rand(0f, Mathf.PI * 2f);
        // Embers start within 30% of the flame width from its centre, and between 25% and 80% of
        // its height.
        var r = Rand(0f, f.width * 0.3f);
        emit.position = pos + new Vector3(Mathf.Cos(a) * r, Rand(0.25f, 0.8f) * f.height,
          Mathf.Sin(a) * r);
        emit.velocity = Vector3.up * Rand(emberRise.x, emberRise.y)
          + axis * ((wind + gust) * emberWind * Rand(0.6f, 1.2f))
          + new Vector3(Rand(-0.2f, 0.2f), 0f, Rand(-0.2f, 0.2f));
        emit.startLifetime = Rand(emberLife.x, emberLife.y);
        emit.startSize = Rand(emberSize.x, emberSize.y);
        emit.startColor = Color.white;
        embers.Emit(emit, 1);
      }
    }
  }
}
}
