// Stand-in for Unity's UGUI package (com.unity.ugui), UnityEngine.UI: ScrollRect with Unity's bounds, drag,
// clamping, inertia and normalized positions, and the masks (Mask, RectMask2D) with their raycast filters.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IEndDragHandler, IDragHandler, ICanvasElement
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        private RectTransform m_Content, m_Viewport;
        /// <summary>
        /// Only a vertical scrollbar is held. Unity's ScrollRect also drives a horizontal scrollbar
        /// with its own visibility and spacing.
        /// </summary>
        private Scrollbar m_VerticalScrollbar;
        private Vector2 m_PointerStartLocalCursor, m_ContentStartPosition, m_Velocity, m_PrevPosition;
        private Bounds m_ContentBounds, m_ViewBounds, m_PrevContentBounds, m_PrevViewBounds;
        private bool m_Dragging, m_HasRebuiltLayout;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float elasticity { get; set; } = 0.1f;
        public bool inertia { get; set; } = true;
        public float decelerationRate { get; set; } = 0.135f;
        /// <summary>
        /// This is stored but never read, because the class handles no scroll-wheel events. Unity's
        /// ScrollRect moves its content by the wheel delta times this value.
        /// </summary>
        public float scrollSensitivity { get; set; } = 1f;
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        protected RectTransform viewRect => m_Viewport ? m_Viewport : (RectTransform)transform;

        public Scrollbar verticalScrollbar
        {
            get => m_VerticalScrollbar;
            set
            {
                if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
                m_VerticalScrollbar = value;
                if (m_VerticalScrollbar) m_VerticalScrollbar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
            }
        }

        public Vector2 normalizedPosition { get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition); set { SetNormalizedPosition(value.x, 0); SetNormalizedPosition(value.y, 1); } }
        public float horizontalNormalizedPosition { get => NormalizedPosition(0); set => SetNormalizedPosition(value, 0); }
        public float verticalNormalizedPosition { get => NormalizedPosition(1); set => SetNormalizedPosition(value, 1); }
        private void SetVerticalNormalizedPosition(float value) => SetNormalizedPosition(value, 1);

        /// <summary>0 when the content's low edge meets the view's, 1 at the other end; a content no larger than the view gives 0 or 1.</summary>
        private float NormalizedPosition(int axis)
        {
            UpdateBounds();
            float content = m_ContentBounds.size[axis], view = m_ViewBounds.size[axis];
            if (content <= view || Mathf.Approximately(content, view)) return m_ViewBounds.min[axis] > m_ContentBounds.min[axis] ? 1 : 0;
            return (m_ViewBounds.min[axis] - m_ContentBounds.min[axis]) / (content - view);
        }

        protected virtual void SetNormalizedPosition(float value, int axis)
        {
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            if (!m_Content) return;
            float hiddenLength = m_ContentBounds.size[axis] - m_ViewBounds.size[axis];
            float contentBoundsMinPosition = m_ViewBounds.min[axis] - value * hiddenLength;
            float newLocalPosition = m_Content.localPosition[axis] + contentBoundsMinPosition - m_ContentBounds.min[axis];
            var localPosition = m_Content.localPosition;
            if (Mathf.Abs(localPosition[axis] - newLocalPosition) > 0.01f)
            {
                localPosition[axis] = newLocalPosition;
                m_Content.localPosition = localPosition;
                m_Velocity[axis] = 0;
                UpdateBounds();
            }
        }

        /// <summary>
        /// After layout, only the bounds and the previous-frame data are refreshed. Unity also
        /// updates its scrollbars at this point.
        /// </summary>
        public virtual void Rebuild(CanvasUpdate executing) { if (executing == CanvasUpdate.PostLayout) { UpdateBounds(); UpdatePrevData(); m_HasRebuiltLayout = true; } }
        public virtual void LayoutComplete() { }
        public virtual void GraphicUpdateComplete() { }
        protected override void OnEnable() { base.OnEnable(); CanvasUpdateRegistry.RegisterCanvasElementForLayoutRebuild(this); }
        protected override void OnDisable() { CanvasUpdateRegistry.UnRegisterCanvasElementForRebuild(this); m_Dragging = false; m_HasRebuiltLayout = false; m_Velocity = Vector2.zero; base.OnDisable(); }
        public override bool IsActive() => base.IsActive() && m_Content != null;
        private void EnsureLayoutHasRebuilt() { if (!m_HasRebuiltLayout) Canvas.ForceUpdateCanvases(); }
        public virtual void StopMovement() => m_Velocity = Vector2.zero;

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Velocity = Vector2.zero; }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            UpdateBounds();
            m_PointerStartLocalCursor = Vector2.zero;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out m_PointerStartLocalCursor);
            m_ContentStartPosition = m_Content.anchoredPosition;
            m_Dragging = true;
        }

        public virtual void OnEndDrag(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) m_Dragging = false; }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!m_Dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(viewRect, eventData.position, eventData.pressEventCamera, out var localCursor)) return;
            UpdateBounds();
            var position = m_ContentStartPosition + (localCursor - m_PointerStartLocalCursor);
            var offset = CalculateOffset(position - m_Content.anchoredPosition);
            position += offset;
            if (movementType == MovementType.Elastic)
            {
                if (offset.x != 0) position.x -= RubberDelta(offset.x, m_ViewBounds.size.x);
                if (offset.y != 0) position.y -= RubberDelta(offset.y, m_ViewBounds.size.y);
            }
            SetContentAnchoredPosition(position);
        }

        private static float RubberDelta(float overStretching, float viewSize) => (1 - 1 / (Mathf.Abs(overStretching) * 0.55f / viewSize + 1)) * viewSize * Mathf.Sign(overStretching);

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = m_Content.anchoredPosition.x;
            if (!vertical) position.y = m_Content.anchoredPosition.y;
            if (position != m_Content.anchoredPosition) { m_Content.anchoredPosition = position; UpdateBounds(); }
        }

        /// <summary>Unity's per-frame step: elastic return or inertia, clamping, then the scrollbars and onValueChanged when anything moved.</summary>
        protected virtual void LateUpdate()
        {
            if (!m_Content) return;
            EnsureLayoutHasRebuilt();
            UpdateBounds();
            float deltaTime = Time.unscaledDeltaTime;
            var offset = CalculateOffset(Vector2.zero);
            if (deltaTime > 0f && !m_Dragging && (offset != Vector2.zero || m_Velocity != Vector2.zero))
            {
                var position = m_Content.anchoredPosition;
                for (int axis = 0; axis < 2; axis++)
                {
                    if (movementType == MovementType.Elastic && offset[axis] != 0)
                    {
                        float speed = m_Velocity[axis];
                        float smoothTime = elasticity;
                        position[axis] = Mathf.SmoothDamp(m_Content.anchoredPosition[axis], m_Content.anchoredPosition[axis] + offset[axis], ref speed, smoothTime, Mathf.Infinity, deltaTime);
                        if (Mathf.Abs(speed) < 1) speed = 0;
                        m_Velocity[axis] = speed;
                    }
                    else if (inertia)
                    {
                        m_Velocity[axis] *= Mathf.Pow(decelerationRate, deltaTime);
                        if (Mathf.Abs(m_Velocity[axis]) < 1) m_Velocity[axis] = 0;
                        position[axis] += m_Velocity[axis] * deltaTime;
                    }
                    else m_Velocity[axis] = 0;
                }
                if (movementType == MovementType.Clamped)
                {
                    offset = CalculateOffset(position - m_Content.anchoredPosition);
                    position += offset;
                }
                SetContentAnchoredPosition(position);
            }
            if (m_Dragging && inertia && deltaTime > 0f)
            {
                var newVelocity = (m_Content.anchoredPosition - m_PrevPosition) / deltaTime;
                m_Velocity = Vector2.Lerp(m_Velocity, newVelocity, deltaTime * 10);
            }
            if (m_ViewBounds.center != m_PrevViewBounds.center || m_ViewBounds.size != m_PrevViewBounds.size || m_ContentBounds.center != m_PrevContentBounds.center
                || m_ContentBounds.size != m_PrevContentBounds.size || m_Content.anchoredPosition != m_PrevPosition)
            {
                UpdateScrollbars(offset);
                onValueChanged.Invoke(normalizedPosition);
                UpdatePrevData();
            }
            UpdateScrollbarVisibility();
        }

        private void UpdatePrevData()
        {
            m_PrevPosition = m_Content ? m_Content.anchoredPosition : Vector2.zero;
            m_PrevViewBounds = m_ViewBounds;
            m_PrevContentBounds = m_ContentBounds;
        }

        private void UpdateScrollbars(Vector2 offset)
        {
            if (m_VerticalScrollbar)
            {
                m_VerticalScrollbar.size = m_ContentBounds.size.y > 0 ? Mathf.Clamp01((m_ViewBounds.size.y - Mathf.Abs(offset.y)) / m_ContentBounds.size.y) : 1;
                m_VerticalScrollbar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        private void UpdateScrollbarVisibility()
        {
            var bar = m_VerticalScrollbar;
            // With Permanent visibility and vertical scrolling off, the bar is left as it is,
            // whereas Unity deactivates it. AutoHideAndExpandViewport only hides the bar here and
            // never enlarges the viewport as Unity does.
            if (!bar || (verticalScrollbarVisibility == ScrollbarVisibility.Permanent && !vertical)) return;
            bool show = verticalScrollbarVisibility == ScrollbarVisibility.Permanent || m_ContentBounds.size.y > m_ViewBounds.size.y + 0.01f;
            if (bar.gameObject.activeSelf != show) bar.gameObject.SetActive(show);
        }

        /// <summary>The view's rect and the content's bounds in the view's space; content smaller than the view grows to it about its pivot.</summary>
        protected void UpdateBounds()
        {
            var view = viewRect.rect;
            m_ViewBounds = new Bounds(view.center, view.size);
            if (!m_Content) { m_ContentBounds = new Bounds(); return; }
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var toLocal = viewRect.worldToLocalMatrix;
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = -min;
            foreach (var c in corners)
            {
                var p = toLocal.MultiplyPoint3x4(c);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            var size = max - min;
            var center = (min + max) / 2f;
            var pivot = m_Content.pivot;
            var excess = m_ViewBounds.size - size;
            if (excess.x > 0) { center.x -= excess.x * (pivot.x - 0.5f); size.x = m_ViewBounds.size.x; }
            if (excess.y > 0) { center.y -= excess.y * (pivot.y - 0.5f); size.y = m_ViewBounds.size.y; }
            m_ContentBounds = new Bounds(center, size);
        }

        private Vector2 CalculateOffset(Vector2 delta)
        {
            var offset = Vector2.zero;
            if (movementType == MovementType.Unrestricted) return offset;
            Vector2 min = m_ContentBounds.min, max = m_ContentBounds.max;
            if (horizontal)
            {
                min.x += delta.x; max.x += delta.x;
                float maxOffset = m_ViewBounds.max.x - max.x, minOffset = m_ViewBounds.min.x - min.x;
                if (minOffset < -0.001f) offset.x = minOffset;
                else if (maxOffset > 0.001f) offset.x = maxOffset;
            }
            if (vertical)
            {
                min.y += delta.y; max.y += delta.y;
                float maxOffset = m_ViewBounds.max.y - max.y, minOffset = m_ViewBounds.min.y - min.y;
                if (maxOffset > 0.001f) offset.y = maxOffset;
                else if (minOffset < -0.001f) offset.y = minOffset;
            }
            return offset;
        }
    }

    /// <summary>Clips its children to its graphic's shape; a point outside its rect hits nothing below it.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public partial class Mask : UIBehaviour, ICanvasRaycastFilter
    {
        private bool m_ShowMaskGraphic = true;
        private Graphic m_Graphic;
        public RectTransform rectTransform => (RectTransform)transform;
        public Graphic graphic => m_Graphic ? m_Graphic : (m_Graphic = GetComponent<Graphic>());
        public bool showMaskGraphic { get => m_ShowMaskGraphic; set { if (m_ShowMaskGraphic == value) return; m_ShowMaskGraphic = value; if (graphic) graphic.SetMaterialDirty(); } }
        public virtual bool MaskEnabled() => IsActive() && graphic != null;
        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera);
    }

    /// <summary>Clips its children to its rect, less the padding; a point outside that rect hits nothing below it.</summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public partial class RectMask2D : UIBehaviour, ICanvasRaycastFilter
    {
        public Vector4 padding { get; set; }
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>The padded rect in the root canvas's space.</summary>
        public Rect canvasRect
        {
            get
            {
                var canvas = GetComponentInParent<Canvas>();
                var corners = new Vector3[4];
                rectTransform.GetWorldCorners(corners);
                var toCanvas = canvas ? canvas.rootCanvas.transform.worldToLocalMatrix : Matrix4x4.identity;
                var min = new Vector2(float.MaxValue, float.MaxValue);
                var max = -min;
                foreach (var c in corners)
                {
                    Vector2 p = toCanvas.MultiplyPoint(c);
                    min = Vector2.Min(min, p);
                    max = Vector2.Max(max, p);
                }
                // Padding is taken off here, so canvasRect is already the padded rect and
                // FindCullAndClipWorldRect adds none. Unity's canvasRect is the unpadded rect, and
                // its padding is applied when the clip rects are combined.
                return Rect.MinMaxRect(min.x + padding.x, min.y + padding.y, max.x - padding.z, max.y - padding.w);
            }
        }

        public virtual bool IsRaycastLocationValid(Vector2 sp, Camera eventCamera) => !isActiveAndEnabled || RectTransformUtility.RectangleContainsScreenPoint(rectTransform, sp, eventCamera, padding);
    }

    public static partial class MaskUtilities
    {
        /// <summary>The nearest active RectMask2D above the clippable (itself excluded).</summary>
        public static RectMask2D GetRectMaskForClippable(IClippable clippable)
        {
            // Canvases along the way are not considered. Unity returns no mask when a canvas with
            // override sorting lies between the clippable and the mask.
            for (var t = clippable.gameObject.transform; t != null; t = t.parent)
            {
                foreach (var m in t.GetComponents<RectMask2D>())
                {
                    if (m.IsActive() && m.gameObject != clippable.gameObject) return m;
                }
            }
            return null;
        }

        /// <summary>The clipper and every active RectMask2D above it, nearest first.</summary>
        public static void GetRectMasksForClip(RectMask2D clipper, List<RectMask2D> masks)
        {
            masks.Clear();
            // Masks beyond a canvas with override sorting are still collected here. Unity leaves
            // them out.
            for (var t = clipper.transform; t != null; t = t.parent)
            {
                foreach (var m in t.GetComponents<RectMask2D>()) if (m.IsActive()) masks.Add(m);
            }
        }
    }

    public static partial class Clipping
    {
        /// <summary>The overlap of the masks' canvas rects; invalid when there are none or they don't overlap.</summary>
        public static Rect FindCullAndClipWorldRect(List<RectMask2D> rectMaskParents, out bool validRect)
        {
            validRect = false;
            if (rectMaskParents.Count == 0) return new Rect();
            var current = rectMaskParents[0].canvasRect;
            float xMin = current.xMin, xMax = current.xMax, yMin = current.yMin, yMax = current.yMax;
            for (int i = 1; i < rectMaskParents.Count; i++)
            {
                var r = rectMaskParents[i].canvasRect;
                xMin = Mathf.Max(xMin, r.xMin); yMin = Mathf.Max(yMin, r.yMin);
                xMax = Mathf.Min(xMax, r.xMax); yMax = Mathf.Min(yMax, r.yMax);
            }
            validRect = xMax > xMin && yMax > yMin;
            return validRect ? new Rect(xMin, yMin, xMax - xMin, yMax - yMin) : new Rect();
        }
    }
}
