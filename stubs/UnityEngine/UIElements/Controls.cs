// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: the controls. Values and
// change events behave as in Unity (a change is announced by ChangeEvent only while the control is
// on a panel); buttons and toggles react to a pointer press and release; a dropdown opens its
// option menu on the panel; text is measured with a plain fixed-pitch estimate (no font engine).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// <summary>How an image fits its box (used here by UIElements.Image).</summary>
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
}

namespace UnityEngine.UIElements
{
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum SliderDirection { Horizontal, Vertical }

    public partial interface ITextSelection
    {
        bool isSelectable { get; set; }
    }

    public partial interface ITextEdition
    {
        string placeholder { get; set; }
        bool isReadOnly { get; set; }
        int maxLength { get; set; }
    }

    internal sealed class TextSelection : ITextSelection
    {
        public bool isSelectable { get; set; }
    }

    public partial class TextElement : VisualElement, INotifyValueChanged<string>
    {
        string content = "";
        ITextSelection textSelection;
        public TextElement() { AddToClassList("unity-text-element"); }
        public virtual string text { get => ((INotifyValueChanged<string>)this).value; set => ((INotifyValueChanged<string>)this).value = value; }
        public bool enableRichText { get; set; } = true;
        public ITextSelection selection => textSelection ??= new TextSelection();

        string INotifyValueChanged<string>.value
        {
            get => content ?? "";
            set
            {
                if (content == value) return;
                var previous = content;
                ((INotifyValueChanged<string>)this).SetValueWithoutNotify(value);
                if (panel == null) return;
                using var e = ChangeEvent<string>.GetPooled(previous, value);
                e.target = this;
                SendEvent(e);
            }
        }

        void INotifyValueChanged<string>.SetValueWithoutNotify(string newValue) { content = newValue; MarkDirtyRepaint(); }

        /// <summary>A fixed-pitch estimate: half the font size a character, 1.2 font sizes a line,
        /// lines wrapped at the given width unless white-space is nowrap.</summary>
        public Vector2 MeasureTextSize(string textToMeasure, float width, MeasureMode widthMode, float height, MeasureMode heightMode)
        {
            float size = resolvedStyle.fontSize, advance = size * 0.5f, line = size * 1.2f;
            var plain = enableRichText ? Regex.Replace(textToMeasure ?? "", "<[^>]*>", "") : textToMeasure ?? "";
            bool wrap = widthMode != MeasureMode.Undefined && width > 0 && resolvedStyle.whiteSpace != WhiteSpace.NoWrap;
            float widest = 0; int lines = 0;
            foreach (var part in plain.Split('\n'))
            {
                float w = part.Length * advance;
                lines += wrap ? Math.Max(1, (int)Math.Ceiling(w / width)) : 1;
                widest = Math.Max(widest, wrap ? Math.Min(w, width) : w);
            }
            return new Vector2(widthMode == MeasureMode.Exactly ? width : widthMode == MeasureMode.AtMost ? Math.Min(widest, width) : widest,
                heightMode == MeasureMode.Exactly ? height : heightMode == MeasureMode.AtMost ? Math.Min(lines * line, height) : lines * line);
        }

        internal override string ShownText => text;
    }

    public partial class Label : TextElement
    {
        public Label() : this(string.Empty) { }
        public Label(string text) { AddToClassList("unity-label"); this.text = text; }
    }

    public partial class Button : TextElement
    {
        Clickable clickHandler;
        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            AddToClassList("unity-button");
            focusable = true;
            clickable = new Clickable(clickEvent);
            RegisterCallback<NavigationSubmitEvent>(_ => clickHandler?.SimulateSingleClick());
        }

        public Clickable clickable
        {
            get => clickHandler;
            set { if (clickHandler != null) this.RemoveManipulator(clickHandler); clickHandler = value; if (value != null) this.AddManipulator(value); }
        }

        public event Action clicked
        {
            add { if (clickHandler == null) clickable = new Clickable(value); else clickHandler.clicked += value; }
            remove { if (clickHandler != null) clickHandler.clicked -= value; }
        }
    }

    public partial class Image : VisualElement
    {
        public Image() { AddToClassList("unity-image"); }
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Color tintColor { get; set; } = Color.white;
        public Rect uv { get; set; } = new Rect(0, 0, 1, 1);
    }

    public abstract partial class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;
        Label labelPart;
        protected BaseField(string label) { AddToClassList("unity-base-field"); focusable = true; this.label = label; }

        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value)) return;
                var previous = current;
                SetValueWithoutNotify(value);
                if (panel == null || EqualityComparer<TValueType>.Default.Equals(previous, current)) return;
                using var e = ChangeEvent<TValueType>.GetPooled(previous, current);
                e.target = this;
                SendEvent(e);
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { current = newValue; MarkDirtyRepaint(); }

        public string label
        {
            get => labelPart?.text;
            set
            {
                // Once created, the label element stays in the hierarchy when the label is later
                // set to null or empty; Unity's BaseField removes its label element in that case
                // and inserts it again when a non-empty label is set.
                if (string.IsNullOrEmpty(value) && labelPart == null) return;
                if (labelPart == null) { labelPart = new Label { pickingMode = PickingMode.Ignore }; labelPart.AddToClassList("unity-base-field__label"); hierarchy.Insert(0, labelPart); }
                labelPart.text = value;
            }
        }

        internal override string ShownValue => current?.ToString();
    }

    public abstract partial class TextInputBaseField<TValueType> : BaseField<TValueType>
    {
        sealed class Edition : ITextEdition
        {
            readonly TextInputBaseField<TValueType> owner;
            internal Edition(TextInputBaseField<TValueType> owner) { this.owner = owner; }
            /// <summary>
            /// The placeholder is kept here but never used by ShownValue, so an empty field shows
            /// nothing in this stub; Unity displays the placeholder text while the field is empty.
            /// </summary>
            public string placeholder { get; set; }
            public bool isReadOnly { get => owner.isReadOnly; set => owner.isReadOnly = value; }
            public int maxLength { get => owner.maxLength; set => owner.maxLength = value; }
        }

        ITextEdition edition;
        protected TextInputBaseField(string label, int maxLength) : base(label) { AddToClassList("unity-base-text-field"); this.maxLength = maxLength; }
        public int maxLength { get; set; }
        public bool isDelayed { get; set; }
        public bool isPasswordField { get; set; }
        public char maskChar { get; set; } = '*';
        public bool isReadOnly { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public ITextEdition textEdition => edition ??= new Edition(this);
        internal override string ShownValue => isPasswordField ? new string(maskChar, base.ShownValue?.Length ?? 0) : base.ShownValue;
    }

    public partial class TextField : TextInputBaseField<string>
    {
        public TextField() : this(null) { }
        public TextField(string label) : this(label, -1, false, false, '*') { }
        public TextField(int maxLength, bool multiline, bool isPasswordField, char maskChar) : this(null, maxLength, multiline, isPasswordField, maskChar) { }
        public TextField(string label, int maxLength, bool multiline, bool isPasswordField, char maskChar) : base(label, maxLength)
        {
            AddToClassList("unity-text-field");
            this.multiline = multiline; this.isPasswordField = isPasswordField; this.maskChar = maskChar;
            SetValueWithoutNotify("");
        }

        public bool multiline { get; set; }
        public string text { get => value; set => this.value = value; }
        public override void SetValueWithoutNotify(string newValue) => base.SetValueWithoutNotify(newValue ?? "");
    }

    public abstract partial class BaseBoolField : BaseField<bool>
    {
        Label textPart;
        protected BaseBoolField(string label) : base(label) { this.AddManipulator(new Clickable(() => { if (!isReadOnly) value = !value; })); }
        public bool isReadOnly { get; set; }
        public string text
        {
            get => textPart?.text;
            set { if (textPart == null) { textPart = new Label { pickingMode = PickingMode.Ignore }; textPart.AddToClassList("unity-toggle__text"); hierarchy.Add(textPart); } textPart.text = value; }
        }
        internal override string ShownText => text;
    }

    public partial class Toggle : BaseBoolField
    {
        public Toggle() : this(null) { }
        public Toggle(string label) : base(label) { AddToClassList("unity-toggle"); }
    }

    public abstract partial class BaseSlider<TValueType> : BaseField<TValueType> where TValueType : IComparable<TValueType>
    {
        TValueType low, high;
        protected BaseSlider(string label, TValueType start, TValueType end, SliderDirection direction, float pageSize) : base(label)
        {
            AddToClassList("unity-base-slider");
            low = start; high = end; this.direction = direction; this.pageSize = pageSize;
        }
        public TValueType lowValue { get => low; set { low = value; SetValueWithoutNotify(this.value); } }
        public TValueType highValue { get => high; set { high = value; SetValueWithoutNotify(this.value); } }
        public float pageSize { get; set; }
        public SliderDirection direction { get; set; }

        /// <summary>The value kept between the low and high values, as Unity's sliders do.</summary>
        public override void SetValueWithoutNotify(TValueType newValue)
        {
            var min = low.CompareTo(high) <= 0 ? low : high;
            var max = low.CompareTo(high) <= 0 ? high : low;
            base.SetValueWithoutNotify(newValue.CompareTo(min) < 0 ? min : newValue.CompareTo(max) > 0 ? max : newValue);
        }
    }

    public partial class Slider : BaseSlider<float>
    {
        public Slider() : this(null) { }
        public Slider(float start, float end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public Slider(string label, float start = 0, float end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider"); }
    }

    public partial class SliderInt : BaseSlider<int>
    {
        public SliderInt() : this(null) { }
        public SliderInt(int start, int end, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : this(null, start, end, direction, pageSize) { }
        public SliderInt(string label, int start = 0, int end = 10, SliderDirection direction = SliderDirection.Horizontal, float pageSize = 0) : base(label, start, end, direction, pageSize) { AddToClassList("unity-slider-int"); }
    }

    public abstract partial class AbstractProgressBar : VisualElement, INotifyValueChanged<float>
    {
        float current;
        protected AbstractProgressBar() { AddToClassList("unity-progress-bar"); }
        public string title { get; set; }
        public float lowValue { get; set; }
        public float highValue { get; set; } = 100;
        public virtual float value
        {
            get => current;
            set
            {
                if (current == value) return;
                var previous = current;
                SetValueWithoutNotify(value);
                if (panel == null) return;
                using var e = ChangeEvent<float>.GetPooled(previous, value);
                e.target = this;
                SendEvent(e);
            }
        }
        public void SetValueWithoutNotify(float newValue) { current = newValue; MarkDirtyRepaint(); }
        internal override string ShownText => title;
        internal override string ShownValue => current + "/" + highValue;
    }

    public partial class ProgressBar : AbstractProgressBar { }

    /// <summary>A dropdown: shows the chosen value, and on a press (or submit) opens its option
    /// menu on the panel, as Unity's does; choosing an option sets the value.</summary>
    public partial class DropdownField : BaseField<string>
    {
        readonly TextElement shown;
        List<string> options = new List<string>();
        VisualElement menu;

        public DropdownField() : this((string)null) { }
        public DropdownField(string label) : base(label)
        {
            AddToClassList("unity-base-popup-field"); AddToClassList("unity-popup-field");
            var input = new VisualElement { pickingMode = PickingMode.Ignore };
            input.AddToClassList("unity-base-popup-field__input");
            shown = new TextElement { pickingMode = PickingMode.Ignore };
            shown.AddToClassList("unity-base-popup-field__text");
            var arrow = new VisualElement { pickingMode = PickingMode.Ignore };
            arrow.AddToClassList("unity-base-popup-field__arrow");
            input.Add(shown); input.Add(arrow);
            hierarchy.Add(input);
            RegisterCallback<PointerDownEvent>(_ => ShowMenu());
            RegisterCallback<NavigationSubmitEvent>(_ => ShowMenu());
            RegisterCallback<DetachFromPanelEvent>(_ => CloseMenu());
        }

        public DropdownField(List<string> choices, string defaultValue, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null) : this((string)null)
        {
            this.choices = choices; this.formatSelectedValueCallback = formatSelectedValueCallback; this.formatListItemCallback = formatListItemCallback;
            SetValueWithoutNotify(defaultValue);
        }

        public DropdownField(List<string> choices, int defaultIndex, Func<string, string> formatSelectedValueCallback = null, Func<string, string> formatListItemCallback = null)
            : this(choices, choices != null && defaultIndex >= 0 && defaultIndex < choices.Count ? choices[defaultIndex] : null, formatSelectedValueCallback, formatListItemCallback) { }

        public virtual List<string> choices { get => options; set => options = value ?? throw new ArgumentNullException(nameof(value)); }
        public Func<string, string> formatSelectedValueCallback { get; set; }
        public Func<string, string> formatListItemCallback { get; set; }
        public string text => shown.text;
        public int index { get => options.IndexOf(value); set => this.value = value >= 0 && value < options.Count ? options[value] : null; }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            ((INotifyValueChanged<string>)shown).SetValueWithoutNotify(formatSelectedValueCallback != null ? formatSelectedValueCallback(newValue) : newValue);
        }

        void ShowMenu()
        {
            var root = panel?.visualTree;
            if (root == null || menu != null) return;
            menu = new VisualElement();
            menu.AddToClassList("unity-base-dropdown");
            // No left or top offset is set for the menu, so it is not placed under the field the
            // way Unity places its dropdown menu.
            menu.style.position = Position.Absolute;
            var outer = new VisualElement();
            outer.AddToClassList("unity-base-dropdown__container-outer");
            var inner = new ScrollView();
            inner.AddToClassList("unity-base-dropdown__container-inner");
            foreach (var choice in options.ToArray())
            {
                var item = new VisualElement();
                item.AddToClassList("unity-base-dropdown__item");
                item.EnableInClassList("unity-base-dropdown__item--checked", choice == value);
                var check = new VisualElement { pickingMode = PickingMode.Ignore };
                check.AddToClassList("unity-base-dropdown__checkmark");
                var caption = new Label(formatListItemCallback != null ? formatListItemCallback(choice) : choice);
                caption.AddToClassList("unity-base-dropdown__label");
                item.Add(check); item.Add(caption);
                item.AddManipulator(new Clickable(() => { CloseMenu(); value = choice; }));
                inner.Add(item);
            }
            outer.Add(inner);
            menu.Add(outer);
            // A press outside the options closes the menu, as it does in Unity.
            menu.RegisterCallback<PointerDownEvent>(e => { if (e.target == menu) CloseMenu(); });
            root.Add(menu);
        }

        void CloseMenu() { menu?.RemoveFromHierarchy(); menu = null; }
    }

    public partial class Scroller : VisualElement
    {
        float current;
        float? high;
        internal Func<float> range;
        public Scroller() { AddToClassList("unity-scroller"); }
        public event Action<float> valueChanged;
        public float highValue { get => high ?? range?.Invoke() ?? 0; set => high = value; }
        public float value
        {
            get => current;
            // The value is taken as given, with no clamping to the range from zero to highValue;
            // Unity's Scroller passes its value through an inner slider, which keeps it inside the
            // low and high values.
            set { if (current == value) return; current = value; valueChanged?.Invoke(value); }
        }
    }

    public partial class ScrollView : VisualElement
    {
        public enum TouchScrollBehavior { Unrestricted, Elastic, Clamped }
        public enum NestedInteractionKind { Default, StopScrolling, ForwardScrolling }

        readonly VisualElement content;
        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            AddToClassList("unity-scroll-view");
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport", fill = true };
            contentViewport.AddToClassList("unity-scroll-view__content-viewport");
            content = new VisualElement { name = "unity-content-container", fill = true };
            content.AddToClassList("unity-scroll-view__content-container");
            contentViewport.hierarchy.Add(content);
            hierarchy.Add(contentViewport);
            horizontalScroller = new Scroller { range = () => Math.Max(0, content.layout.width - contentViewport.layout.width) };
            verticalScroller = new Scroller { range = () => Math.Max(0, content.layout.height - contentViewport.layout.height) };
            hierarchy.Add(horizontalScroller);
            hierarchy.Add(verticalScroller);
            horizontalScroller.valueChanged += _ => Shift();
            verticalScroller.valueChanged += _ => Shift();
        }

        public override VisualElement contentContainer => content;
        public VisualElement contentViewport { get; }
        public Scroller horizontalScroller { get; }
        public Scroller verticalScroller { get; }
        public ScrollViewMode mode { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
        public TouchScrollBehavior touchScrollBehavior { get; set; } = TouchScrollBehavior.Clamped;
        public NestedInteractionKind nestedInteractionKind { get; set; }
        public float mouseWheelScrollSize { get; set; } = 18;

        public Vector2 scrollOffset
        {
            get => new Vector2(horizontalScroller.value, verticalScroller.value);
            // Because the scrollers do not clamp, an offset set here can be negative or go past
            // the content; Unity's ScrollView keeps its scroll offset within the scrollable range.
            set { horizontalScroller.value = value.x; verticalScroller.value = value.y; }
        }

        void Shift() => content.shift = -scrollOffset;

        /// <summary>Scrolls the least distance that brings the child inside the viewport.</summary>
        public void ScrollTo(VisualElement child)
        {
            if (child == null || !content.Contains(child)) throw new ArgumentException("Cannot scroll to an element outside the scroll view");
            var at = content.WorldToLocal(child.worldBound);
            var view = contentViewport.layout;
            var offset = scrollOffset;
            if (at.yMin < offset.y) offset.y = at.yMin; else if (at.yMax > offset.y + view.height) offset.y = at.yMax - view.height;
            if (at.xMin < offset.x) offset.x = at.xMin; else if (at.xMax > offset.x + view.width) offset.x = at.xMax - view.width;
            scrollOffset = offset;
        }
    }

    public partial class VisualElement
    {
        internal Vector2 shift;
        /// <summary>The text `screen` shows for this element, if any.</summary>
        internal virtual string ShownText => null;
        /// <summary>The value `screen` shows for this element, if any.</summary>
        internal virtual string ShownValue => null;
    }
}
