// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: style sheets read from
// .uss text. Rules with type, #name, .class and :pseudo-class selectors joined by descendant and
// child (>) combinators; declarations parsed into IStyle values; custom properties (--name) for
// CustomStyleResolvedEvent. Precedence as in Unity: specificity, then sheet and rule order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    public partial class StyleSheet : ScriptableObject
    {
        internal sealed class Compound
        {
            public string type, id; public readonly List<string> classes = new List<string>(), pseudo = new List<string>(); public char combinator;
            public string Key => classes.Count > 0 ? "." + classes[0] : id != null ? "#" + id : type ?? "*";
            public bool Matches(VisualElement e)
                => (type == null || e.GetType().Name == type) && (id == null || e.name == id)
                   && classes.All(e.ClassListContains) && pseudo.All(p => Pseudo(e, p));
            static bool Pseudo(VisualElement e, string p) => p switch
            {
                "disabled" => !e.enabledInHierarchy,
                "enabled" => e.enabledInHierarchy,
                "checked" => e is Toggle t && t.value,
                "focus" => e.panel?.focusController.focusedElement == e,
                "root" => e.hierarchy.parent == null || e.hierarchy.parent == e.panel?.visualTree,
                _ => false, // hover, active and the like: no pointer rests on an element here
            };
        }

        internal sealed class Rule
        {
            public Compound[] parts; public int specificity, order;
            public readonly Dictionary<string, object> values = new Dictionary<string, object>();
            public readonly Dictionary<string, string> custom = new Dictionary<string, string>();
            public bool Matches(VisualElement e) => Match(e, parts.Length - 1);
            bool Match(VisualElement e, int i)
            {
                if (!parts[i].Matches(e)) return false;
                if (i == 0) return true;
                if (parts[i].combinator == '>') return e.hierarchy.parent != null && Match(e.hierarchy.parent, i - 1);
                for (var p = e.hierarchy.parent; p != null; p = p.hierarchy.parent) if (Match(p, i - 1)) return true;
                return false;
            }
        }

        internal string path;
        internal readonly Dictionary<string, List<Rule>> rules = new Dictionary<string, List<Rule>>();

        internal IEnumerable<Rule> Candidates(VisualElement e)
        {
            var keys = new List<string> { "*", e.GetType().Name };
            if (!string.IsNullOrEmpty(e.name)) keys.Add("#" + e.name);
            foreach (var c in e.GetClasses()) keys.Add("." + c);
            return keys.Distinct().SelectMany(k => rules.TryGetValue(k, out var list) ? list : Enumerable.Empty<Rule>());
        }

        internal static StyleSheet Parse(string text, string path)
        {
            var sheet = CreateInstance<StyleSheet>();
            sheet.name = path?.Substring(path.LastIndexOf('/') + 1);
            sheet.path = path;
            text = Regex.Replace(text, @"/\*.*?\*/", "", RegexOptions.Singleline);
            int order = 0;
            // At-rules such as @import are skipped by this pattern, so the sheets they name are
            // never loaded here. Unity instead imports the referenced style sheet.
            foreach (Match m in Regex.Matches(text, @"([^{}@;]+)\{([^}]*)\}"))
            {
                var rule = new Rule();
                foreach (var decl in m.Groups[2].Value.Split(';'))
                {
                    int colon = decl.IndexOf(':');
                    if (colon > 0) Declare(rule, decl.Substring(0, colon).Trim(), decl.Substring(colon + 1).Trim());
                }
                foreach (var selector in m.Groups[1].Value.Split(','))
                {
                    var parts = ParseSelector(selector.Trim());
                    if (parts == null) continue;
                    var r = new Rule { parts = parts, order = order++ };
                    foreach (var kv in rule.values) r.values[kv.Key] = kv.Value;
                    foreach (var kv in rule.custom) r.custom[kv.Key] = kv.Value;
                    r.specificity = parts.Sum(c => (c.id != null ? 100 : 0) + 10 * (c.classes.Count + c.pseudo.Count) + (c.type != null ? 1 : 0));
                    var key = parts[parts.Length - 1].Key;
                    if (!sheet.rules.TryGetValue(key, out var list)) sheet.rules[key] = list = new List<Rule>();
                    list.Add(r);
                }
            }
            return sheet;
        }

        static Compound[] ParseSelector(string selector)
        {
            var parts = new List<Compound>();
            char combinator = ' ';
            foreach (var token in Regex.Replace(selector, @"\s*>\s*", " > ").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                if (token == ">") { combinator = '>'; continue; }
                var m = Regex.Match(token, @"^([A-Za-z_][\w-]*|\*)?((?:[#.:][\w-]+)*)$");
                if (!m.Success) return null;
                var c = new Compound { combinator = combinator, type = m.Groups[1].Value is var t && t != "" && t != "*" ? t : null };
                foreach (Match p in Regex.Matches(m.Groups[2].Value, @"([#.:])([\w-]+)"))
                {
                    var v = p.Groups[2].Value;
                    if (p.Groups[1].Value == "#") c.id = v; else if (p.Groups[1].Value == ".") c.classes.Add(v); else c.pseudo.Add(v);
                }
                parts.Add(c);
                combinator = ' ';
            }
            return parts.Count > 0 ? parts.ToArray() : null;
        }

        static readonly string[] Sides = { "Top", "Right", "Bottom", "Left" };

        /// <summary>One declaration into a rule (or an inline style): shorthands margin, padding,
        /// border-radius and flex are split into their longhands.</summary>
        internal static void Declare(Rule rule, string property, string value) => Declare(rule.values, rule.custom, property, value);

        internal static void Declare(IDictionary<string, object> values, IDictionary<string, string> custom, string property, string value)
        {
            if (property.StartsWith("--")) { if (custom != null) custom[property] = value; return; }
            var words = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if ((property == "margin" || property == "padding") && words.Length > 0)
            {
                for (int i = 0; i < 4; i++)
                    Put(values, property + Sides[i], words[words.Length switch { 1 => 0, 2 => i % 2, 3 => i == 3 ? 1 : i, _ => i }]);
                return;
            }
            if (property == "border-width")
            {
                foreach (var side in Sides) Put(values, "border" + side + "Width", value);
                return;
            }
            if (property == "border-radius")
            {
                foreach (var corner in new[] { "TopLeft", "TopRight", "BottomRight", "BottomLeft" }) Put(values, "border" + corner + "Radius", value);
                return;
            }
            if (property == "flex" && words.Length > 0)
            {
                Put(values, "flexGrow", words[0]);
                if (words.Length > 1) Put(values, "flexShrink", words[1]);
                if (words.Length > 2) Put(values, "flexBasis", words[2]);
                return;
            }
            Put(values, string.Concat(property.Split('-', StringSplitOptions.RemoveEmptyEntries).Select((w, i) => i == 0 ? w : char.ToUpperInvariant(w[0]) + w.Substring(1))), value);
        }

        static void Put(IDictionary<string, object> values, string name, string text)
        {
            var parsed = ParseValue(name, text);
            if (parsed != null) values[name] = parsed;
        }

        internal static object ParseValue(string name, string text)
        {
            // A value written as var(--name) matches none of the parsers below, so the declaration
            // is dropped in this stub. Unity would substitute the custom property's value.
            var type = typeof(IStyle).GetProperty(name)?.PropertyType;
            if (type == null) return null;
            text = text.Trim().Trim('"');
            if (text == "initial") return Activator.CreateInstance(type, StyleKeyword.Initial);
            if (type == typeof(StyleLength)) return ParseLength(text) is Length l ? new StyleLength(l) : null;
            if (type == typeof(StyleFloat)) return float.TryParse(text.EndsWith("px") ? text.Substring(0, text.Length - 2) : text, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? new StyleFloat(f) : null;
            if (type == typeof(StyleColor)) return ParseColor(text) is Color c ? new StyleColor(c) : null;
            if (type == typeof(StyleBackground))
            {
                if (text == "none") return new StyleBackground(StyleKeyword.None);
                var m = Regex.Match(text, @"^(?:resource|url)\(\s*[""']?([^""')]+)[""']?\s*\)$");
                // Relative url() paths are resolved here without the sheet's own folder, since no
                // referring path is passed. Unity resolves them against the style sheet's
                // location.
                return m.Success ? new StyleBackground(Resources.Load<Texture2D>(Uxml.ResourcePath(m.Groups[1].Value, null))) : null;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StyleEnum<>))
            {
                var enumType = type.GetGenericArguments()[0];
                var hit = Enum.GetNames(enumType).FirstOrDefault(n => string.Equals(n, text.Replace("-", ""), StringComparison.OrdinalIgnoreCase));
                return hit != null ? Activator.CreateInstance(type, Enum.Parse(enumType, hit)) : null;
            }
            // In this stub, a property whose style type none of the branches above handles gets no
            // value. Unity parses every USS property type.
            return null;
        }

        internal static Length? ParseLength(string text)
        {
            if (text == "auto") return Length.Auto();
            if (text == "none") return Length.None();
            var m = Regex.Match(text, @"^(-?[\d.]+)(px|%)?$");
            if (!m.Success || !float.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return null;
            return new Length(v, m.Groups[2].Value == "%" ? LengthUnit.Percent : LengthUnit.Pixel);
        }

        internal static Color? ParseColor(string text)
        {
            text = text.Trim().ToLowerInvariant();
            // This stub knows only these color keywords. Unity accepts the full set of CSS named
            // colors, so a name such as orange gives null here but a color in Unity.
            switch (text)
            {
                case "white": return Color.white;
                case "black": return Color.black;
                case "red": return Color.red;
                case "green": return Color.green;
                case "blue": return Color.blue;
                case "yellow": return Color.yellow;
                case "gray": case "grey": return Color.gray;
                case "clear": case "transparent": return Color.clear;
            }
            if (text.StartsWith("#"))
            {
                var hex = text.Substring(1);
                if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
                if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)) return null;
                if (hex.Length == 6) n = n << 8 | 0xff;
                return new Color((n >> 24) / 255f, (n >> 16 & 0xff) / 255f, (n >> 8 & 0xff) / 255f, (n & 0xff) / 255f);
            }
            var m = Regex.Match(text, @"^rgba?\(([^)]*)\)$");
            if (!m.Success) return null;
            var p = m.Groups[1].Value.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
            return p.Length < 3 ? null : new Color(p[0] / 255f, p[1] / 255f, p[2] / 255f, p.Length > 3 ? p[3] : 1f);
        }
    }

    /// <summary>The style sheets attached to an element (and so to its descendants).</summary>
    public partial struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        public int count => owner.sheets.Count;
        public StyleSheet this[int index] => owner.sheets[index];
        public void Add(StyleSheet sheet) { if (sheet == null) throw new ArgumentNullException(nameof(sheet)); if (!owner.sheets.Contains(sheet)) { owner.sheets.Add(sheet); VisualElement.Restyle(); } }
        public bool Remove(StyleSheet sheet) { var removed = owner.sheets.Remove(sheet); VisualElement.Restyle(); return removed; }
        public bool Contains(StyleSheet sheet) => owner.sheets.Contains(sheet);
        public void Clear() { owner.sheets.Clear(); VisualElement.Restyle(); }
    }

    public partial struct CustomStyleProperty<T> : IEquatable<CustomStyleProperty<T>>
    {
        public string name { get; }
        public CustomStyleProperty(string propertyName) { name = propertyName; }
        public bool Equals(CustomStyleProperty<T> o) => name == o.name;
        public override bool Equals(object o) => o is CustomStyleProperty<T> p && Equals(p);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public partial interface ICustomStyle
    {
        bool TryGetValue(CustomStyleProperty<float> property, out float value);
        bool TryGetValue(CustomStyleProperty<int> property, out int value);
        bool TryGetValue(CustomStyleProperty<bool> property, out bool value);
        bool TryGetValue(CustomStyleProperty<Color> property, out Color value);
        bool TryGetValue(CustomStyleProperty<string> property, out string value);
    }

    /// <summary>The custom properties (--name) of the rules that match an element.</summary>
    internal sealed class CustomStyle : ICustomStyle
    {
        readonly IReadOnlyDictionary<string, string> values;
        internal CustomStyle(IReadOnlyDictionary<string, string> values) { this.values = values; }
        bool Raw(string name, out string raw) => values.TryGetValue(name, out raw);
        public bool TryGetValue(CustomStyleProperty<float> p, out float value)
        { value = 0; return Raw(p.name, out var r) && float.TryParse(r.Replace("px", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out value); }
        public bool TryGetValue(CustomStyleProperty<int> p, out int value)
        { value = 0; return Raw(p.name, out var r) && int.TryParse(r.Replace("px", ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out value); }
        public bool TryGetValue(CustomStyleProperty<bool> p, out bool value)
        { value = false; return Raw(p.name, out var r) && bool.TryParse(r, out value); }
        public bool TryGetValue(CustomStyleProperty<Color> p, out Color value)
        { value = Color.clear; var c = Raw(p.name, out var r) ? StyleSheet.ParseColor(r) : null; if (c.HasValue) value = c.Value; return c.HasValue; }
        public bool TryGetValue(CustomStyleProperty<string> p, out string value)
        { var ok = Raw(p.name, out value); if (ok) value = value.Trim('"', '\''); return ok; }
    }

    public partial class VisualElement
    {
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        internal static int styleVersion;
        int matchedVersion = -1;
        Dictionary<string, object> matched;
        Dictionary<string, string> matchedCustom;

        /// <summary>Something a selector looks at changed: every element matches again on its next read.</summary>
        internal static void Restyle() => styleVersion++;

        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public ICustomStyle customStyle { get { MatchedStyle(); return new CustomStyle(matchedCustom); } }

        internal Dictionary<string, object> MatchedStyle()
        {
            if (matchedVersion == styleVersion) return matched;
            matchedVersion = styleVersion;
            var chain = new List<VisualElement>();
            for (var p = this; p != null; p = p.hierarchy.parent) chain.Add(p);
            var hits = new List<(StyleSheet.Rule rule, int sheet)>();
            int sheetIndex = 0;
            for (int i = chain.Count - 1; i >= 0; i--)
                foreach (var sheet in chain[i].sheets)
                {
                    sheetIndex++;
                    foreach (var rule in sheet.Candidates(this)) if (rule.Matches(this)) hits.Add((rule, sheetIndex));
                }
            matched = new Dictionary<string, object>();
            matchedCustom = new Dictionary<string, string>();
            foreach (var (rule, _) in hits.OrderBy(h => h.rule.specificity).ThenBy(h => h.sheet).ThenBy(h => h.rule.order))
            {
                foreach (var kv in rule.values) matched[kv.Key] = kv.Value;
                foreach (var kv in rule.custom) matchedCustom[kv.Key] = kv.Value;
            }
            return matched;
        }

        internal string CustomSignature() { MatchedStyle(); return string.Join(";", matchedCustom.OrderBy(kv => kv.Key).Select(kv => kv.Key + ":" + kv.Value)); }
    }
}
