// Stand-in for Unity's UGUI package (com.unity.ugui), UnityEngine.UI: the auto layout the game uses (vertical
// layout group, layout element, content size fitter, aspect ratio fitter) with Unity's two passes: sizes
// bottom-up, then placement top-down, horizontal before vertical. Every enabled layout controller is laid
// out again before each canvas update.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
    public interface ILayoutGroup : ILayoutController { }
    public interface ILayoutSelfController : ILayoutController { }
    public interface ILayoutIgnorer { bool ignoreLayout { get; } }

    public static partial class LayoutUtility
    {
        public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetLayoutProperty(rect, e => e.minWidth, 0) : GetLayoutProperty(rect, e => e.minHeight, 0);
        public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0
            ? Mathf.Max(GetLayoutProperty(rect, e => e.minWidth, 0), GetLayoutProperty(rect, e => e.preferredWidth, 0))
            : Mathf.Max(GetLayoutProperty(rect, e => e.minHeight, 0), GetLayoutProperty(rect, e => e.preferredHeight, 0));
        public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetLayoutProperty(rect, e => e.flexibleWidth, 0) : GetLayoutProperty(rect, e => e.flexibleHeight, 0);

        /// <summary>Among the enabled layout elements, the highest priority with a value of 0 or more wins; equal priorities take the largest.</summary>
        public static float GetLayoutProperty(RectTransform rect, Func<ILayoutElement, float> property, float defaultValue)
        {
            if (rect == null) return 0;
            float min = defaultValue;
            int maxPriority = int.MinValue;
            foreach (var c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                int priority = e.layoutPriority;
                if (priority < maxPriority) continue;
                float value = property(e);
                if (value < 0) continue;
                if (priority > maxPriority) { min = value; maxPriority = priority; }
                else if (value > min) min = value;
            }
            return min;
        }
    }

    public partial class LayoutRebuilder
    {
        internal static readonly List<UIBehaviour> s_Controllers = new List<UIBehaviour>();

        /// <summary>Lays out the subtree of rect at once.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (!layoutRoot) return;
            Calculate(layoutRoot, e => e.CalculateLayoutInputHorizontal());
            Control(layoutRoot, c => c.SetLayoutHorizontal());
            Calculate(layoutRoot, e => e.CalculateLayoutInputVertical());
            Control(layoutRoot, c => c.SetLayoutVertical());
        }

        /// <summary>Lays out every enabled layout controller from its layout root: the topmost rect of an unbroken chain of layout groups above it.</summary>
        internal static void RebuildAll()
        {
            var roots = new List<RectTransform>();
            foreach (var c in s_Controllers.ToArray())
            {
                if (!c || !c.isActiveAndEnabled || !(c.transform is RectTransform root)) continue;
                for (var p = root.parent as RectTransform; p != null && HasGroup(p); p = p.parent as RectTransform) root = p;
                if (!roots.Contains(root)) roots.Add(root);
            }
            // Every registered controller's root is laid out on each call, whether or not anything
            // changed. Unity lays out only the roots that were marked for rebuild.
            foreach (var root in roots) ForceRebuildLayoutImmediate(root);
        }

        static bool HasGroup(RectTransform rect)
        {
            foreach (var c in rect.GetComponents<Component>()) if (c is ILayoutGroup && c is Behaviour b && b.isActiveAndEnabled) return true;
            return false;
        }

        static List<T> Enabled<T>(RectTransform rect)
        {
            var list = new List<T>();
            foreach (var c in rect.GetComponents<Component>()) if (c is T t && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(t);
            return list;
        }

        static void Calculate(RectTransform rect, Action<ILayoutElement> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var elements = Enabled<ILayoutElement>(rect);
            if (elements.Count == 0 && !HasGroup(rect)) return;
            for (int i = 0; i < rect.childCount; i++) Calculate(rect.GetChild(i) as RectTransform, action);
            foreach (var e in elements) action(e);
        }

        static void Control(RectTransform rect, Action<ILayoutController> action)
        {
            if (rect == null || !rect.gameObject.activeInHierarchy) return;
            var controllers = Enabled<ILayoutController>(rect);
            if (controllers.Count == 0) return;
            foreach (var c in controllers) if (c is ILayoutSelfController) action(c);
            foreach (var c in controllers) if (!(c is ILayoutSelfController)) action(c);
            for (int i = 0; i < rect.childCount; i++) Control(rect.GetChild(i) as RectTransform, action);
        }
    }

    /// <summary>Base of the layout controllers: kept in the rebuilder's list while enabled.</summary>
    public abstract partial class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
    {
        private Vector2 m_TotalMin, m_TotalPreferred, m_TotalFlexible;
        protected readonly List<RectTransform> m_RectChildren = new List<RectTransform>();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
        protected RectTransform rectTransform => (RectTransform)transform;
        protected List<RectTransform> rectChildren => m_RectChildren;

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.s_Controllers.Add(this); }
        protected override void OnDisable() { LayoutRebuilder.s_Controllers.Remove(this); base.OnDisable(); }

        public virtual void CalculateLayoutInputHorizontal()
        {
            m_RectChildren.Clear();
            for (int i = 0; i < rectTransform.childCount; i++)
            {
                if (!(rectTransform.GetChild(i) is RectTransform rect) || !rect.gameObject.activeInHierarchy) continue;
                bool ignore = false;
                foreach (var c in rect.GetComponents<Component>()) if (c is ILayoutIgnorer ig && ig.ignoreLayout && (!(c is Behaviour b) || b.isActiveAndEnabled)) ignore = true;
                if (!ignore) m_RectChildren.Add(rect);
            }
        }
        public abstract void CalculateLayoutInputVertical();
        public virtual float minWidth => m_TotalMin.x;
        public virtual float preferredWidth => m_TotalPreferred.x;
        public virtual float flexibleWidth => m_TotalFlexible.x;
        public virtual float minHeight => m_TotalMin.y;
        public virtual float preferredHeight => m_TotalPreferred.y;
        public virtual float flexibleHeight => m_TotalFlexible.y;
        public virtual int layoutPriority => 0;
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        protected float GetTotalMinSize(int axis) => m_TotalMin[axis];
        protected float GetTotalPreferredSize(int axis) => m_TotalPreferred[axis];
        protected float GetTotalFlexibleSize(int axis) => m_TotalFlexible[axis];
        protected void SetLayoutInputForAxis(float totalMin, float totalPreferred, float totalFlexible, int axis)
        {
            m_TotalMin[axis] = totalMin; m_TotalPreferred[axis] = totalPreferred; m_TotalFlexible[axis] = totalFlexible;
        }
        protected float GetAlignmentOnAxis(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;
        /// <summary>
        /// With no padding, the offset is just the alignment's share of the surplus. Unity's
        /// LayoutGroup adds its padding to the required space and starts from the left or top
        /// padding.
        /// </summary>
        protected float GetStartOffset(int axis, float requiredSpace) => (rectTransform.rect.size[axis] - requiredSpace) * GetAlignmentOnAxis(axis);

        /// <summary>Anchors the child at the parent's top left and places it pos along the axis (down for y).</summary>
        protected void SetChildAlongAxis(RectTransform rect, int axis, float pos, float size)
        {
            if (rect == null) return;
            rect.anchorMin = Vector2.up;
            rect.anchorMax = Vector2.up;
            var sizeDelta = rect.sizeDelta;
            sizeDelta[axis] = size;
            rect.sizeDelta = sizeDelta;
            var anchored = rect.anchoredPosition;
            anchored[axis] = axis == 0 ? pos + size * rect.pivot[axis] : -pos - size * (1f - rect.pivot[axis]);
            rect.anchoredPosition = anchored;
        }
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        /// <summary>
        /// Spacing is the only gap setting here. There is no padding, child scaling or reversed
        /// arrangement, which Unity's HorizontalOrVerticalLayoutGroup offers, so totals and
        /// positions count only child sizes and spacing.
        /// </summary>
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;

        private void GetChildSizes(RectTransform child, int axis, bool controlSize, bool forceExpand, out float min, out float preferred, out float flexible)
        {
            if (!controlSize) { min = child.sizeDelta[axis]; preferred = min; flexible = 0; }
            else { min = LayoutUtility.GetMinSize(child, axis); preferred = LayoutUtility.GetPreferredSize(child, axis); flexible = LayoutUtility.GetFlexibleSize(child, axis); }
            if (forceExpand) flexible = Mathf.Max(flexible, 1);
        }

        protected void CalcAlongAxis(int axis, bool isVertical)
        {
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float totalMin = 0, totalPreferred = 0, totalFlexible = 0;
            bool alongOtherAxis = isVertical ^ (axis == 1);
            foreach (var child in rectChildren)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                if (alongOtherAxis) { totalMin = Mathf.Max(min, totalMin); totalPreferred = Mathf.Max(preferred, totalPreferred); totalFlexible = Mathf.Max(flexible, totalFlexible); }
                else { totalMin += min + spacing; totalPreferred += preferred + spacing; totalFlexible += flexible; }
            }
            if (!alongOtherAxis && rectChildren.Count > 0) { totalMin -= spacing; totalPreferred -= spacing; }
            SetLayoutInputForAxis(totalMin, Mathf.Max(totalMin, totalPreferred), totalFlexible, axis);
        }

        protected void SetChildrenAlongAxis(int axis, bool isVertical)
        {
            float size = rectTransform.rect.size[axis];
            bool controlSize = axis == 0 ? childControlWidth : childControlHeight;
            bool forceExpand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float alignment = GetAlignmentOnAxis(axis);
            var children = rectChildren;
            if (isVertical ^ (axis == 1))
            {
                foreach (var child in children)
                {
                    GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                    float required = Mathf.Clamp(size, min, flexible > 0 ? size : preferred);
                    float start = GetStartOffset(axis, required);
                    if (controlSize) SetChildAlongAxis(child, axis, start, required);
                    else SetChildAlongAxis(child, axis, start + (required - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                }
                return;
            }
            float pos = 0, multiplier = 0, surplus = size - GetTotalPreferredSize(axis);
            if (surplus > 0)
            {
                if (GetTotalFlexibleSize(axis) == 0) pos = GetStartOffset(axis, GetTotalPreferredSize(axis));
                else multiplier = surplus / GetTotalFlexibleSize(axis);
            }
            float lerp = GetTotalMinSize(axis) != GetTotalPreferredSize(axis) ? Mathf.Clamp01((size - GetTotalMinSize(axis)) / (GetTotalPreferredSize(axis) - GetTotalMinSize(axis))) : 0;
            foreach (var child in children)
            {
                GetChildSizes(child, axis, controlSize, forceExpand, out float min, out float preferred, out float flexible);
                float childSize = Mathf.Lerp(min, preferred, lerp) + flexible * multiplier;
                if (controlSize) SetChildAlongAxis(child, axis, pos, childSize);
                else SetChildAlongAxis(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                pos += childSize + spacing;
            }
        }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        public override void CalculateLayoutInputHorizontal() { base.CalculateLayoutInputHorizontal(); CalcAlongAxis(0, true); }
        public override void CalculateLayoutInputVertical() => CalcAlongAxis(1, true);
        public override void SetLayoutHorizontal() => SetChildrenAlongAxis(0, true);
        public override void SetLayoutVertical() => SetChildrenAlongAxis(1, true);
    }

    public partial class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        public virtual bool ignoreLayout { get; set; }
        public virtual float minWidth { get; set; } = -1;
        public virtual float minHeight { get; set; } = -1;
        public virtual float preferredWidth { get; set; } = -1;
        public virtual float preferredHeight { get; set; } = -1;
        public virtual float flexibleWidth { get; set; } = -1;
        public virtual float flexibleHeight { get; set; } = -1;
        public virtual int layoutPriority { get; set; } = 1;
        public virtual void CalculateLayoutInputHorizontal() { }
        public virtual void CalculateLayoutInputVertical() { }
    }

    /// <summary>Sizes its own rect to its layout's min or preferred size.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour, ILayoutSelfController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }

        protected override void OnEnable() { base.OnEnable(); LayoutRebuilder.s_Controllers.Add(this); }
        protected override void OnDisable() { LayoutRebuilder.s_Controllers.Remove(this); base.OnDisable(); }

        private void Fit(int axis)
        {
            var fit = axis == 0 ? horizontalFit : verticalFit;
            if (fit == FitMode.Unconstrained) return;
            var rect = (RectTransform)transform;
            rect.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rect, axis) : LayoutUtility.GetPreferredSize(rect, axis));
        }

        public virtual void SetLayoutHorizontal() => Fit(0);
        public virtual void SetLayoutVertical() => Fit(1);
    }

    /// <summary>Keeps its rect at the aspect ratio: one side from the other, or fitted inside / covering its parent.</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        private AspectMode m_AspectMode;
        private float m_AspectRatio = 1;
        public AspectMode aspectMode { get => m_AspectMode; set { m_AspectMode = value; UpdateRect(); } }
        public float aspectRatio { get => m_AspectRatio; set { m_AspectRatio = value; UpdateRect(); } }

        protected override void OnEnable() { base.OnEnable(); UpdateRect(); }
        /// <summary>
        /// This recomputes every frame, and on each setter call even when the value is unchanged.
        /// Unity updates only when its settings or the rect's dimensions change. It is also not a
        /// layout self-controller here, so layout rebuilds never call it.
        /// </summary>
        protected virtual void Update() => UpdateRect();

        private Vector2 ParentSize => transform.parent is RectTransform p ? p.rect.size : Vector2.zero;

        private void UpdateRect()
        {
            if (!IsActive() || m_AspectRatio <= 0 || !(transform is RectTransform rect)) return;
            switch (m_AspectMode)
            {
                case AspectMode.HeightControlsWidth:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rect.rect.height * m_AspectRatio);
                    break;
                case AspectMode.WidthControlsHeight:
                    rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rect.rect.width / m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    rect.anchorMin = Vector2.zero;
                    rect.anchorMax = Vector2.one;
                    rect.anchoredPosition = Vector2.zero;
                    var sizeDelta = Vector2.zero;
                    var parent = ParentSize;
                    if ((parent.y * m_AspectRatio < parent.x) ^ (m_AspectMode == AspectMode.FitInParent)) sizeDelta.y = parent.x / m_AspectRatio - parent.y;
                    else sizeDelta.x = parent.y * m_AspectRatio - parent.x;
                    if (rect.sizeDelta != sizeDelta) rect.sizeDelta = sizeDelta;
                    break;
            }
        }
    }
}
