// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), not Unity: VisualTreeAsset read from
// .uxml text, TemplateContainer, and the UxmlElement/UxmlAttribute attributes. An element's tag
// names its type: UnityEngine.UIElements controls under their xmlns prefix (ui:Button) and the
// game's own [UxmlElement] classes by namespace and name. Attributes set the property of the same
// name (kebab-case or not): name, class, style (inline USS), text, value, label, the controls' own
// and [UxmlAttribute] properties. <Template>/<Instance> (with <AttributeOverrides>) and <Style>
// load the referred files through Resources.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public partial class UxmlElementAttribute : Attribute
    {
        public readonly string name;
        public UxmlElementAttribute() : this(null) { }
        public UxmlElementAttribute(string uxmlName) { name = uxmlName; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, Inherited = false)]
    public partial class UxmlAttributeAttribute : Attribute
    {
        public string name { get; set; }
        public string[] obsoleteNames { get; set; }
        public UxmlAttributeAttribute() : this(null) { }
        public UxmlAttributeAttribute(string name, params string[] obsoleteNames) { this.name = name; this.obsoleteNames = obsoleteNames; }
    }

    public partial class TemplateContainer : VisualElement
    {
        public TemplateContainer() : this(null) { }
        public TemplateContainer(string templateId) { this.templateId = templateId; AddToClassList("unity-template-container"); }
        public string templateId { get; }
    }

    public partial class VisualTreeAsset : ScriptableObject
    {
        internal XElement document;
        internal string path;

        public TemplateContainer Instantiate() { var c = new TemplateContainer(name); CloneTree(c); return c; }
        public TemplateContainer CloneTree() => Instantiate();

        /// <summary>Adds the asset's elements (and its style sheets) to the target.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            if (document == null) return;
            var templates = new Dictionary<string, VisualTreeAsset>();
            foreach (var t in document.Elements().Where(x => x.Name.LocalName == "Template"))
            {
                var asset = Resources.Load<VisualTreeAsset>(Uxml.ResourcePath((string)t.Attribute("src") ?? (string)t.Attribute("path"), path));
                if (asset) templates[(string)t.Attribute("name") ?? asset.name] = asset;
                else Debug.LogWarning($"[UIElements] {path}: template {(string)t.Attribute("src")} not found");
            }
            Uxml.Children(document, target, templates, path);
        }
    }

    internal static class Uxml
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
        static List<Type> elementTypes;

        internal static VisualTreeAsset Read(string text, string path)
        {
            var asset = ScriptableObject.CreateInstance<VisualTreeAsset>();
            asset.name = path?.Split('/').Last();
            asset.path = path;
            asset.document = XDocument.Parse(text).Root;
            return asset;
        }

        /// <summary>A src or url as a Resources path: project:// and Assets/ paths are cut after their
        /// Resources folder, relative ones are taken from the referring file's folder; no extension.</summary>
        internal static string ResourcePath(string src, string from)
        {
            // This stub finds templates, style sheets and images through Resources.Load, so each
            // referenced file must lie where that call can reach it. Unity resolves src and path
            // through the project's assets.
            if (string.IsNullOrEmpty(src)) return src;
            src = src.Split('?', '#')[0].Replace('\\', '/');
            int cut = src.LastIndexOf("Resources/", StringComparison.Ordinal);
            if (cut >= 0) src = src.Substring(cut + "Resources/".Length);
            else if (!src.StartsWith("/") && !src.Contains("://") && from != null && from.Contains('/'))
                src = from.Substring(0, from.LastIndexOf('/') + 1) + src;
            var parts = new List<string>();
            foreach (var p in src.TrimStart('/').Split('/'))
                if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
                else if (p != "." && p != "") parts.Add(p);
            var result = string.Join("/", parts);
            int dot = result.LastIndexOf('.');
            return dot > result.LastIndexOf('/') ? result.Substring(0, dot) : result;
        }

        internal static void Children(XElement parent, VisualElement target, Dictionary<string, VisualTreeAsset> templates, string path)
        {
            foreach (var x in parent.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Template": case "AttributeOverrides": continue;
                    case "Style":
                        var sheet = Resources.Load<StyleSheet>(ResourcePath((string)x.Attribute("src") ?? (string)x.Attribute("path"), path));
                        if (sheet) target.styleSheets.Add(sheet);
                        else Debug.LogWarning($"[UIElements] {path}: style sheet {(string)x.Attribute("src")} not found");
                        continue;
                }
                var element = Create(x, templates, path);
                if (element != null) target.Add(element);
            }
        }

        static VisualElement Create(XElement x, Dictionary<string, VisualTreeAsset> templates, string path)
        {
            VisualElement element;
            if (x.Name.LocalName == "Instance")
            {
                var id = (string)x.Attribute("template");
                if (id == null || !templates.TryGetValue(id, out var template)) { Debug.LogWarning($"[UIElements] {path}: no template {id}"); return null; }
                element = template.Instantiate();
                foreach (var o in x.Elements().Where(o => o.Name.LocalName == "AttributeOverrides"))
                    foreach (var target in element.Query<VisualElement>((string)o.Attribute("element-name")).ToList())
                        Apply(target, o.Attributes().Where(a => a.Name.LocalName != "element-name"));
            }
            else
            {
                var type = TypeOf(x.Name);
                if (type == null) Debug.LogWarning($"[UIElements] {path}: unknown element {x.Name.LocalName}, read as VisualElement");
                element = (VisualElement)Activator.CreateInstance(type ?? typeof(VisualElement));
            }
            Apply(element, x.Attributes().Where(a => a.Name.LocalName != "template"));
            Children(x, element, templates, path);
            return element;
        }

        /// <summary>The element type of a tag: its xmlns (a namespace) and name, or a full name, or a
        /// [UxmlElement("name")]; only VisualElement types with a parameterless constructor count.</summary>
        static Type TypeOf(XName tag)
        {
            var key = tag.NamespaceName + "|" + tag.LocalName;
            if (types.TryGetValue(key, out var found)) return found;
            var full = tag.NamespaceName == "" ? tag.LocalName : tag.NamespaceName + "." + tag.LocalName;
            var all = elementTypes ??= AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && !a.FullName.StartsWith("System") && !a.FullName.StartsWith("Microsoft"))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => typeof(VisualElement).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
            found = all.FirstOrDefault(t => t.FullName == full)
                ?? all.FirstOrDefault(t => t.GetCustomAttribute<UxmlElementAttribute>()?.name == tag.LocalName)
                ?? (tag.NamespaceName == "" ? all.FirstOrDefault(t => t.FullName == "UnityEngine.UIElements." + tag.LocalName) : null);
            return types[key] = found;
        }

        static string Key(string name) => name.Replace("-", "").ToLowerInvariant();

        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            ["password"] = "ispasswordfield", ["readonly"] = "isreadonly", ["isreadonly"] = "isreadonly", ["maskcharacter"] = "maskchar",
            ["touchscrolltype"] = "touchscrollbehavior", ["tabindex"] = "tabindex",
        };

        /// <summary>Sets the attributes on the element; value comes last, after any range.</summary>
        internal static void Apply(VisualElement element, IEnumerable<XAttribute> attributes)
        {
            foreach (var a in attributes.Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.LocalName == "value" ? 1 : 0))
            {
                var attr = a.Name.LocalName;
                switch (attr)
                {
                    case "class": foreach (var c in a.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries)) element.AddToClassList(c); continue;
                    case "enabled": element.SetEnabled(!bool.TryParse(a.Value, out var on) || on); continue;
                    case "style":
                        var values = new Dictionary<string, object>();
                        foreach (var decl in a.Value.Split(';'))
                        {
                            int colon = decl.IndexOf(':');
                            if (colon > 0) StyleSheet.Declare(values, null, decl.Substring(0, colon).Trim(), decl.Substring(colon + 1).Trim());
                        }
                        foreach (var kv in values) element.inlineStyle.SetBoxed(kv.Key, kv.Value);
                        continue;
                }
                var key = Key(attr);
                if (Aliases.TryGetValue(key, out var alias)) key = alias;
                var type = element.GetType();
                var member = (MemberInfo)type.GetProperties(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(p => p.CanWrite && p.SetMethod.IsPublic && Named(p, key))
                    ?? type.GetFields(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(f => !f.IsInitOnly && Named(f, key));
                if (member == null) continue;
                var target = member is PropertyInfo pi ? pi.PropertyType : ((FieldInfo)member).FieldType;
                var converted = Convert(a.Value, target);
                if (converted == null && target.IsValueType) { Debug.LogWarning($"[UIElements] {type.Name}: cannot read {attr}=\"{a.Value}\""); continue; }
                if (member is PropertyInfo p2) p2.SetValue(element, converted); else ((FieldInfo)member).SetValue(element, converted);
            }
        }

        static bool Named(MemberInfo m, string key)
        {
            var u = m.GetCustomAttribute<UxmlAttributeAttribute>();
            return Key(m.Name) == key || (u?.name != null && Key(u.name) == key) || (u?.obsoleteNames?.Any(n => Key(n) == key) ?? false);
        }

        static object Convert(string text, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.TryParse(text, out var b) ? b : null;
            if (type == typeof(int)) return int.TryParse(text, NumberStyles.Integer, inv, out var i) ? i : null;
            if (type == typeof(long)) return long.TryParse(text, NumberStyles.Integer, inv, out var l) ? l : null;
            if (type == typeof(float)) return float.TryParse(text, NumberStyles.Float, inv, out var f) ? f : null;
            if (type == typeof(double)) return double.TryParse(text, NumberStyles.Float, inv, out var d) ? d : null;
            if (type == typeof(char)) return text.Length > 0 ? text[0] : null;
            if (type == typeof(Color)) return StyleSheet.ParseColor(text);
            if (type.IsEnum)
            {
                var hit = Enum.GetNames(type).FirstOrDefault(n => Key(n) == Key(text));
                return hit != null ? Enum.Parse(type, hit) : null;
            }
            if (type.IsAssignableFrom(typeof(List<string>))) return text.Split(',').Select(s => s.Trim()).ToList();
            // This stub converts no other attribute types, such as vectors, rects or asset
            // references. Unity's UxmlAttribute support reads them.
            return null;
        }
    }
}
