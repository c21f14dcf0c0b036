/*
 * Stores tuning values for 3D wheat and grass on the arena in a ScriptableObject asset, and
 * defines three small scene components. Nothing in the settings class reads its own fields; it
 * only holds data. The flicker component rewrites its Light's intensity every frame from two sine
 * waves. The occluder records its child renderers' authored state, fades a `_Visibility` shader
 * value between shown and hidden, and restores that state when shown or disabled. The portal turns
 * an opening transform to the camera each late update and sizes it from its width, height and
 * pulse factor.
 */
using System;
using UnityEngine;

namespace BrineTix
{
    /// <summary>
    /// Adds a menu entry so instances of this asset can be created from Unity's Create menu.
    /// </summary>
    [CreateAssetMenu(menuName = "BrineTix/Arena 3D grass", fileName = "Arena 3D grass")]
    public sealed class ArenaGrass3DSettings : ScriptableObject
    {
        [Tooltip("С какого уровня графики — Hybrid: нарисованные поля + 3D-колосья, окрашенные цветом картинки, и 3D-трава (2 «Высокое»).")]
        [Range(2, 3)]
        public int hybridLevel = 2;
        [Tooltip("С какого уровня графики — Only3D: нарисованные пятна полей скрыты, густая 3D-пшеница и больше травы (3 «Ультра»). Hybrid на этом уровне выключается.")]
        [Range(2, 3)]
        public int only3DLevel = 3;
        [Tooltip("Какие нарисованные пятна (id в Arena 1 board.asset → paintedDecor) скрываются в Only3D и притемняются в Hybrid (по началу имени).")]
        public string hiddenPaintedPrefix = "autumn grass";
        [Tooltip("Hybrid: множитель цвета нарисованных пятен полей под 3D-колосьями (1 — как было). Чуть темнее и теплее — картинка читается как тень под колосьями, а не как второй слой пшеницы. Действует сразу.")]
        public Color hybridPaintedTint = new Color(0.80f, 0.74f, 0.66f, 1f);

        [Header("Раскладка (действует после пересборки: BrineTix → Environment → Build Arena 1 3D Grass)")]
        [Tooltip("Зерно раскладки. Одно и то же зерно — одна и та же раскладка.")]
        public int seed = 2510;
        [Tooltip("Hybrid: пучков 3D-пшеницы на м² внутри массивов пшеницы (массивы — крупные пятна пшеницы на картинке; вне них 3D нет).")]
        [Range(0f, 80f)]
        public float hybridWheatDensity = 26f;
        [Tooltip("Hybrid: размер размытия, по которому картинка делится на массивы пшеницы, м (больше — крупнее и цельнее массивы).")]
        [Range(0.1f, 1.5f)]
        public float hybridMassBlur = 0.5f;
        [Tooltip("Hybrid: порог массива (0–1 по маске «оранжевая пшеница»). Выше — меньше массивов.")]
        [Range(0f, 1f)]
        public float hybridMassThreshold = 0.30f;
        [Tooltip("Hybrid: насколько осветлить тёмные стебли у корня (0 — как в модели), чтобы они не торчали тёмными штрихами из светлой картинки.")]
        [Range(0f, 1f)]
        public float hybridStemLift = 0.40f;
        [Tooltip("Hybrid: насколько сдвинуть цвет картинки к тёплому золоту (0 — точный цвет картинки).")]
        [Range(0f, 1f)]
        public float tintLift = 0.10f;
        public Color tintLiftColour = new Color(1f, 0.74f, 0.38f, 1f);

        [Tooltip("Only3D: пучков 3D-пшеницы на м² в гуще поля.")]
        [Range(0f, 80f)]
        public float only3DWheatDensity = 40f;
        [Tooltip("Only3D: пучков осенней травы на м² между колосьями (закрывает землю).")]
        [Range(0f, 60f)]
        public float only3DFillerDensity = 24f;
        [Tooltip("Only3D: множитель цвета золотых колосьев (линейный; белый — цвет модели, вечером лимонно-жёлтый). Сдвинут к оранжево-золотому цвету нарисованных полей.")]
        public Color only3DTint = new Color(1f, 0.50f, 0.22f, 1f);
        [Tooltip("Only3D: разброс яркости и оттенка пучков (0 — все одного цвета).")]
        [Range(0f, 0.4f)]
        public float only3DColourVariation = 0.20f;
        [Tooltip("Размер пучков пшеницы (множитель модели, мин–макс). 1 — высота модели 0,52–0,66 м.")]
        public Vector2 wheatScale = new Vector2(1.20f, 1.55f);
        [Tooltip("Доля примятых пучков в гуще поля; у дорог, кромки и предметов — Trampled Near.")]
        [Range(0f, 1f)]
        public float trampledShare = 0.04f;
        /// <summary>
        /// This field has no tooltip of its own; the trampledShare tooltip names it as the share
        /// used near roads, edges and objects.
        /// </summary>
        [Range(0f, 1f)]
        public float trampledNear = 0.40f;

        [Header("Трава («Высокое» и выше; на «Ультра» добавляется ещё слой)")]
        [Tooltip("Пучков на м² в полосе вдоль внешнего края доски (Edge/Fresh/Olive).")]
        [Range(0f, 80f)]
        public float edgeGrassDensity = 40f;
        [Tooltip("Ширина этой полосы, м.")]
        [Range(0.2f, 3f)]
        public float edgeBand = 1.10f;
        [Tooltip("Пучков на м² на лугу дальше от доски.")]
        [Range(0f, 40f)]
        public float meadowGrassDensity = 9f;
        [Tooltip("Пучков осенней травы на м² по краю пятен полей.")]
        [Range(0f, 40f)]
        public float fieldBorderDensity = 18f;
        [Tooltip("Пучков сухой травы на м² вокруг разлома.")]
        [Range(0f, 40f)]
        public float riftGrassDensity = 20f;
        [Tooltip("«Ультра»: дополнительный слой травы — доля от плотностей выше (0,6 — на 60 % гуще).")]
        [Range(0f, 2f)]
        public float ultraGrassExtra = 0.6f;
        [Tooltip("Размер пучков травы (мин–макс).")]
        public Vector2 grassScale = new Vector2(1.30f, 2.00f);
        [Tooltip("Доля плотности под нижней панелью интерфейса (мировая Z ниже края доски): там трава почти не видна.")]
        [Range(0f, 1f)]
        public float underHudShare = 0.20f;
        [Tooltip("Прямоугольник раскладки травы (мировые X мин/макс, Z мин/макс): за ним на экране ничего не видно.")]
        public Vector4 area = new Vector4(-13.6f, 9.2f, -6.6f, 7.6f);
        [Tooltip("Левая граница пшеницы (мировая X): в виде сверху видно дальше влево, чем в наклонном (до ≈ −16 м).")]
        public float wheatMinX = -16.6f;

        [Header("Под панелями интерфейса и там, где луг виден (25.10.2026, «Усиление «Высокого»»; после пересборки)")]
        [Tooltip("Зона плиток (мировые X мин/макс, Z мин/макс): слева от доски, где на экране лежит панель игроков (раскладка на 8 игроков, 20:9: наклонный вид ≈ X −12,3…−8,2, Z −3,5…5,1; сверху ≈ X −16,7…−11,2, Z −4…4,2). Пучки здесь собираются в плитки 1,5 × 2 м, границы подогнаны под панель; плитку, целиком закрытую панелью, игра не рисует.")]
        public Vector4 coverZone = new Vector4(-17.6f, -8.6f, -3.3f, 5.5f);
        [Tooltip("Размер плитки, м (X, Z). 0 — без плиток (как раньше).")]
        public Vector2 coverTile = new Vector2(1.5f, 2f);
        [Tooltip("Дополнительный слой травы («Высокое» и выше) — доля от плотностей травы — там, где в раскладке на 8 игроков луг виден в наклонном виде (зоны ниже).")]
        [Range(0f, 2f)]
        public float visibleGrassBoost = 0.50f;
        /// <summary>
        /// Each element uses the (min X, max X, min Z, max Z) packing. The two defaults meet at X =
        /// -8.2: the first runs right from there over Z -4.1…7.6, and the second runs left over the
        /// strip Z 5.1…7.6.
        /// </summary>
        [Tooltip("Зоны дополнительной травы (мировые X мин/макс, Z мин/макс): полосы вокруг доски, между доской и стеной, над панелью игроков; не под панелью игроков и не под нижней панелью.")]
        public Vector4[] visibleBoostZones = new[]
        {
            new Vector4(-8.2f, 9.3f, -4.1f, 7.6f),
            new Vector4(-12.5f, -8.2f, 5.1f, 7.6f),
        };
    }

    // Мигание факела: слабая синусоидальная вариация интенсивности источника света.
    [RequireComponent(typeof(Light))]
    public sealed class ArenaLightFlicker : MonoBehaviour
    {
        /// <summary>
        /// This is the centre value of the oscillation. Light.intensity is overwritten every frame,
        /// so edits made to the Light itself don't last.
        /// </summary>
        public float baseIntensity = 1f;
        /// <summary>
        /// Shifts both waves (the second by phase × 1.7), so torches with different phases don't
        /// pulse in step.
        /// </summary>
        public float phase;
        Light source;

        /// <summary>
        /// RequireComponent makes sure a Light exists when this component is added.
        /// </summary>
        void Awake() => source = GetComponent<Light>();

        void Update()
        {
            if (!source) return;
            var t = Time.time * 6.3f + phase;
            // The two waves have amplitudes 0.06 and 0.04, so the factor stays within 0.90–1.10; a
            // base of 2 gives 1.8–2.2. Because Time.time stops when timeScale is 0, the flicker
            // freezes while paused.
            source.intensity = baseIntensity * (1f + Mathf.Sin(t) * 0.06f + Mathf.Sin(Time.time * 13.1f + phase * 1.7f) * 0.04f);
        }
    }

    // The instance keeps the authored renderer state and fades a shared visibility
    // value towards zero while hidden, restoring the original state when shown.
    public sealed class ArenaOccluder : MonoBehaviour
    {
        static readonly int VisibilityId = Shader.PropertyToID("_Visibility");

        /// <summary>
        /// This array and originallyForcedOff are parallel, one entry per renderer.
        /// </summary>
        Renderer[] parts;
        bool[] originallyForcedOff;
        MaterialPropertyBlock properties;
        Bounds bounds;
        float visibility = 1f;

        public bool Hidden { get; private set; }
        public Bounds WorldBounds => bounds;

        /// <summary>
        /// Before collecting renderers again, the previous set is given back its recorded
        /// forceRenderingOff and its block is cleared. This keeps a repeated call from leaving
        /// renderers stuck hidden.
        /// </summary>
        public void Prepare()
        {
            if (parts != null && originallyForcedOff != null && parts.Length == originallyForcedOff.Length)
            {
                for (var index = 0; index < parts.Length; index++)
                    if (parts[index])
                    {
                        parts[index].forceRenderingOff = originallyForcedOff[index];
                        parts[index].SetPropertyBlock(null);
                    }
            }
            // Hidden is kept, so Update fades back out if the occluder is still hidden.
            visibility = 1f;
            // The true argument includes inactive children, so their state is recorded as well.
            parts = GetComponentsInChildren<Renderer>(true);
            originallyForcedOff = new bool[parts.Length];
            properties = new MaterialPropertyBlock();
            // The zero-size box at the pivot is used only when there are no renderers; otherwise
            // the first renderer's bounds replace it, so the pivot isn't included.
            bounds = new Bounds(transform.position, Vector3.zero);
            for (var index = 0; index < parts.Length; index++)
            {
                originallyForcedOff[index] = parts[index].forceRenderingOff;
                if (index == 0) bounds = parts[index].bounds;
                else bounds.Encapsulate(parts[index].bounds);
            }
        }

        public void SetHidden(bool hidden)
        {
            if (parts == null) Prepare();
            Hidden = hidden;
            // Without ExecuteAlways, Update doesn't run in edit mode, so the final state is
            // applied at once there. In play mode only the target is stored and Update fades
            // toward it.
            if (!Application.isPlaying) Apply(hidden ? 0f : 1f);
        }

        void Update()
        {
            if (parts == null || properties == null) Prepare();
            var target = Hidden ? 0f : 1f;
            if (visibility != target)
                Apply(Mathf.MoveTowards(visibility, target, Time.unscaledDeltaTime / 0.18f));
        }

        void Apply(float amount)
        {
            visibility = amount;
            properties.SetFloat(VisibilityId, visibility);
            for (var index = 0; index < parts.Length; index++)
                if (parts[index])
                {
                    // Renderers that were authored as forced off stay off. At zero visibility, all
                    // renderers are skipped entirely.
                    parts[index].forceRenderingOff = originallyForcedOff[index] || visibility <= 0f;
                    parts[index].SetPropertyBlock(
                        visibility >= 1f || visibility <= 0f ? null : properties);
                }
        }

        void OnEnable()
        {
            if (parts == null || properties == null) Prepare();
        }

        /// <summary>
        /// Clears Hidden and shows everything fully, so a disabled occluder never leaves renderers
        /// forced off.
        /// </summary>
        void OnDisable()
        {
            if (parts != null && properties != null)
            {
                Hidden = false;
                Apply(1f);
            }
        }
    }

    // Each portal's opening faces the camera, keeping its width, height and
    // centre in camera space.
    public sealed class ArenaPortal : MonoBehaviour
    {
        [Min(0.1f)] public float width = 1.05f;
        [Min(0.1f)] public float height = 1.95f;
        /// <summary>
        /// Not serialized, so it resets to 1 on load. It scales the width, the height and the lift
        /// together.
        /// </summary>
        [NonSerialized] public float pulseScale = 1f;
        public Transform opening;
        Camera view;

        void LateUpdate()
        {
            // Camera.main is queried again only while no camera is cached or the cached one was
            // destroyed.
            if (!view) view = Camera.main;
            if (view) FaceCamera(view);
        }

        /// <summary>
        /// The opening is lifted along the camera's up axis by 0.4 of the scaled height and copies
        /// the camera's rotation, so it stays parallel to the screen. With the defaults it is
        /// lifted 0.78 m and scaled 1.05 × 1.95 × 1.
        /// </summary>
        public void FaceCamera(Camera camera)
        {
            if (!opening || !camera) return;
            opening.SetPositionAndRotation(transform.position +
                                           camera.transform.up * (height * pulseScale * 0.4f),
                                           camera.transform.rotation);
            opening.localScale = new Vector3(width * pulseScale, height * pulseScale, 1f);
        }
    }
}
