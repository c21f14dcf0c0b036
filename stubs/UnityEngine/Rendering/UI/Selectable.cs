// Stand-in for Unity's UGUI package (com.unity.ugui), UnityEngine.UI: the selectable controls (Selectable,
// Button, Scrollbar, InputField) with Unity's state tints and events.
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255), highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255), selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public partial struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    /// <summary>Interactable state from itself and the canvas groups above it; pointer and selection move it between normal, highlighted, pressed, selected and disabled, tinting the target graphic.</summary>
    [DisallowMultipleComponent]
    public partial class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private bool m_Interactable = true;
        private Graphic m_TargetGraphic;
        private ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        private Navigation m_Navigation = Navigation.defaultNavigation;
        private Transition m_Transition = Transition.ColorTint;
        private bool isPointerInside, isPointerDown, hasSelection;

        public bool interactable
        {
            get => m_Interactable;
            set
            {
                if (m_Interactable == value) return;
                m_Interactable = value;
                if (!value && EventSystem.current && EventSystem.current.currentSelectedGameObject == gameObject) EventSystem.current.SetSelectedGameObject(null);
                OnSetProperty();
            }
        }
        public Graphic targetGraphic { get => m_TargetGraphic; set { m_TargetGraphic = value; OnSetProperty(); } }
        public Image image { get => m_TargetGraphic as Image; set => targetGraphic = value; }
        public ColorBlock colors { get => m_Colors; set { m_Colors = value; OnSetProperty(); } }
        public Navigation navigation { get => m_Navigation; set { m_Navigation = value; OnSetProperty(); } }
        public Transition transition { get => m_Transition; set { m_Transition = value; OnSetProperty(); } }

        public virtual bool IsInteractable()
        {
            if (!m_Interactable) return false;
            // Only the first CanvasGroup on each object is read here, while Unity weighs every
            // CanvasGroup on the object, so a second group on the same object that blocks
            // interaction has no effect in this stub.
            for (var t = transform; t != null; t = t.parent)
            {
                var g = t.GetComponent<CanvasGroup>();
                if (g && g.enabled)
                {
                    if (!g.interactable) return false;
                    if (g.ignoreParentGroups) break;
                }
            }
            return true;
        }

        protected SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (isPointerDown) return SelectionState.Pressed;
                if (hasSelection) return SelectionState.Selected;
                if (isPointerInside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        private void OnSetProperty() { if (isActiveAndEnabled) DoStateTransition(currentSelectionState, false); }

        protected override void Awake() { base.Awake(); if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); }
        /// <summary>
        /// Unity also marks the control as selected on enable when the EventSystem's current
        /// selection is this object; this stub does not, so such a control shows its unselected
        /// tint until the next select event.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); if (m_TargetGraphic == null) m_TargetGraphic = GetComponent<Graphic>(); DoStateTransition(currentSelectionState, true); }
        /// <summary>
        /// Unity clears to plain white on disable for a colour tint; this stub tints with the
        /// normal colour times the multiplier instead.
        /// </summary>
        protected override void OnDisable() { isPointerInside = isPointerDown = hasSelection = false; DoStateTransition(SelectionState.Normal, true); base.OnDisable(); }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            // Only the colour tint is carried out: SpriteSwap and Animation change nothing here,
            // where Unity swaps the sprite or fires the animator trigger.
            if (m_Transition != Transition.ColorTint || m_TargetGraphic == null) return;
            var c = state == SelectionState.Pressed ? m_Colors.pressedColor : state == SelectionState.Highlighted ? m_Colors.highlightedColor
                : state == SelectionState.Selected ? m_Colors.selectedColor : state == SelectionState.Disabled ? m_Colors.disabledColor : m_Colors.normalColor;
            m_TargetGraphic.CrossFadeColor(c * m_Colors.colorMultiplier, instant ? 0f : m_Colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            isPointerDown = true;
            OnSetProperty();
        }

        public virtual void OnPointerUp(PointerEventData eventData) { if (eventData.button != PointerEventData.InputButton.Left) return; isPointerDown = false; OnSetProperty(); }
        public virtual void OnPointerEnter(PointerEventData eventData) { isPointerInside = true; OnSetProperty(); }
        public virtual void OnPointerExit(PointerEventData eventData) { isPointerInside = false; OnSetProperty(); }
        public virtual void OnSelect(BaseEventData eventData) { hasSelection = true; OnSetProperty(); }
        public virtual void OnDeselect(BaseEventData eventData) { hasSelection = false; OnSetProperty(); }
    }

    public partial class Button : Selectable, IPointerClickHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            m_OnClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }
    }

    /// <summary>Its handle covers the part of the track that size gives, at the place value gives; dragging the handle sets value.</summary>
    public partial class Scrollbar : Selectable, IBeginDragHandler, IDragHandler, IInitializePotentialDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        private RectTransform m_HandleRect;
        private Direction m_Direction;
        private float m_Value, m_Size = 0.2f;
        private Vector2 m_Offset;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public RectTransform handleRect { get => m_HandleRect; set { m_HandleRect = value; UpdateVisuals(); } }
        public Direction direction { get => m_Direction; set { m_Direction = value; UpdateVisuals(); } }
        public float size { get => m_Size; set { m_Size = Mathf.Clamp01(value); UpdateVisuals(); } }
        public float value { get => m_Value; set => Set(value, true); }
        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private int axis => m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft ? 0 : 1;
        private bool reverse => m_Direction == Direction.RightToLeft || m_Direction == Direction.TopToBottom;

        private void Set(float input, bool sendCallback)
        {
            float before = value;
            m_Value = Mathf.Clamp01(input);
            if (before == value) return;
            UpdateVisuals();
            if (sendCallback) onValueChanged.Invoke(value);
        }

        private void UpdateVisuals()
        {
            if (!m_HandleRect) return;
            Vector2 min = Vector2.zero, max = Vector2.one;
            float movement = Mathf.Clamp01(value) * (1 - size);
            if (reverse) { min[axis] = 1 - movement - size; max[axis] = 1 - movement; }
            else { min[axis] = movement; max[axis] = movement + size; }
            m_HandleRect.anchorMin = min;
            m_HandleRect.anchorMax = max;
        }

        /// <summary>
        /// Pressing on the track outside the handle leaves the value unchanged in this stub, while
        /// Unity's scrollbar steps it toward the pointer for as long as the press is held.
        /// </summary>
        public virtual void OnInitializePotentialDrag(PointerEventData eventData) => eventData.useDragThreshold = false;

        /// <summary>
        /// Drags with any pointer button move the handle in this stub, here and in OnDrag, while
        /// Unity's scrollbar drags only with the left button.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !m_HandleRect) return;
            m_Offset = Vector2.zero;
            if (RectTransformUtility.RectangleContainsScreenPoint(m_HandleRect, eventData.pointerPressRaycast.screenPosition, eventData.enterEventCamera)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(m_HandleRect, eventData.pointerPressRaycast.screenPosition, eventData.pressEventCamera, out var local))
                m_Offset = local - m_HandleRect.rect.center;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable() || !m_HandleRect || !(m_HandleRect.parent is RectTransform area)) return;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, eventData.pressEventCamera, out var local)) return;
            var r = area.rect;
            var handleCorner = local - m_Offset - r.position - (m_HandleRect.rect.size - m_HandleRect.sizeDelta) * 0.5f;
            float remaining = (axis == 0 ? r.width : r.height) * (1 - size);
            if (remaining <= 0) return;
            float v = (axis == 0 ? handleCorner.x : handleCorner.y) / remaining;
            value = reverse ? 1f - v : v;
        }
    }

    /// <summary>A text field: its text (cut to the character limit) shows in its text component; a selected field has the focus, and losing it ends the edit.</summary>
    public partial class InputField : Selectable, IPointerClickHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        private string m_Text = "";
        private Text m_TextComponent;
        private int m_CharacterLimit;
        public LineType lineType { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public Text textComponent { get => m_TextComponent; set { m_TextComponent = value; UpdateLabel(); } }
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); text = m_Text; } }
        /// <summary>A single-line field drops line breaks; the text is cut to the limit and shown in the text component.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (lineType == LineType.SingleLine) value = value.Replace("\n", "").Replace("\r", "");
                if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
                bool changed = m_Text != value;
                m_Text = value;
                UpdateLabel();
                if (changed) onValueChanged.Invoke(m_Text);
            }
        }

        private void UpdateLabel() { if (m_TextComponent) m_TextComponent.text = m_Text; }

        /// <summary>
        /// Focus comes at once here and needs only an active, enabled component; Unity defers it to
        /// the next LateUpdate and skips fields that are not active and interactable or lack a text
        /// component with a font.
        /// </summary>
        public void ActivateInputField() { if (isActiveAndEnabled) isFocused = true; }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(m_Text);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) ActivateInputField(); }
        protected override void OnDisable() { DeactivateInputField(); base.OnDisable(); }

        /// <summary>The player's `type NAME TEXT` on a field: focus it, set the text, end the edit.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterType()
        {
            StandIn.PlayerHooks.Type.Add((name, value) =>
            {
                foreach (var field in FindObjectsByType<InputField>(FindObjectsSortMode.InstanceID))
                {
                    if (field.name != name || !field.IsActive() || !field.IsInteractable()) continue;
                    field.Select();
                    field.ActivateInputField();
                    field.text = value;
                    field.DeactivateInputField();
                    return true;
                }
                return false;
            });
        }
    }
}
