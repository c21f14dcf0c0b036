/*
 * Holds the tuning values that make our heroes and enemies easier to read in battle, and applies
 * them to the renderer. Current lazily finds the asset, and ApplyGlobals pushes rim, colour grade,
 * debris look and ground shade into global shader state, then retints every cached material copy.
 * ApplyRim swaps an actor's Lit or hero-shader materials for cached copies and records the
 * Structure it was built with. ThemeChanged and OnValidate compare that record with the current
 * Structure and ask GameApp to rebuild battle actors when they differ. HudPlate draws a bevelled
 * or pointed panel mesh, and ItemArtworkVisual builds circular framed item pictures.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace BrineTix
{
    [CreateAssetMenu(menuName = "BrineTix/Hero readability")]
    public sealed class HeroReadability : ScriptableObject
    {
        static readonly int HeroRimId = Shader.PropertyToID("_RgRimHero");
        static readonly int EnemyRimId = Shader.PropertyToID("_RgRimEnemy");
        static readonly int HeroGradeId = Shader.PropertyToID("_RgHeroGrade");
        /// <summary>
        /// Written on hero-shader copies only: MaskId gets 1, and SelectId gets 1 on enemy copies
        /// and 0 on hero copies.
        /// </summary>
        static readonly int MaskId = Shader.PropertyToID("_ClearCoatMask");
        static readonly int SelectId = Shader.PropertyToID("_ClearCoatSmoothness");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Cache shared by all actors, keyed by source material, enemy flag and whether the copy
        /// uses the hero shader. Entries whose key or copy has been destroyed are skipped by
        /// ApplyGlobals and rebuilt by ApplyRim, but never removed.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<(Material, bool, bool), Material> copies =
            new System.Collections.Generic.Dictionary<(Material, bool, bool), Material>();
        static HeroReadability current;
        static Shader heroShader;
        static Shader litShader;
        /// <summary>
        /// Structure as it was when ApplyRim last ran; null until the first actor is styled, so
        /// nothing asks for a rebuild before then.
        /// </summary>
        static (bool, bool, bool, float)? built;

        public static HeroReadability Current
        {
            get
            {
                // The Unity null check also treats a destroyed instance as missing, so it gets
                // loaded again.
                if (!current) current = Resources.Load<HeroReadability>("HeroReadability");
                if (!current)
                {
                    // Чистый проект без ассета — без падения; а создание — по требованию,
                    // детерминированно (Awake на порядок сцен не завязан).
                    current = CreateInstance<HeroReadability>();
                    // DontSave keeps the runtime-made instance out of saved scenes and assets.
                    current.hideFlags = HideFlags.DontSave;
                }
                return current;
            }
        }

        /// <summary>
        /// The clamp is wider than the inspector Range of 0.8 to 1.4, so it only matters for values
        /// set from code: 3 becomes 2.
        /// </summary>
        public static float DefenderScale => Mathf.Clamp(Current.defenderScale, 0.5f, 2f);

        [Header("Кучи обломков арены 1 (белый, 1, 0 = как сейчас)")]
        [Tooltip("Множитель цвета нарисованных куч и россыпи вокруг них. Белый — без изменений; например (0,82; 0,80; 0,78) — чуть темнее и холоднее.")]
        public Color debrisTint = Color.white;
        [Tooltip("Насыщенность куч: 1 — как сейчас, 0,75 — заметно спокойнее, 0 — серые.")]
        [Range(0f, 1.5f)] public float debrisSaturation = 1f;
        [Tooltip("Сколько светлые места куч (освещённые верхушки) сохраняют свой цвет: 0 — затемняется вся куча ровно, 1 — светлые верхушки не меняются.")]
        [Range(0f, 1f)] public float debrisKeepHighlights;

        [Header("Холодный контур наших героев (0 = выключен)")]
        [Tooltip("Яркость контура по краю силуэта наших героев. 0 — выключен; 0,4–0,6 — тонкий заметный контур.")]
        [Range(0f, 2f)] public float heroRimStrength;
        [Tooltip("Цвет контура. По умолчанию холодный голубовато-белый (0,85; 0,92; 1).")]
        public Color heroRimColour = new Color(0.85f, 0.92f, 1f);
        [Tooltip("Толщина контура: больше — тоньше (только самый край), меньше — шире.")]
        [Range(0.5f, 8f)] public float heroRimPower = 3f;

        [Header("Контур врагов (0 = выключен)")]
        [Tooltip("Яркость контура врагов (мобы и атакующие герои соперника). 0 — выключен.")]
        [Range(0f, 2f)] public float enemyRimStrength;
        [Tooltip("Цвет контура врагов.")]
        public Color enemyRimColour = new Color(1f, 0.72f, 0.66f);
        [Tooltip("Толщина контура врагов: больше — тоньше.")]
        [Range(0.5f, 8f)] public float enemyRimPower = 3f;

        [Header("Теплее наши герои (0 = как сейчас)")]
        [Tooltip("Насколько наши герои теплее цветом (кожа, доспехи) — чтобы выделялись на холодной арене. 0 — выключено, 0,5–1 — заметно. Без контура. Враги не меняются.")]
        [Range(0f, 1f)] public float heroWarmth;
        [Tooltip("Тёплый множитель цвета героев при heroWarmth = 1. По умолчанию (1,16; 1,02; 0,80): теплее при той же яркости.")]
        public Color heroWarmColour = new Color(1.16f, 1.02f, 0.8f);

        [Header("Пятно света под нашими героями (арена 1)")]
        [Tooltip("Тёплое светлое пятно на плите под каждым нашим героем. Выключено с 25.10.2026: по мнению владельца портит кадр.")]
        public bool heroLightSpot;

        static ArenaTheme Theme => WorldArt.CurrentTheme;
        /// <summary>
        /// A current arena theme overrides the asset's own warmth value.
        /// </summary>
        float Warmth => Theme ? Theme.heroWarmth : heroWarmth;
        /// <summary>
        /// Warmth 0.5 with the default warm colour (1.16, 1.02, 0.8) gives a multiplier of (1.08,
        /// 1.01, 0.9).
        /// </summary>
        Color WarmTint => Color.Lerp(Color.white, heroWarmColour, Mathf.Clamp01(Warmth));
        public static bool LightSpotOn => Current.heroLightSpot;

        (bool copies, bool enemies, bool warm, float size) Structure =>
            (HeroShaderCopies, enemyRimStrength > 0f, Warmth > 0f, defenderScale);

        /// <summary>
        /// Heroes need hero-shader copies for either the rim or the grade. Structure collects every
        /// value that changes which copies an actor gets, so a change in any of them leaves
        /// existing actors holding the wrong copies.
        /// </summary>
        bool HeroShaderCopies { get { return heroRimStrength > 0f || GradeActive; } }

        [Header("Тень и затемнение под нашими героями (0 = выключено; по умолчанию включено с 25.10.2026)")]
        [Tooltip("Мягкая тёмная тень прямо под ногами героя: герой «стоит» на земле. 0 — выключено, 0,4–0,6 — заметно. Рисуется, только когда включены «Тени» (на «Низком» теней нет).")]
        [Range(0f, 1f)] public float contactShadow = 0.5f;
        [Tooltip("Диаметр тени под ногами в мировых единицах (клетка — 1,25).")]
        [Range(0.4f, 1.6f)] public float contactShadowSize = 0.95f;
        [Tooltip("Лёгкое затемнение плиты вокруг героя (шире и слабее тени). 0 — выключено, 0,15–0,3 — заметно. Только когда работает постобработка (уровень, переключатель «Постобработка» и тема).")]
        [Range(0f, 0.6f)] public float areaShade = 0.25f;
        [Tooltip("Диаметр затемнения вокруг героя в мировых единицах (клетка — 1,25).")]
        [Range(1f, 2.6f)] public float areaShadeSize = 1.7f;
        [Tooltip("Чистая середина затемнения (доля его радиуса): 0 — тёмный круг под героем, 0,4–0,5 — кольцо вокруг героя; плита прямо за тёмным героем не темнеет, и он не сливается с ней.")]
        [Range(0f, 0.8f)] public float areaShadeInner = 0.55f;

        [Header("Цвет наших героев (1 = как сейчас; действует, только когда работает постобработка)")]
        [Tooltip("Насыщенность наших героев: 1 — как сейчас, 1,15 — сочнее. Враги не меняются.")]
        [Range(0.5f, 1.6f)] public float heroSaturation = 1.12f;
        [Tooltip("Контраст наших героев: 1 — как сейчас, 1,1 — светлое светлее, тёмное темнее.")]
        [Range(0.5f, 1.6f)] public float heroContrast = 1.08f;
        [Tooltip("Яркость наших героев: 1 — как сейчас, 1,08 — чуть светлее.")]
        [Range(0.7f, 1.4f)] public float heroBrightness = 1.04f;

        [Header("Размер наших героев (1 = как сейчас)")]
        [Tooltip("Видимый размер героев, которых ставит игрок. Только картинка: клетки, дальность и позиции не меняются. Враги не увеличиваются.")]
        [Range(0.8f, 1.4f)] public float defenderScale = 1f;

        /// <summary>
        /// With the defaults 1.12, 1.08 and 1.04 the grade is active; it goes off only when all
        /// three are approximately 1.
        /// </summary>
        bool GradeActive =>
            !Mathf.Approximately(heroSaturation, 1f) ||
            !Mathf.Approximately(heroContrast, 1f) ||
            !Mathf.Approximately(heroBrightness, 1f);

        /// <summary>
        /// These return 0 or false when the graphics setting that draws the effect is off, so
        /// callers need only one check per effect.
        /// </summary>
        float ActiveContact => contactShadow > 0f && GraphicsQuality.Shadows ? contactShadow : 0f;
        float ActiveArea => areaShade > 0f && GraphicsQuality.PostProcessingActive ? areaShade : 0f;
        bool ActiveGrade => GradeActive && GraphicsQuality.PostProcessingActive;
        public static bool ContactShadowActive => Current.ActiveContact > 0f;
        public static bool AreaShadeActive => Current.ActiveArea > 0f;
        public static bool GradeApplied => Current.ActiveGrade;

        public static bool GroundShadeOn =>
            Current.ActiveContact > 0f || Current.ActiveArea > 0f;
        // Размер берём только от включённых: тень и затемнение необязательны каждое.
        public static float GroundShadeSize =>
            Mathf.Max(
                Current.ActiveContact > 0f ? Current.contactShadowSize : 0f,
                Current.ActiveArea > 0f ? Current.areaShadeSize : 0f);

        public static void ApplyGlobals()
        {
            Vector4 Rim(Color colour, float strength, float power)
            {
                // Strength is folded into the colour, and the power is floored at 0.5. Strength
                // 0.5, the default hero colour and power 3 give (0.425, 0.46, 0.5, 3).
                return new Vector4(colour.r * strength, colour.g * strength, colour.b * strength, Mathf.Max(0.5f, power));
            }

            HeroReadability r = Current;
            // A negative strength is treated as 0, which yields a black rim vector.
            Shader.SetGlobalVector(HeroRimId, Rim(r.heroRimColour, Mathf.Max(0f, r.heroRimStrength), r.heroRimPower));
            Shader.SetGlobalVector(EnemyRimId, Rim(r.enemyRimColour, Mathf.Max(0f, r.enemyRimStrength), r.enemyRimPower));
            // Кучи живут в партии арены; без неё (аудит 16 мая) — ручные значения.
            ArenaTheme theme = Theme;
            // Theme debris settings fully replace the asset's three debris fields.
            if (theme)
                PaintedPile.ApplyDebrisLook(theme.debrisTint, theme.debrisSaturation, theme.debrisKeepHighlights);
            else
                PaintedPile.ApplyDebrisLook(r.debrisTint, r.debrisSaturation, r.debrisKeepHighlights);
            // Offsets from 1 are sent, so the zero vector means no change. The defaults give
            // (0.12, 0.08, 0.04, 0), and inactive post-processing sends zero.
            Shader.SetGlobalVector(HeroGradeId, r.ActiveGrade
                    ? new Vector4(r.heroSaturation - 1f, r.heroContrast - 1f, r.heroBrightness - 1f, 0f)
                    : Vector4.zero);
            // Тень под ногами и затемнение плиты — один вызов; размеры — доли общего.
            float gsize = GroundShadeSize;
            float contact = r.ActiveContact;
            float area = r.ActiveArea;
            // Both sizes are passed as fractions of the larger active one. With both active (0.95
            // and 1.7), gsize is 1.7, so the contact fraction is about 0.56 and the area fraction
            // is 1. With neither active, gsize is 0 and both fractions are 0, which avoids
            // dividing by zero.
            GridWorldArt.ApplyGroundShade(contact, gsize > 0f ? r.contactShadowSize / gsize : 0f,
                area, gsize > 0f ? r.areaShadeSize / gsize : 0f, r.areaShadeInner);
            Color warm = r.WarmTint;
            // Every cached copy is recoloured from its source's colour, so a warmth change reaches
            // live actors without a rebuild, and repeated calls do not compound. Enemy copies
            // (Item2) get white.
            foreach (var pair in copies)
            {
                if (!pair.Value || !pair.Key.Item1) continue;
                Tint(pair.Key.Item1, pair.Value, pair.Key.Item2 ? Color.white : warm);
            }
        }

        public static void ThemeChanged()
        {
            ApplyGlobals();
            // A rebuild is requested only in play mode, and only after ApplyRim has recorded a
            // Structure that now differs.
            if (Application.isPlaying && built.HasValue && Current.Structure != built.Value)
                GameApp.RebuildBattleActors();
            if (Application.isPlaying) GameApp.RefreshHeroGroundMarks();
        }

        /// <summary>
        /// No rebuild check here: none of the Structure values read GraphicsQuality, so a graphics
        /// change can only alter global values and ground marks.
        /// </summary>
        public static void GraphicsChanged()
        {
            ApplyGlobals();
            if (Application.isPlaying) GameApp.RefreshHeroGroundMarks();
        }

        public static void ApplyRim(ActorView actor, bool enemy)
        {
            // Globals are refreshed first so the rims and retints agree with the values recorded
            // below.
            ApplyGlobals();

            HeroReadability r = Current;
            // Recorded before any early return, so actors that need no copies still mark the
            // Structure they were built under.
            built = r.Structure;
            bool wantHeroShader = enemy ? r.enemyRimStrength > 0f : r.HeroShaderCopies;
            bool wantWarm = !enemy && r.Warmth > 0f;
            // && binds tighter than ||, so the method returns when the actor or body is missing,
            // or when neither a hero-shader copy nor a warm copy is wanted.
            if (!actor || !actor.body || !wantHeroShader && !wantWarm) return;

            // Копия только там, где материал на Lit или на нашем шейдере; цвет
            // переносится с исходного материала.
            if (!heroShader) heroShader = Shader.Find("BrineTix/Hero Two Sided");
            if (!litShader) litShader = Shader.Find("Universal Render Pipeline/Lit");
            // Without the hero shader the actor falls back to warm-only copies, or stays untouched
            // if warmth is off too.
            if (wantHeroShader && !heroShader)
            {
                wantHeroShader = false;       // шейдера нет — как до появления контура
                if (!wantWarm) return;
            }
            // Enemies always get white, because wantWarm is false for them.
            Color tint = wantWarm ? r.WarmTint : Color.white;

            // Обе формы рендерера: SkinnedMeshRenderer и MeshRenderer.
            foreach (Renderer renderer in actor.body.GetComponentsInChildren<Renderer>(true))
            {
                // Only skinned and plain mesh renderers are restyled; other renderer kinds keep
                // their materials.
                if (!(renderer is SkinnedMeshRenderer) && !(renderer is MeshRenderer)) continue;
                // The array is edited in place and assigned back only if a slot changed.
                Material[] shared = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < shared.Length; i++)
                {
                    Material src = shared[i];
                    if (!src) continue;
                    // Materials on any other shader are left alone.
                    if (src.shader != litShader && src.shader != heroShader) continue;
                    // A destroyed cached copy fails the !copy test and is recreated under the same
                    // key.
                    if (!copies.TryGetValue((src, enemy, wantHeroShader), out Material copy) || !copy)
                    {
                        copy = new Material(src) { name = src.name + (wantHeroShader ? " (hero shader)" : " (warm)"), hideFlags = HideFlags.DontSave };
                        if (wantHeroShader)
                        {
                            // The source's render queue is restored after the shader swap, so the
                            // copy draws in the same queue as the original.
                            if (copy.shader != heroShader)
                            {
                                int queue = src.renderQueue;
                                copy.shader = heroShader;
                                copy.renderQueue = queue;
                            }
                            copy.SetFloat(MaskId, 1f);
                            copy.SetFloat(SelectId, enemy ? 1f : 0f);
                        }
                        // The tint is applied at creation; later ApplyGlobals calls re-derive it
                        // from the source.
                        Tint(src, copy, tint);
                        // Because enemy is in the key, a hero and an enemy sharing one source
                        // material get separate copies.
                        copies[(src, enemy, wantHeroShader)] = copy;
                    }
                    shared[i] = copy;
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = shared;
            }
        }

        // PBR несёт цвет в _BaseColor, старые шейдеры — в _Color; красим то, что
        // есть у обоих материалов.
        static void Tint(Material source, Material copy, Color tint)
        {
            // The tint multiplies RGB and keeps alpha: source (0.5, 0.5, 0.5) with tint (1.16,
            // 1.02, 0.8) becomes (0.58, 0.51, 0.4).
            foreach (int id in new[] { BaseColorId, ColorId })
            {
                if (!source.HasProperty(id) || !copy.HasProperty(id)) continue;
                Color c = source.GetColor(id);
                copy.SetColor(id, new Color(c.r * tint.r, c.g * tint.g, c.b * tint.b, c.a));
            }
        }

        void OnValidate()
        {
            // Edits to any asset other than the active one do not touch global state or actors.
            if (this != Current) return;
            ApplyGlobals();
            if (Application.isPlaying && built.HasValue && Current.Structure != built.Value)
                GameApp.RebuildBattleActors();
            if (Application.isPlaying) GameApp.RefreshHeroGroundMarks();
        }
    }

    /// <summary>
    /// Панель интерфейса как векторная фигура: прямой верх, снизу — скошенные
    /// скруглённые углы или острие.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class HudPlate : MaskableGraphic
    {
        // Скос нижних углов внутрь.
        public float taper;
        // Высота острия снизу; 0 — без острия.
        public float point;

        // Дуги — по 9 точек.
        List<Vector2> Outline(Rect r, float round)
        {
            // The outline starts with the top-left and top-right corners and then walks down the
            // right side and back along the bottom to the left.
            List<Vector2> v = new List<Vector2> { new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax) };
            // Острие вниз: без скругления.
            if (point > 0f)
            {
                // A pointed plate is a five-point outline: the sides drop to point above the
                // bottom and meet at the bottom centre.
                v.Add(new Vector2(r.xMax, r.yMin + point));
                v.Add(new Vector2(r.center.x, r.yMin));
                v.Add(new Vector2(r.xMin, r.yMin + point));
                return v;
            }
            // Angle of the tapered side from vertical: taper 10 on height 50 gives about 0.197
            // radians.
            float a = Mathf.Atan2(taper, r.height);    // наклон боковой линии
            // The radius is capped at half the height and half the bottom width left after the
            // taper on both sides.
            round = Mathf.Min(round, r.height * 0.5f, (r.width - 2f * taper) * 0.5f);
            // The arc centre sits round above the bottom and is pulled in from the slanted side so
            // the arc touches both edges. With taper 0, a is 0, tan(pi/4) is 1, and the centre is
            // a plain round inset from the corner.
            Vector2 c = new Vector2(r.xMax - taper - round / Mathf.Tan((Mathf.PI / 2f + a) * 0.5f), r.yMin + round);
            List<Vector2> bottom = new List<Vector2>();
            for (int i = 0; i <= 8; i++)
            {
                // The sweep runs from -a, which points square out of the slanted side, down to
                // straight below. A radius of 0 puts all nine points on one corner.
                float t = Mathf.Lerp(-a, -Mathf.PI / 2f, i / 8f);
                bottom.Add(c + new Vector2(Mathf.Cos(t), Mathf.Sin(t)) * round);
            }
            v.AddRange(bottom);
            // The left corner mirrors the right one across the centre line and is walked in
            // reverse so the outline keeps its order.
            for (int i = bottom.Count - 1; i >= 0; i--) v.Add(new Vector2(2f * r.center.x - bottom[i].x, bottom[i].y));
            return v;
        }

        // Веер из центра; цвет — градиентом по высоте, у каймы — цвет border.
        void Fill(VertexHelper mesh, List<Vector2> points, Rect outer, bool edge)
        {
            // The border ring uses one colour, and the fill uses a bottom-to-top gradient measured
            // across the outer rect. Both are multiplied by the Graphic colour.
            Color Tint(float y) => (edge ? border : Color.Lerp(bottom, top, Mathf.InverseLerp(outer.yMin, outer.yMax, y))) * this.color;
            // Indices are offset from the current count so the fill can be appended after the
            // border.
            int first = mesh.currentVertCount;
            Vector2 centre = Vector2.zero;
            foreach (Vector2 p in points) centre += p;
            // The fan hub is the average of the outline points; each triangle joins it to one
            // edge, and the modulo closes the last edge back to the first point.
            centre /= points.Count;
            mesh.AddVert(centre, Tint(centre.y), Vector2.zero);
            foreach (Vector2 p in points) mesh.AddVert(p, Tint(p.y), Vector2.zero);
            for (int i = 0; i < points.Count; i++) mesh.AddTriangle(first, first + 1 + i, first + 1 + (i + 1) % points.Count);
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect r = GetPixelAdjustedRect();
            // The border is filled as a whole shape first, and the inner fill drawn after it
            // covers all but a ring.
            if (stroke > 0f) Fill(mesh, Outline(r, radius), r, true);
            // С остриём нижняя кайма толще.
            float bottom = point > 0f ? stroke * 2.2f : stroke;
            // Only the sides and bottom are inset, so the inner fill reaches the top edge and the
            // top has no border.
            Rect inner = new Rect(r.x + stroke, r.y + bottom, r.width - 2f * stroke, r.height - bottom);
            // The radius shrinks by the stroke so the inner corners follow the outer ones, and the
            // gradient still spans the outer rect.
            Fill(mesh, Outline(inner, Mathf.Max(0f, radius - stroke)), r, false);
        }

        public Color top = new Color32(15, 22, 38, 245);
        public Color bottom = new Color32(7, 12, 24, 245);
        public Color border = new Color32(196, 166, 104, 200);
        /// <summary>
        /// A stroke of 0 or less skips the border shape.
        /// </summary>
        public float stroke = 1.5f;
        // Скругление нижних углов.
        public float radius = 14f;
    }

    // Картинка предмета в круглой рамке.
    public static class ItemArtworkVisual
    {
        public const float HeroSize = 94f;
        public const float BackpackHeroSize = 45f;
        public const float BackpackListSize = 110f;
        public const float DragSize = 84f;

        // Каталог: не больше 116, не шире карточки минус 20 и не выше минус 74 на надпись.
        public static float CatalogSize(float cardWidth, float cardHeight) =>
            Mathf.Min(116f, Mathf.Min(cardWidth - 20f, cardHeight - 74f));
        /// <summary>
        /// 40% of the width, capped at 190: width 400 gives 160, and width 500 gives 190.
        /// </summary>
        public static float DetailSize(float width) => Mathf.Min(190f, width * 0.4f);

        /// <summary>
        /// Rarities outside 0 to 3 clamp to the nearest end: -1 is grey and 7 is gold. A new array
        /// is built on every call.
        /// </summary>
        public static Color RarityColor(int rarity)
        {
            // Обычный — светло-серый, особый — небесный, редкий — пурпурный,
            // легендарный — золотой.
            return new[]
            {
                new Color32(221, 226, 229, 255),
                new Color32(57, 184, 255, 255),
                new Color32(212, 106, 255, 255),
                new Color32(255, 195, 72, 255),
            }[Mathf.Clamp(rarity, 0, 3)];
        }

        static RectTransform Rect(string name, Transform parent, float x, float y, float width, float height)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // The anchors and pivot sit at the top-left, and y is given downward, so it is
            // negated.
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.up;
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(width, height);
            return rect;
        }

        // Чёрный круг с каймой.
        static RectTransform Circle(string name, Transform parent, float x, float y, float size, Color border, float stroke)
        {
            RectTransform host = Rect(name, parent, x, y, size, size);
            HeroCardSurface surface = host.gameObject.AddComponent<HeroCardSurface>();
            surface.top = surface.bottom = Color.black;
            surface.border = border;
            // The radius is half the size, and both gradient ends are black.
            surface.radius = size * 0.5f;
            surface.stroke = stroke;
            surface.raycastTarget = false;
            return host;
        }

        public static RectTransform Create(string name, Transform parent, UnityEngine.Object asset,
            Color border, float x, float y, float size, bool rim = true)
        {
            // Without a rim the frame gets stroke 0.
            RectTransform host = Circle(name, parent, x, y, size, border, rim ? 2f : 0f);
            // Assets other than Texture2D or Sprite leave just the empty frame.
            if (asset is Texture2D || asset is Sprite)
            {
                RectTransform mask = Circle("Item image mask", host, 3f, 3f, size - 6f, Color.clear, 0f);
                // The mask is inset by 3 on each side, and showMaskGraphic keeps its black disc
                // visible behind the artwork.
                mask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
                Artwork("Item image", mask, asset);
            }
            return host;
        }

        public static UnityEngine.UI.Graphic Artwork(
            string name, RectTransform parent, UnityEngine.Object asset, Rect? crop = null, float inset = 0f)
        {
            // Returns null for anything that is not a texture or sprite; unlike Create, this
            // accepts any Texture type.
            if (!(asset is Texture || asset is Sprite)) return null;
            Rect area = parent.rect;
            float width = area.width - inset * 2f;
            float height = area.height - inset * 2f;
            RectTransform rect = Rect(name, parent, inset, inset, width, height);
            Rect uv = crop ?? new Rect(0f, 0f, 1f, 1f);
            // Картинка вписывается в область с сохранением пропорций.
            Sprite sprite = asset as Sprite;
            float aspect = sprite != null
                ? sprite.rect.width / sprite.rect.height
                : ((Texture)asset).width * uv.width / (((Texture)asset).height * uv.height);
            float w = Mathf.Min(width, height * aspect);
            float h = w / aspect;
            // The picture is centred in the inset area. Aspect 2 in a 100x100 area gives 100x50,
            // shifted down by 25.
            rect.anchoredPosition = new Vector2(inset + (width - w) * 0.5f, -inset - (height - h) * 0.5f);
            rect.sizeDelta = new Vector2(w, h);
            if (asset is Sprite image)
            {
                UnityEngine.UI.Image drawn = rect.gameObject.AddComponent<UnityEngine.UI.Image>();
                drawn.sprite = image;
                drawn.preserveAspect = true;
                drawn.raycastTarget = false;
                return drawn;
            }
            UnityEngine.UI.RawImage rawImage = rect.gameObject.AddComponent<UnityEngine.UI.RawImage>();
            rawImage.texture = (Texture)asset;
            // The crop is applied through uvRect, and raycasts are off so clicks pass through the
            // picture.
            rawImage.uvRect = uv;
            rawImage.raycastTarget = false;
            return rawImage;
        }
    }
}
