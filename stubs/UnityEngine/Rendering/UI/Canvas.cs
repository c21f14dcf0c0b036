// Stand-in for Unity's canvases: Canvas, CanvasGroup, CanvasRenderer and RectTransformUtility (UnityEngine), and
// CanvasScaler and GraphicRaycaster from the UGUI package (com.unity.ugui). A screen-space overlay canvas spans
// the screen, so its RectTransforms' world corners are screen pixels. Once a frame, before rendering, the
// dirty graphics rebuild and Canvas.willRenderCanvases fires. The player's `screen` and `click` commands read
// and press the canvases from here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed partial class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        public Canvas() { Registry<Canvas>.Add(this); }
        private RenderMode m_RenderMode = RenderMode.ScreenSpaceOverlay;
        private float m_ScaleFactor = 1f;

        public RenderMode renderMode { get => m_RenderMode; set { m_RenderMode = value; SyncRoot(); } }
        public float scaleFactor { get => m_ScaleFactor; set { if (value <= 0f || m_ScaleFactor == value) return; m_ScaleFactor = value; SyncRoot(); } }
        public Camera worldCamera { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public bool pixelPerfect { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;
        public bool isRootCanvas => !transform.parent || !transform.parent.GetComponentInParent<Canvas>();
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c) root = c;
                }
                return root;
            }
        }
        public int renderOrder => Array.IndexOf(ActiveCanvases(), this);

        /// <summary>A root overlay canvas is driven to cover the screen: centred, screen size over the scale factor, scaled by it.</summary>
        internal void SyncRoot()
        {
            if (m_RenderMode != RenderMode.ScreenSpaceOverlay || !isRootCanvas || !(transform is RectTransform rt)) return;
            float w = Screen.width, h = Screen.height, s = m_ScaleFactor;
            var size = new Vector2(w / s, h / s);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.zero) rt.anchorMax = Vector2.zero;
            if (rt.pivot != new Vector2(0.5f, 0.5f)) rt.pivot = new Vector2(0.5f, 0.5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            if (rt.localScale != new Vector3(s, s, s)) rt.localScale = new Vector3(s, s, s);
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            if (rt.position != new Vector3(w / 2f, h / 2f, 0f)) rt.position = new Vector3(w / 2f, h / 2f, 0f);
        }

        /// <summary>Enabled canvases on active objects, back to front: lower sorting order first.</summary>
        internal static Canvas[] ActiveCanvases()
        {
            var list = Registry<Canvas>.Live();
            var ordered = list.ToArray();
            Array.Sort(ordered, (a, b) => a.sortingOrder != b.sortingOrder ? a.sortingOrder.CompareTo(b.sortingOrder) : list.IndexOf(a).CompareTo(list.IndexOf(b)));
            return ordered;
        }

        private static bool s_Updating;

        /// <summary>What Unity does before it renders the canvases: the dirty layouts and graphics rebuild, then willRenderCanvases.</summary>
        public static void ForceUpdateCanvases()
        {
            if (s_Updating) return;
            s_Updating = true;
            try
            {
                foreach (var c in ActiveCanvases()) c.SyncRoot();
                CanvasUpdateRegistry.PerformUpdate();
                willRenderCanvases?.Invoke();
            }
            finally { s_Updating = false; }
        }

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterPlayerHooks()
        {
            StandIn.PlayerHooks.Frame.Add(() => { CanvasRenderer.StepFades(); ForceUpdateCanvases(); });
            StandIn.PlayerHooks.Screen.Add(CanvasScreen.Print);
            StandIn.PlayerHooks.Click.Add(CanvasScreen.Click);
        }
    }

    /// <summary>The player's view of the canvases: visible texts and controls (with their centre in screen pixels, for tap), and clicks by name or label.</summary>
    internal static class CanvasScreen
    {
        static readonly Regex RichTag = new Regex(@"</?(b|i|color|size|material|quad)(=[^>]*)?>");

        internal static string Plain(string s) => RichTag.Replace(s ?? "", "").Replace("\n", " ").Trim();

        /// <summary>Shown: active, with some alpha left after the canvas groups above it, and not clipped away by a mask above it.</summary>
        static bool Visible(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) return false;
            bool groups = true;
            for (var p = t; p != null; p = p.parent)
            {
                var g = p.GetComponent<CanvasGroup>();
                if (groups && g && g.enabled && g.alpha <= 0f) return false;
                if (g && g.enabled && g.ignoreParentGroups) groups = false;
                if (p != t && t is RectTransform rt && p is RectTransform clip && (p.GetComponent<Mask>() is Mask m && m.MaskEnabled() || p.GetComponent<RectMask2D>() is RectMask2D r && r.IsActive())
                    && !WorldRect(clip).Overlaps(WorldRect(rt))) return false;
            }
            return true;
        }

        static Rect WorldRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return Rect.MinMaxRect(Mathf.Min(c[0].x, c[2].x), Mathf.Min(c[0].y, c[2].y), Mathf.Max(c[0].x, c[2].x), Mathf.Max(c[0].y, c[2].y));
        }

        static string Label(Selectable s)
        {
            foreach (var t in s.GetComponentsInChildren<Text>())
            {
                if (t.enabled && Plain(t.text).Length > 0) return Plain(t.text);
            }
            return "";
        }

        internal static void Print(TextWriter w)
        {
            Canvas.ForceUpdateCanvases();
            foreach (var canvas in Canvas.ActiveCanvases())
            {
                if (!canvas.isRootCanvas) continue;
                w.WriteLine("canvas " + canvas.name);
                Walk(canvas.transform, 1, w, null);
            }
        }

        static void Walk(Transform t, int depth, TextWriter w, Selectable labelOf)
        {
            for (int i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i);
                if (!Visible(child)) continue;
                var pad = new string(' ', depth * 2);
                var selectable = child.GetComponent<Selectable>();
                var text = child.GetComponent<Text>();
                var input = child.GetComponent<InputField>();
                var next = labelOf;
                int childDepth = depth;
                if (selectable && selectable.enabled)
                {
                    string kind = selectable is Button ? "button" : selectable is InputField ? "field" : selectable is Scrollbar ? "scrollbar" : "selectable";
                    string value = input ? " = \"" + input.text + "\"" : "";
                    var at = child is RectTransform rt ? WorldRect(rt).center : Vector2.zero;
                    w.WriteLine(pad + kind + " " + child.name + (input ? "" : " \"" + Label(selectable) + "\"") + value + (selectable.IsInteractable() ? "" : " (disabled)") + $" @{at.x:0},{at.y:0}");
                    next = selectable;
                    childDepth++;
                }
                else if (text && text.enabled && text.color.a > 0f && Plain(text.text).Length > 0 && (labelOf == null || Label(labelOf) != Plain(text.text)) && !(labelOf is InputField))
                {
                    w.WriteLine(pad + "text \"" + Plain(text.text) + "\"");
                }
                Walk(child, childDepth, w, next);
            }
        }

        /// <summary>The front-most active, interactable button named NAME or labelled TEXT; else a click handler on an object named NAME
        /// that is not a disabled control.</summary>
        internal static bool Click(string target)
        {
            Canvas.ForceUpdateCanvases();
            var canvases = Canvas.ActiveCanvases();
            Array.Reverse(canvases);
            GameObject handler = null;
            foreach (var canvas in canvases)
            {
                var buttons = canvas.GetComponentsInChildren<Button>();
                for (int i = buttons.Length - 1; i >= 0; i--)
                {
                    var b = buttons[i];
                    if (!b.IsActive() || !b.IsInteractable() || !Visible(b.transform)) continue;
                    if (b.name == target || Label(b) == Plain(target))
                    {
                        Press(b.gameObject);
                        return true;
                    }
                }
                if (handler) continue;
                var all = canvas.GetComponentsInChildren<Transform>();
                for (int i = all.Length - 1; i >= 0 && !handler; i--)
                {
                    if (all[i].name == target && Visible(all[i]) && !(all[i].GetComponent<Selectable>() is Selectable s && !s.IsInteractable()))
                        handler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(all[i].gameObject);
                }
            }
            if (!handler) return false;
            Press(handler);
            return true;
        }

        static void Press(GameObject go)
        {
            var system = EventSystem.current;
            var data = new PointerEventData(system) { pointerId = PointerInputModule.kMouseLeftId, eligibleForClick = true, clickCount = 1, clickTime = Time.unscaledTime };
            if (go.transform is RectTransform rt)
            {
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                data.position = data.pressPosition = (corners[0] + corners[2]) / 2f;
            }
            data.pointerPress = data.pointerClick = data.rawPointerPress = go;
            ExecuteEvents.Execute(go, data, ExecuteEvents.pointerClickHandler);
        }
    }

    public sealed partial class CanvasGroup : Behaviour, ICanvasRaycastFilter
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
        public bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => blocksRaycasts;
    }

    /// <summary>Takes what a graphic hands to the renderer. There is no renderer: it keeps the colour (which the tweens and
    /// Selectable tints drive), the culling and clipping state and the materials, and lets the mesh go.</summary>
    public sealed partial class CanvasRenderer : Component
    {
        private Color m_Color = Color.white;
        private readonly List<Material> m_Materials = new List<Material>();

        public bool cull { get; set; }
        public bool hasRectClipping { get; private set; }
        public int materialCount { get => m_Materials.Count; set { while (m_Materials.Count < value) m_Materials.Add(null); if (m_Materials.Count > value) m_Materials.RemoveRange(value, m_Materials.Count - value); } }

        public void SetColor(Color color) => m_Color = color;
        public Color GetColor() => m_Color;
        public void SetAlpha(float alpha) => m_Color.a = alpha;
        public float GetAlpha() => m_Color.a;
        public void SetMaterial(Material material, int index) { if (materialCount <= index) materialCount = index + 1; m_Materials[index] = material; }
        /// <summary>
        /// The rect is ignored and only the flag is kept. Unity clips the drawn geometry to that
        /// rect.
        /// </summary>
        public void EnableRectClipping(Rect rect) => hasRectClipping = true;
        public void DisableRectClipping() => hasRectClipping = false;
        public void Clear() => m_Materials.Clear();

        static readonly List<(CanvasRenderer r, Color from, Color to, float duration, float start, bool unscaled)> s_Fades = new List<(CanvasRenderer, Color, Color, float, float, bool)>();

        /// <summary>A colour tween as Graphic.CrossFadeColor runs it; no duration, or an inactive object, sets the colour at once.</summary>
        internal void Fade(Color from, Color to, float duration, bool ignoreTimeScale)
        {
            s_Fades.RemoveAll(f => f.r == this);
            if (duration <= 0f || !gameObject.activeInHierarchy) { SetColor(to); return; }
            s_Fades.Add((this, from, to, duration, ignoreTimeScale ? Time.unscaledTime : Time.time, ignoreTimeScale));
        }

        internal static void StepFades()
        {
            for (int i = s_Fades.Count - 1; i >= 0; i--)
            {
                var f = s_Fades[i];
                if (!f.r) { s_Fades.RemoveAt(i); continue; }
                float t = Mathf.Clamp01(((f.unscaled ? Time.unscaledTime : Time.time) - f.start) / f.duration);
                f.r.SetColor(Color.Lerp(f.from, f.to, t));
                if (t >= 1f) s_Fades.RemoveAt(i);
            }
        }
    }

    /// <summary>Screen points against RectTransforms: a ray from the camera (or straight into an overlay canvas) meets the rect's plane.</summary>
    public sealed partial class RectTransformUtility
    {
        private RectTransformUtility() { }

        public static Ray ScreenPointToRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(screenPos);
            Vector3 pos = screenPos;
            pos.z -= 100f;
            return new Ray(pos, Vector3.forward);
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector2.zero;
            var ray = ScreenPointToRay(cam, screenPoint);
            var normal = (rect.rotation * Vector3.back).normalized;
            float dot = Vector3.Dot(normal, ray.direction);
            if (Mathf.Abs(dot) < 1e-6f) return false;
            float distance = Vector3.Dot(normal, rect.position - ray.origin) / dot;
            worldPoint = ray.GetPoint(distance);
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out var world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) => RectangleContainsScreenPoint(rect, screenPoint, cam, Vector4.zero);

        /// <summary>Padding is left, bottom, right, top, shrinking the rect.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam, Vector4 offset)
        {
            if (!ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var p)) return false;
            var r = rect.rect;
            return p.x >= r.xMin + offset.x && p.x <= r.xMax - offset.z && p.y >= r.yMin + offset.y && p.y <= r.yMax - offset.w;
        }

        /// <summary>Rounds the point to whole screen pixels of the canvas, back in the element's space.</summary>
        public static Vector2 PixelAdjustPoint(Vector2 point, Transform elementTransform, Canvas canvas)
        {
            var world = elementTransform.TransformPoint(point);
            var screen = new Vector3(Mathf.Round(world.x), Mathf.Round(world.y), world.z);
            if (canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay && canvas.worldCamera)
            {
                var s = canvas.worldCamera.WorldToScreenPoint(world);
                screen = canvas.worldCamera.ScreenToWorldPoint(new Vector3(Mathf.Round(s.x), Mathf.Round(s.y), s.z));
            }
            return elementTransform.InverseTransformPoint(screen);
        }

        public static Rect PixelAdjustRect(RectTransform rectTransform, Canvas canvas)
        {
            var r = rectTransform.rect;
            var min = PixelAdjustPoint(r.min, rectTransform, canvas);
            var max = PixelAdjustPoint(r.max, rectTransform, canvas);
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(Canvas))]
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public float referencePixelsPerUnit { get; set; } = 100f;
        public float scaleFactor { get; set; } = 1f;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }

        protected override void OnEnable() { base.OnEnable(); Handle(); }
        protected virtual void Update() => Handle();

        /// <summary>Unity's rule for the canvas scale factor from the screen size and the chosen mode.</summary>
        protected virtual void Handle()
        {
            var canvas = GetComponent<Canvas>();
            if (!canvas || !canvas.isRootCanvas) return;
            // Unity sets a world-space canvas's scale factor to the scaler's dynamicPixelsPerUnit,
            // which defaults to 1. This stub always sets 1.
            if (canvas.renderMode == RenderMode.WorldSpace) { canvas.scaleFactor = 1f; canvas.referencePixelsPerUnit = referencePixelsPerUnit; return; }
            float scale = scaleFactor;
            if (uiScaleMode == ScaleMode.ScaleWithScreenSize)
            {
                float w = Screen.width, h = Screen.height;
                switch (screenMatchMode)
                {
                    case ScreenMatchMode.MatchWidthOrHeight:
                        float logWidth = Mathf.Log(w / referenceResolution.x, 2), logHeight = Mathf.Log(h / referenceResolution.y, 2);
                        scale = Mathf.Pow(2, Mathf.Lerp(logWidth, logHeight, matchWidthOrHeight));
                        break;
                    case ScreenMatchMode.Expand:
                        scale = Mathf.Min(w / referenceResolution.x, h / referenceResolution.y);
                        break;
                    case ScreenMatchMode.Shrink:
                        scale = Mathf.Max(w / referenceResolution.x, h / referenceResolution.y);
                        break;
                }
            }
            else if (uiScaleMode == ScaleMode.ConstantPhysicalSize) scale = (Screen.dpi > 0f ? Screen.dpi : 96f) / 72f;
            if (scale > 0f) canvas.scaleFactor = scale;
            canvas.referencePixelsPerUnit = uiScaleMode == ScaleMode.ConstantPhysicalSize ? referencePixelsPerUnit * 96f / 72f : referencePixelsPerUnit;
            canvas.SyncRoot();
        }
    }

    /// <summary>Hits the canvas's graphics under a screen point, front-most (last drawn) first.</summary>
    [RequireComponent(typeof(Canvas))]
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;

        private Canvas canvas => GetComponent<Canvas>();
        public override int sortOrderPriority => canvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.sortingOrder : base.sortOrderPriority;
        public override int renderOrderPriority => canvas && canvas.renderMode == RenderMode.ScreenSpaceOverlay ? canvas.rootCanvas.renderOrder : base.renderOrderPriority;
        public override Camera eventCamera
        {
            get
            {
                var c = canvas;
                if (!c || c.renderMode == RenderMode.ScreenSpaceOverlay || (c.renderMode == RenderMode.ScreenSpaceCamera && c.worldCamera == null)) return null;
                return c.worldCamera != null ? c.worldCamera : Camera.main;
            }
        }

        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var c = canvas;
            if (!c || !c.isActiveAndEnabled) return;
            c.SyncRoot();
            var cam = eventCamera;
            var position = eventData.position;
            if (cam == null ? position.x < 0 || position.y < 0 || position.x > Screen.width || position.y > Screen.height
                : !cam.pixelRect.Contains(position)) return;
            var graphics = c.GetComponentsInChildren<Graphic>();
            // Each hit's depth is the graphic's index in the canvas's GetComponentsInChildren
            // order, so later siblings and their children sort as nearer. Unity instead sorts by
            // Graphic.depth, the canvas renderer's absolute depth.
            var hits = new List<(Graphic g, int depth)>();
            for (int i = 0; i < graphics.Length; i++)
            {
                var g = graphics[i];
                if (g.canvas != c || !g.raycastTarget || !g.isActiveAndEnabled || g.canvasRenderer.cull) continue;
                if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, position, cam, g.raycastPadding)) continue;
                if (cam != null && cam.WorldToScreenPoint(g.rectTransform.position).z > cam.farClipPlane) continue;
                if (g.Raycast(position, cam)) hits.Add((g, i));
            }
            hits.Sort((a, b) => b.depth.CompareTo(a.depth));
            foreach (var (g, depth) in hits)
            {
                var t = g.transform;
                var forward = t.rotation * Vector3.forward;
                if (ignoreReversedGraphics && Vector3.Dot(cam == null ? Vector3.forward : cam.transform.rotation * Vector3.forward, forward) <= 0f) continue;
                float distance = 0f;
                if (cam != null)
                {
                    distance = Vector3.Dot(forward, t.position - cam.transform.position) / Vector3.Dot(forward, cam.ScreenPointToRay(position).direction);
                    if (distance < 0f) continue;
                }
                resultAppendList.Add(new RaycastResult
                {
                    gameObject = g.gameObject, module = this, distance = distance, screenPosition = position,
                    index = resultAppendList.Count, depth = depth, sortingOrder = c.sortingOrder,
                    worldPosition = cam == null ? new Vector3(position.x, position.y, t.position.z) : cam.ScreenPointToRay(position).GetPoint(distance),
                });
            }
        }
    }
}
