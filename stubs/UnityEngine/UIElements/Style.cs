// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: style values, the inline
// style (IStyle) and the resolved style (IResolvedStyle: inline values, then the matching style
// sheet rules, then inherited values; no layout engine).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore.Text;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's style value types, with each Style* wrapper pairing a value with a
    /// StyleKeyword so that one field can hold either a set value or a keyword. InlineStyle keeps
    /// the set properties in a dictionary keyed by the property name that CallerMemberName
    /// supplies, drops an entry when it is set to Null, and reports every change to its owning
    /// element. ResolvedStyle answers each property through Computed, which looks up the same name
    /// on the element and then on its parents while the property is inherited. Value and Px then
    /// turn the boxed wrapper into a plain value, falling back to the given initial value or to 0.
    /// </summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }
    public enum AngleUnit { Degree, Gradian, Radian, Turn }
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum FlexDirection { Column, ColumnReverse, Row, RowReverse }
    public enum Wrap { NoWrap, Wrap, WrapReverse }
    public enum Align { Auto, FlexStart, Center, FlexEnd, Stretch }
    public enum Justify { FlexStart, Center, FlexEnd, SpaceBetween, SpaceAround, SpaceEvenly }
    public enum WhiteSpace { Normal, NoWrap, Pre, PreWrap }
    public enum Overflow { Visible, Hidden }
    public enum TextOverflow { Clip, Ellipsis }
    public enum BackgroundPositionKeyword { Center, Top, Bottom, Left, Right }
    public enum BackgroundSizeType { Length, Cover, Contain }

    internal interface IKeyed { StyleKeyword keyword { get; } }

    public interface IStyleValue<T>
    {
        T value { get; set; }
        StyleKeyword keyword { get; set; }
    }

    public partial struct Length : IEquatable<Length>
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }
        internal StyleKeyword keyword;
        public Length(float value) : this(value, LengthUnit.Pixel) { }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; keyword = StyleKeyword.Undefined; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static Length Auto() => new Length { keyword = StyleKeyword.Auto };
        public static Length None() => new Length { keyword = StyleKeyword.None };
        public static implicit operator Length(float value) => new Length(value);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public bool Equals(Length o) => value == o.value && unit == o.unit && keyword == o.keyword;
        public override bool Equals(object o) => o is Length l && Equals(l);
        public override int GetHashCode() => HashCode.Combine(value, unit, keyword);
        public override string ToString() => keyword != StyleKeyword.Undefined ? keyword.ToString().ToLowerInvariant() : unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public partial struct Angle : IEquatable<Angle>
    {
        public float value { get; set; }
        public AngleUnit unit { get; set; }
        public Angle(float value) : this(value, AngleUnit.Degree) { }
        public Angle(float value, AngleUnit unit) { this.value = value; this.unit = unit; }
        public static Angle Degrees(float value) => new Angle(value, AngleUnit.Degree);
        public static implicit operator Angle(float value) => new Angle(value);
        public static bool operator ==(Angle a, Angle b) => a.Equals(b);
        public static bool operator !=(Angle a, Angle b) => !a.Equals(b);
        public bool Equals(Angle o) => value == o.value && unit == o.unit;
        public override bool Equals(object o) => o is Angle a && Equals(a);
        public override int GetHashCode() => HashCode.Combine(value, unit);
    }

    public partial struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public float z { get; set; }
        public Translate(Length x, Length y, float z) { this.x = x; this.y = y; this.z = z; }
        public Translate(Length x, Length y) : this(x, y, 0) { }
    }

    public partial struct Rotate
    {
        public Angle angle { get; set; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public partial struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1); }
        public Scale(Vector3 scale) { value = scale; }
    }

    public partial struct Background
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
        public VectorImage vectorImage { get; set; }
        public static Background FromTexture2D(Texture2D t) => new Background { texture = t };
        public static Background FromSprite(Sprite s) => new Background { sprite = s };
        public static Background FromVectorImage(VectorImage v) => new Background { vectorImage = v };
    }

    public partial struct BackgroundPosition
    {
        public BackgroundPositionKeyword keyword { get; set; }
        public Length offset { get; set; }
        public BackgroundPosition(BackgroundPositionKeyword keyword) : this(keyword, default) { }
        public BackgroundPosition(BackgroundPositionKeyword keyword, Length offset) { this.keyword = keyword; this.offset = offset; }
    }

    public partial struct BackgroundSize
    {
        public BackgroundSizeType sizeType { get; set; }
        public Length x { get; set; }
        public Length y { get; set; }
        public BackgroundSize(BackgroundSizeType sizeType) { this.sizeType = sizeType; x = Length.Auto(); y = Length.Auto(); }
        public BackgroundSize(Length x, Length y) { sizeType = BackgroundSizeType.Length; this.x = x; this.y = y; }
    }

    public partial struct FontDefinition
    {
        public Font font { get; set; }
        public FontAsset fontAsset { get; set; }
        public static FontDefinition FromFont(Font f) => new FontDefinition { font = f };
        public static FontDefinition FromSDFFont(FontAsset f) => new FontDefinition { fontAsset = f };
    }

    // The Style* wrappers: a value, or a keyword (Undefined means "the value is set").
    public partial struct StyleLength : IStyleValue<Length>, IKeyed
    {
        public Length value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleLength(float v) : this(new Length(v)) { }
        public StyleLength(Length v) { value = v; keyword = v.keyword; }
        public StyleLength(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleLength(StyleKeyword k) => new StyleLength(k);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public override string ToString() => keyword == StyleKeyword.Undefined ? value.ToString() : keyword.ToString();
    }

    public partial struct StyleFloat : IStyleValue<float>, IKeyed
    {
        public float value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFloat(float v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFloat(StyleKeyword k) { value = 0; keyword = k; }
        public static implicit operator StyleFloat(StyleKeyword k) => new StyleFloat(k);
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public partial struct StyleColor : IStyleValue<Color>, IKeyed
    {
        public Color value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleColor(Color v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleColor(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleColor(StyleKeyword k) => new StyleColor(k);
        public static implicit operator StyleColor(Color v) => new StyleColor(v);
    }

    public partial struct StyleEnum<T> : IStyleValue<T>, IKeyed where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleEnum(T v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleEnum(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleEnum<T>(StyleKeyword k) => new StyleEnum<T>(k);
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> a, StyleEnum<T> b) => a.keyword == b.keyword && EqualityComparer<T>.Default.Equals(a.value, b.value);
        public static bool operator !=(StyleEnum<T> a, StyleEnum<T> b) => !(a == b);
        public override bool Equals(object o) => o is StyleEnum<T> s && s == this;
        public override int GetHashCode() => HashCode.Combine(value, keyword);
    }

    public partial struct StyleBackground : IStyleValue<Background>, IKeyed
    {
        public Background value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackground(Background v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Texture2D v) : this(Background.FromTexture2D(v)) { }
        public StyleBackground(Sprite v) : this(Background.FromSprite(v)) { }
        public StyleBackground(VectorImage v) : this(Background.FromVectorImage(v)) { }
        public StyleBackground(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackground(StyleKeyword k) => new StyleBackground(k);
        public static implicit operator StyleBackground(Background v) => new StyleBackground(v);
        public static implicit operator StyleBackground(Texture2D v) => new StyleBackground(v);
    }

    public partial struct StyleBackgroundPosition : IStyleValue<BackgroundPosition>, IKeyed
    {
        public BackgroundPosition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundPosition(BackgroundPosition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundPosition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundPosition(StyleKeyword k) => new StyleBackgroundPosition(k);
        public static implicit operator StyleBackgroundPosition(BackgroundPosition v) => new StyleBackgroundPosition(v);
    }

    public partial struct StyleBackgroundSize : IStyleValue<BackgroundSize>, IKeyed
    {
        public BackgroundSize value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleBackgroundSize(BackgroundSize v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleBackgroundSize(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleBackgroundSize(StyleKeyword k) => new StyleBackgroundSize(k);
        public static implicit operator StyleBackgroundSize(BackgroundSize v) => new StyleBackgroundSize(v);
    }

    public partial struct StyleFont : IStyleValue<Font>, IKeyed
    {
        public Font value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFont(Font v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFont(StyleKeyword k) { value = null; keyword = k; }
        public static implicit operator StyleFont(StyleKeyword k) => new StyleFont(k);
        public static implicit operator StyleFont(Font v) => new StyleFont(v);
    }

    public partial struct StyleFontDefinition : IStyleValue<FontDefinition>, IKeyed
    {
        public FontDefinition value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleFontDefinition(FontDefinition v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleFontDefinition(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleFontDefinition(StyleKeyword k) => new StyleFontDefinition(k);
        public static implicit operator StyleFontDefinition(FontDefinition v) => new StyleFontDefinition(v);
    }

    public partial struct StyleTranslate : IStyleValue<Translate>, IKeyed
    {
        public Translate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleTranslate(Translate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleTranslate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleTranslate(StyleKeyword k) => new StyleTranslate(k);
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public partial struct StyleRotate : IStyleValue<Rotate>, IKeyed
    {
        public Rotate value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleRotate(Rotate v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleRotate(StyleKeyword k) => new StyleRotate(k);
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public partial struct StyleScale : IStyleValue<Scale>, IKeyed
    {
        public Scale value { get; set; }
        public StyleKeyword keyword { get; set; }
        public StyleScale(Scale v) { value = v; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword k) { value = default; keyword = k; }
        public static implicit operator StyleScale(StyleKeyword k) => new StyleScale(k);
        public static implicit operator StyleScale(Scale v) => new StyleScale(v);
    }

    public partial interface IStyle
    {
        StyleEnum<Align> alignItems { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleBackgroundPosition backgroundPositionX { get; set; }
        StyleBackgroundPosition backgroundPositionY { get; set; }
        StyleBackgroundSize backgroundSize { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleFloat borderBottomWidth { get; set; }
        StyleFloat borderLeftWidth { get; set; }
        StyleFloat borderRightWidth { get; set; }
        StyleFloat borderTopWidth { get; set; }
        StyleLength bottom { get; set; }
        StyleColor color { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleLength flexBasis { get; set; }
        StyleEnum<FlexDirection> flexDirection { get; set; }
        StyleFloat flexGrow { get; set; }
        StyleFloat flexShrink { get; set; }
        StyleLength fontSize { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginBottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginRight { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength minHeight { get; set; }
        StyleLength minWidth { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength paddingBottom { get; set; }
        StyleLength paddingLeft { get; set; }
        StyleLength paddingRight { get; set; }
        StyleLength paddingTop { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleLength right { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleLength top { get; set; }
        StyleTranslate translate { get; set; }
        StyleFont unityFont { get; set; }
        StyleFontDefinition unityFontDefinition { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
    }

    public partial interface IResolvedStyle
    {
        Color backgroundColor { get; }
        float borderBottomWidth { get; }
        float borderLeftWidth { get; }
        float borderRightWidth { get; }
        float borderTopWidth { get; }
        float bottom { get; }
        Color color { get; }
        DisplayStyle display { get; }
        FlexDirection flexDirection { get; }
        float fontSize { get; }
        float height { get; }
        float left { get; }
        float marginBottom { get; }
        float marginLeft { get; }
        float marginRight { get; }
        float marginTop { get; }
        StyleFloat minWidth { get; }
        float opacity { get; }
        float paddingBottom { get; }
        float paddingLeft { get; }
        float paddingRight { get; }
        float paddingTop { get; }
        Position position { get; }
        float right { get; }
        float top { get; }
        Font unityFont { get; }
        FontDefinition unityFontDefinition { get; }
        Visibility visibility { get; }
        WhiteSpace whiteSpace { get; }
        float width { get; }
    }

    /// <summary>An element's inline style: the values set in code or by a uxml style attribute,
    /// by property name. An unset property reads as StyleKeyword.Null.</summary>
    internal sealed partial class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        readonly VisualElement owner;
        internal InlineStyle(VisualElement owner) { this.owner = owner; }

        T Get<T>([CallerMemberName] string name = null) where T : struct
            => values.TryGetValue(name, out var v) ? (T)v : (T)Activator.CreateInstance(typeof(T), StyleKeyword.Null);

        void Set<T>(T value, [CallerMemberName] string name = null) where T : struct
        {
            if (((IKeyed)value).keyword == StyleKeyword.Null) values.Remove(name); else values[name] = value;
            owner.StyleChanged(name);
        }

        internal void SetBoxed(string name, object value) { values[name] = value; owner.StyleChanged(name); }

        public StyleEnum<Align> alignItems { get => Get<StyleEnum<Align>>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleBackgroundPosition backgroundPositionX { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        public StyleBackgroundPosition backgroundPositionY { get => Get<StyleBackgroundPosition>(); set => Set(value); }
        public StyleBackgroundSize backgroundSize { get => Get<StyleBackgroundSize>(); set => Set(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat borderBottomWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderLeftWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderRightWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat borderTopWidth { get => Get<StyleFloat>(); set => Set(value); }
        public StyleLength bottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleColor color { get => Get<StyleColor>(); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleLength flexBasis { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<FlexDirection> flexDirection { get => Get<StyleEnum<FlexDirection>>(); set => Set(value); }
        public StyleFloat flexGrow { get => Get<StyleFloat>(); set => Set(value); }
        public StyleFloat flexShrink { get => Get<StyleFloat>(); set => Set(value); }
        public StyleLength fontSize { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minHeight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength minWidth { get => Get<StyleLength>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleLength paddingBottom { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingRight { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength paddingTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleLength right { get => Get<StyleLength>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }
        public StyleFont unityFont { get => Get<StyleFont>(); set => Set(value); }
        public StyleFontDefinition unityFontDefinition { get => Get<StyleFontDefinition>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleEnum<WhiteSpace> whiteSpace { get => Get<StyleEnum<WhiteSpace>>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
    }

    /// <summary>The resolved style: the inline value, else the winning style sheet declaration,
    /// else the parent's value for inherited properties, else Unity's initial value. Lengths in
    /// percent resolve against the parent's resolved size; auto is 0 (there is no layout), but a
    /// document's root and a scroll view's viewport and content take their parent's size.</summary>
    internal sealed partial class ResolvedStyle : IResolvedStyle
    {
        static readonly HashSet<string> Inherited = new HashSet<string> { "color", "fontSize", "unityFont", "unityFontDefinition", "visibility", "whiteSpace" };
        readonly VisualElement e;
        internal ResolvedStyle(VisualElement e) { this.e = e; }

        internal static object Computed(VisualElement e, string name)
        {
            for (; e != null; e = e.hierarchy.parent)
            {
                // An inline Initial is passed over here, so a matched sheet value, or for an
                // inherited name the parent's value, can still win. In Unity, as in CSS, an inline
                // initial overrides every sheet rule and yields the initial value.
                if (e.inlineStyle.values.TryGetValue(name, out var v) && ((IKeyed)v).keyword != StyleKeyword.Initial) return v;
                if (e.MatchedStyle().TryGetValue(name, out v)) return ((IKeyed)v).keyword == StyleKeyword.Initial ? null : v;
                if (!Inherited.Contains(name)) return null;
            }
            return null;
        }

        T Value<T>(T initial, [CallerMemberName] string name = null)
            => Computed(e, name) is IStyleValue<T> v && v.keyword == StyleKeyword.Undefined ? v.value : initial;

        float Px([CallerMemberName] string name = null)
        {
            // Every keyword, auto included, gives 0 here, and a percent is taken of the parent's
            // value as this stub resolves it. Unity's resolvedStyle instead reports the sizes and
            // offsets that its layout engine computed.
            if (!(Computed(e, name) is IStyleValue<Length> v) || v.keyword != StyleKeyword.Undefined) return 0;
            if (v.value.unit == LengthUnit.Pixel) return v.value.value;
            var p = e.hierarchy.parent;
            float basis = name == "fontSize" ? (p == null ? 12 : p.resolvedStyle.fontSize)
                : p == null ? 0 : name.Contains("eight") || name == "top" || name == "bottom" ? p.resolvedStyle.height : p.resolvedStyle.width;
            return basis * v.value.value / 100f;
        }

        public Color backgroundColor => Value(Color.clear);
        public float borderBottomWidth => Value(0f);
        public float borderLeftWidth => Value(0f);
        public float borderRightWidth => Value(0f);
        public float borderTopWidth => Value(0f);
        public float bottom => Px();
        public Color color => Value(Color.black);
        public DisplayStyle display => Value(DisplayStyle.Flex);
        public FlexDirection flexDirection => Value(FlexDirection.Column);
        public float fontSize => Computed(e, "fontSize") == null ? 12 : Px();
        /// <summary>
        /// Height is worked out from style values only: an element's children never enlarge an auto
        /// height, except in the template container branch. Unity returns the laid-out height,
        /// which flex growth, shrinking, content and max sizes can all change.
        /// </summary>
        public float height => e.fill && Computed(e, "height") == null ? e.hierarchy.parent?.resolvedStyle.height ?? 0
            : e is TemplateContainer && Computed(e, "height") == null ? Content(c => c.height + c.marginTop + c.marginBottom, true) : Math.Max(Px("minHeight"), Px());
        public float left => Px();
        public float marginBottom => Px();
        public float marginLeft => Px();
        public float marginRight => Px();
        public float marginTop => Px();
        public StyleFloat minWidth => Px();
        public float opacity => Value(1f);
        public float paddingBottom => Px();
        public float paddingLeft => Px();
        public float paddingRight => Px();
        public float paddingTop => Px();
        public Position position => Value(Position.Relative);
        public float right => Px();
        public float top => Px();
        public Font unityFont => Value<Font>(null);
        public FontDefinition unityFontDefinition => Value(default(FontDefinition));
        public Visibility visibility => Value(Visibility.Visible);
        public WhiteSpace whiteSpace => Value(WhiteSpace.Normal);
        public float width => e.fill && Computed(e, "width") == null ? e.hierarchy.parent?.resolvedStyle.width ?? 0
            : e is TemplateContainer && Computed(e, "width") == null ? Content(c => c.width + c.marginLeft + c.marginRight, false) : Math.Max(Px("minWidth"), Px());

        /// <summary>A template instance of auto size takes its content's: its shown children stacked in a column.</summary>
        float Content(Func<IResolvedStyle, float> size, bool stacked)
        {
            float total = 0;
            // Only the children's resolved sizes and margins count here: the container's own
            // padding, borders and flexDirection are not read. Unity's layout adds padding and
            // borders and follows the flex direction.
            foreach (var c in e.hierarchy.Children())
                if (c.resolvedStyle.display != DisplayStyle.None) total = stacked ? total + size(c.resolvedStyle) : Math.Max(total, size(c.resolvedStyle));
            return total;
        }
    }
}
