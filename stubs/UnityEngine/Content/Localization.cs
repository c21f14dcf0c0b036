// Stand-in for Unity's Localization package (com.unity.localization), not Unity. Files under Resources:
// - Localization/LocalizationSettings.json (optional), the settings asset:
//     { "locales": [ "en", "ru" ],
//       "startupSelectors": [ { "type": "BrineTix.Localization.RiftStartupLocaleSelector", "fallback": "en", "locales": [ ... ] } ] }
//   "locales": the available locales' codes (default: the codes of the table files present, in order). Each startup
//   selector is created by its type name and given the entry's other fields as its serialized fields (JsonUtility);
//   without the list, every IStartupLocaleSelector class of the game's assembly is used with its defaults, by name.
//   At initialization the selectors are asked in order; the first locale one returns is selected, else the first locale.
// - Localization/Tables/<Table>_<code>.json, one a table and locale:  { "entries": [ { "key": "menu.play", "value": "Play {0}" } ] }
//   In a string table the value is the text; arguments format it as string.Format does ({0}, {1:N0}), in the locale's
//   culture. In an asset table the value is the asset's Resources path (a font with no file is a blank placeholder
//   named after the path's last part). A missing string entry reads "No translation found for 'KEY' in TABLE".
//   A table with no file there is read from the content bundles (a downloaded locale pack): the TextAsset at the
//   address "<Table>_<code>" in the Addressables catalogs, holding the same JSON.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using UnityEngine.AddressableAssets;
using UnityEngine.Localization.Settings;
using UnityEngine.Localization.Tables;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.Util;

namespace UnityEngine.Localization
{
    public partial struct LocaleIdentifier : IEquatable<LocaleIdentifier>
    {
        readonly string m_Code;

        public LocaleIdentifier(string code) { m_Code = code ?? ""; }
        public LocaleIdentifier(CultureInfo culture) { m_Code = culture?.Name ?? ""; }

        public string Code => m_Code ?? "";

        /// <summary>The culture of the code, or null when .NET knows none.</summary>
        public CultureInfo CultureInfo
        {
            get
            {
                if (string.IsNullOrEmpty(m_Code)) return null;
                try { return CultureInfo.GetCultureInfo(m_Code); } catch (CultureNotFoundException) { return null; }
            }
        }

        public static implicit operator LocaleIdentifier(string code) => new LocaleIdentifier(code);
        public static implicit operator LocaleIdentifier(CultureInfo culture) => new LocaleIdentifier(culture);
        public bool Equals(LocaleIdentifier other) => string.Equals(Code, other.Code, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is LocaleIdentifier other && Equals(other);
        public override int GetHashCode() => Code.ToLowerInvariant().GetHashCode();
        public static bool operator ==(LocaleIdentifier a, LocaleIdentifier b) => a.Equals(b);
        public static bool operator !=(LocaleIdentifier a, LocaleIdentifier b) => !a.Equals(b);
        public override string ToString() => CultureInfo != null ? CultureInfo.EnglishName + "(" + Code + ")" : Code;
    }

    public partial class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; set; }
        public string LocaleName { get => name; set => name = value; }
        public CultureInfo Formatter => Identifier.CultureInfo ?? CultureInfo.InvariantCulture;

        public static Locale CreateLocale(string code) => CreateLocale(new LocaleIdentifier(code));

        public static Locale CreateLocale(LocaleIdentifier identifier)
        {
            var locale = CreateInstance<Locale>();
            locale.Identifier = identifier;
            var culture = identifier.CultureInfo;
            locale.name = culture != null ? culture.EnglishName + " (" + identifier.Code + ")" : identifier.Code;
            return locale;
        }

        public override string ToString() => LocaleName;
    }

    /// <summary>A table and entry to follow in the selected locale; subscribers get the value now and on each locale change.</summary>
    public abstract partial class LocalizedReference
    {
        TableReference m_Table;
        TableEntryReference m_Entry;

        public TableReference TableReference { get => m_Table; set { m_Table = value; ForceUpdate(); } }
        public TableEntryReference TableEntryReference { get => m_Entry; set { m_Entry = value; ForceUpdate(); } }
        public FallbackBehavior FallbackState { get; set; }
        public bool IsEmpty => string.IsNullOrEmpty(m_Table.TableCollectionName) || string.IsNullOrEmpty(m_Entry.Key);

        protected abstract bool HasChangeHandler { get; }
        protected abstract void ForceUpdate();

        protected void Listen(bool on)
        {
            LocalizationSettings.SelectedLocaleChanged -= LocaleChanged;
            if (on) LocalizationSettings.SelectedLocaleChanged += LocaleChanged;
        }

        void LocaleChanged(Locale locale) => ForceUpdate();

        protected static Locale Selected => LocalizationSettings.SelectedLocale;

        public override string ToString() => "[" + m_Table + "]" + m_Entry;
    }

    public partial class LocalizedString : LocalizedReference, IDisposable
    {
        public delegate void ChangeHandler(string value);
        readonly List<ChangeHandler> m_Handlers = new List<ChangeHandler>();

        public LocalizedString() { }
        public LocalizedString(TableReference tableReference, TableEntryReference entryReference) { TableReference = tableReference; TableEntryReference = entryReference; }

        /// <summary>The format arguments used when none are passed.</summary>
        public IList<object> Arguments { get; set; }

        public event ChangeHandler StringChanged
        {
            add
            {
                if (value == null) return;
                m_Handlers.Add(value);
                if (m_Handlers.Count == 1) Listen(true);
                if (!IsEmpty && Selected != null) value(GetLocalizedString());
            }
            remove
            {
                m_Handlers.Remove(value);
                if (m_Handlers.Count == 0) Listen(false);
            }
        }

        protected override bool HasChangeHandler => m_Handlers.Count > 0;

        /// <summary>Sends the current value to every subscriber again.</summary>
        public bool RefreshString()
        {
            if (!HasChangeHandler || IsEmpty || Selected == null) return false;
            string value = GetLocalizedString();
            foreach (var handler in m_Handlers.ToArray()) handler(value);
            return true;
        }

        protected override void ForceUpdate() => RefreshString();

        public string GetLocalizedString() => GetLocalizedString(Arguments?.ToArray());

        public string GetLocalizedString(params object[] arguments)
        {
            var locale = Selected;
            string table = TableReference.TableCollectionName, key = TableEntryReference.Key;
            var entry = locale == null ? null : LocalizationSettings.StringTableFor(table, locale)?.GetEntry(key);
            return entry != null ? entry.GetLocalizedString(arguments) : "No translation found for '" + key + "' in " + table;
        }

        public AsyncOperationHandle<string> GetLocalizedStringAsync() => ResourceOperation<string>.Run(() => System.Threading.Tasks.Task.FromResult(GetLocalizedString()));

        public void Dispose() { m_Handlers.Clear(); Listen(false); }
    }

    public partial class LocalizedStringTable : LocalizedReference, IDisposable
    {
        public delegate void ChangeHandler(StringTable value);
        readonly List<ChangeHandler> m_Handlers = new List<ChangeHandler>();

        public LocalizedStringTable() { }
        public LocalizedStringTable(TableReference tableReference) { TableReference = tableReference; }

        public event ChangeHandler TableChanged
        {
            add
            {
                if (value == null) return;
                m_Handlers.Add(value);
                if (m_Handlers.Count == 1) Listen(true);
                if (Selected != null) value(GetTable());
            }
            remove
            {
                m_Handlers.Remove(value);
                if (m_Handlers.Count == 0) Listen(false);
            }
        }

        protected override bool HasChangeHandler => m_Handlers.Count > 0;

        protected override void ForceUpdate()
        {
            if (!HasChangeHandler || Selected == null) return;
            var table = GetTable();
            foreach (var handler in m_Handlers.ToArray()) handler(table);
        }

        /// <summary>The table in the selected locale, or null when it has no file.</summary>
        public StringTable GetTable() => Selected == null ? null : LocalizationSettings.StringTableFor(TableReference.TableCollectionName, Selected);

        public AsyncOperationHandle<StringTable> GetTableAsync() => ResourceOperation<StringTable>.Run(() => System.Threading.Tasks.Task.FromResult(GetTable()));

        public void Dispose() { m_Handlers.Clear(); Listen(false); }
    }

    public partial class LocalizedAsset<TObject> : LocalizedReference, IDisposable where TObject : Object
    {
        public delegate void ChangeHandler(TObject value);
        readonly List<ChangeHandler> m_Handlers = new List<ChangeHandler>();

        public event ChangeHandler AssetChanged
        {
            add
            {
                if (value == null) return;
                m_Handlers.Add(value);
                if (m_Handlers.Count == 1) Listen(true);
                if (!IsEmpty && Selected != null) value(LoadAsset());
            }
            remove
            {
                m_Handlers.Remove(value);
                if (m_Handlers.Count == 0) Listen(false);
            }
        }

        protected override bool HasChangeHandler => m_Handlers.Count > 0;

        protected override void ForceUpdate()
        {
            if (!HasChangeHandler || IsEmpty || Selected == null) return;
            var asset = LoadAsset();
            foreach (var handler in m_Handlers.ToArray()) handler(asset);
        }

        /// <summary>The entry's asset in the selected locale, or null when the table or entry is missing.</summary>
        public TObject LoadAsset()
            => Selected == null ? null : LocalizationSettings.AssetFor<TObject>(TableReference.TableCollectionName, TableEntryReference.Key, Selected);

        public AsyncOperationHandle<TObject> LoadAssetAsync() => ResourceOperation<TObject>.Run(() => System.Threading.Tasks.Task.FromResult(LoadAsset()));

        public void Dispose() { m_Handlers.Clear(); Listen(false); }
    }
}

namespace UnityEngine.Localization.Tables
{
    public partial struct TableReference
    {
        public string TableCollectionName { get; private set; }
        public static implicit operator TableReference(string tableCollectionName) => new TableReference { TableCollectionName = tableCollectionName };
        public static implicit operator string(TableReference reference) => reference.TableCollectionName;
        public override string ToString() => TableCollectionName ?? "";
    }

    public partial struct TableEntryReference
    {
        public string Key { get; private set; }
        public static implicit operator TableEntryReference(string key) => new TableEntryReference { Key = key };
        public static implicit operator string(TableEntryReference reference) => reference.Key;
        public override string ToString() => Key ?? "";
    }

    /// <summary>One table file: its entries by key, for one locale.</summary>
    public abstract partial class LocalizationTable : ScriptableObject
    {
        internal readonly Dictionary<string, string> m_Values = new Dictionary<string, string>(StringComparer.Ordinal);
        public LocaleIdentifier LocaleIdentifier { get; set; }
        public string TableCollectionName { get; set; }
        public int Count => m_Values.Count;
    }

    public partial class StringTable : LocalizationTable
    {
        readonly Dictionary<string, StringTableEntry> m_Entries = new Dictionary<string, StringTableEntry>(StringComparer.Ordinal);

        public StringTableEntry GetEntry(string key)
        {
            if (key == null || !m_Values.TryGetValue(key, out var value)) return null;
            if (!m_Entries.TryGetValue(key, out var entry)) m_Entries[key] = entry = new StringTableEntry(this, key, value);
            return entry;
        }

        public StringTableEntry AddEntry(string key, string localized)
        {
            m_Values[key] = localized;
            m_Entries.Remove(key);
            return GetEntry(key);
        }
    }

    public partial class StringTableEntry
    {
        internal StringTableEntry(StringTable table, string key, string value) { Table = table; Key = key; Value = value; }

        public StringTable Table { get; }
        public string Key { get; }
        public string Value { get; set; }
        public string LocalizedValue => Value;

        public string GetLocalizedString() => Value;

        /// <summary>The value with {0}-style arguments filled in, in the table locale's culture.</summary>
        public string GetLocalizedString(params object[] args)
        {
            if (args == null || args.Length == 0 || Value == null) return Value;
            var culture = Table.LocaleIdentifier.CultureInfo ?? CultureInfo.InvariantCulture;
            try { return string.Format(culture, Value, args); }
            catch (FormatException e)
            {
                Debug.LogWarning("Could not format " + Table.TableCollectionName + "/" + Key + " (" + Table.LocaleIdentifier.Code + "): " + e.Message);
                return Value;
            }
        }

        public override string ToString() => Value;
    }

    public partial class AssetTable : LocalizationTable
    {
        /// <summary>The Resources path the entry names, or null.</summary>
        public string GetAssetPath(string key) => key != null && m_Values.TryGetValue(key, out var path) ? path : null;
    }
}

namespace UnityEngine.Localization.Settings
{
    public enum FallbackBehavior { UseProjectSettings, DontUseFallback, UseFallback }

    public partial interface ILocalesProvider
    {
        List<Locale> Locales { get; }
        Locale GetLocale(LocaleIdentifier id);
        void AddLocale(Locale locale);
        bool RemoveLocale(Locale locale);
    }

    public partial interface IStartupLocaleSelector
    {
        Locale GetStartupLocale(ILocalesProvider availableLocales);
    }

    public partial class LocalesProvider : ILocalesProvider
    {
        public List<Locale> Locales { get; } = new List<Locale>();

        public Locale GetLocale(LocaleIdentifier id)
        {
            foreach (var locale in Locales) if (locale.Identifier == id) return locale;
            return null;
        }

        public void AddLocale(Locale locale) { if (locale != null && !Locales.Contains(locale)) Locales.Add(locale); }
        public bool RemoveLocale(Locale locale) => Locales.Remove(locale);
    }

    public partial class LocalizationSettings : ScriptableObject
    {
        const string SettingsPath = "Localization/LocalizationSettings";
        const string TablesPath = "Localization/Tables";

        static LocalizationSettings s_Instance;
        static ResourceOperation<LocalizationSettings> s_Initialization;
        static readonly Dictionary<(string, string), LocalizationTable> s_Tables = new Dictionary<(string, string), LocalizationTable>();
        static readonly Dictionary<(string, string, string, Type), Object> s_Assets = new Dictionary<(string, string, string, Type), Object>();

        readonly LocalesProvider m_Locales = new LocalesProvider();
        readonly List<IStartupLocaleSelector> m_StartupSelectors = new List<IStartupLocaleSelector>();
        Locale m_Selected;

        public static event Action<Locale> SelectedLocaleChanged;

        public static LocalizationSettings Instance { get { Initialize(); return s_Instance; } }
        public static bool HasSettings => Instance != null;
        public static ILocalesProvider AvailableLocales => Instance.m_Locales;
        public static List<IStartupLocaleSelector> StartupLocaleSelectors => Instance.m_StartupSelectors;

        public static AsyncOperationHandle<LocalizationSettings> InitializationOperation { get { Initialize(); return s_Initialization.Handle(); } }

        public static Locale SelectedLocale
        {
            get => Instance.m_Selected;
            set
            {
                var settings = Instance;
                if (settings.m_Selected == value) return;
                settings.m_Selected = value;
                SelectedLocaleChanged?.Invoke(value);
            }
        }

        public static AsyncOperationHandle<Locale> SelectedLocaleAsync
            => ResourceOperation<Locale>.Run(() => System.Threading.Tasks.Task.FromResult(SelectedLocale));

        /// <summary>Reads the settings, finds the locales and asks the startup selectors, once (at the first use).</summary>
        static void Initialize()
        {
            if (s_Instance != null) return;
            s_Instance = CreateInstance<LocalizationSettings>();
            s_Instance.name = "LocalizationSettings";
            s_Initialization = new ResourceOperation<LocalizationSettings>();
            try
            {
                Addressables.Initialize();
                var settings = Resources.Load<TextAsset>(SettingsPath);
                using var document = JsonDocument.Parse(settings != null ? settings.text : "{}");
                var root = document.RootElement;
                IEnumerable<string> codes = root.TryGetProperty("locales", out var listed)
                    ? listed.EnumerateArray().Select(c => c.GetString())
                    : Resources.LoadAll<TextAsset>(TablesPath).Select(t => t.name).Where(n => n.LastIndexOf('_') > 0)
                        .Select(n => n.Substring(n.LastIndexOf('_') + 1)).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var code in codes) s_Instance.m_Locales.AddLocale(Locale.CreateLocale(code));
                if (root.TryGetProperty("startupSelectors", out var selectors))
                    foreach (var entry in selectors.EnumerateArray())
                    {
                        string typeName = entry.GetProperty("type").GetString();
                        var type = FindType(typeName) ?? throw new TypeLoadException("Startup locale selector not found: " + typeName);
                        var selector = (IStartupLocaleSelector)Activator.CreateInstance(type, true);
                        JsonUtility.FromJsonOverwrite(entry.GetRawText(), selector);
                        s_Instance.m_StartupSelectors.Add(selector);
                    }
                else
                    foreach (var type in GameTypes().Where(t => typeof(IStartupLocaleSelector).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface && t.GetConstructor(Type.EmptyTypes) != null).OrderBy(t => t.FullName))
                        s_Instance.m_StartupSelectors.Add((IStartupLocaleSelector)Activator.CreateInstance(type));
                s_Instance.m_Selected = StartupLocale(s_Instance);
                s_Initialization.Succeed(s_Instance);
            }
            catch (Exception e) { s_Initialization.Fail(e, s_Instance); }
        }

        static Locale StartupLocale(LocalizationSettings settings)
        {
            foreach (var selector in settings.m_StartupSelectors)
            {
                try
                {
                    var locale = selector.GetStartupLocale(settings.m_Locales);
                    if (locale != null) return locale;
                }
                catch (Exception e) { Debug.LogException(e); }
            }
            return settings.m_Locales.Locales.FirstOrDefault();
        }

        static IEnumerable<Type> GameTypes()
        {
            var assembly = Assembly.GetEntryAssembly();
            if (assembly == null) return Enumerable.Empty<Type>();
            try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static Type FindType(string name)
            => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null);

        internal static StringTable StringTableFor(string table, Locale locale) => TableFor<StringTable>(table, locale);

        /// <summary>The table file of that name and locale (read once), or null when there is none.</summary>
        static T TableFor<T>(string table, Locale locale) where T : LocalizationTable
        {
            if (string.IsNullOrEmpty(table) || locale == null) return null;
            string code = locale.Identifier.Code;
            if (s_Tables.TryGetValue((table, code), out var cached)) return cached as T;
            T result = null;
            bool located = false;
            string text = Resources.Load<TextAsset>(TablesPath + "/" + table + "_" + code)?.text ?? BundledTable(table + "_" + code, out located);
            if (text != null)
            {
                result = CreateInstance<T>();
                result.name = table + "_" + code;
                result.TableCollectionName = table;
                result.LocaleIdentifier = locale.Identifier;
                try
                {
                    using var document = JsonDocument.Parse(text);
                    if (document.RootElement.TryGetProperty("entries", out var entries))
                        foreach (var entry in entries.EnumerateArray())
                            result.m_Values[entry.GetProperty("key").GetString()] = entry.TryGetProperty("value", out var value) ? value.GetString() : "";
                }
                catch (Exception e) { Debug.LogError("Localization table " + result.name + " is unreadable: " + e.Message); }
            }
            // A table a catalog names but whose pack is not downloaded yet is looked for again next time.
            if (result != null || !located) s_Tables[(table, code)] = result;
            return result;
        }

        /// <summary>The text of the table a content bundle carries under the address "Table_code" (a downloaded locale
        /// pack, labelled Locale-code), or null; located: a catalog names it. Only a bundle on this machine is read.</summary>
        static string BundledTable(string address, out bool located)
        {
            located = false;
            foreach (var locator in Addressables.ResourceLocators)
            {
                if (!locator.Locate(address, typeof(TextAsset), out var locations)) continue;
                located = true;
                if (locations[0].Dependencies.Any(d => ResourceManagerConfig.ShouldPathUseWebRequest(Addressables.ResourceManager.TransformInternalId(d)))) return null;
                var handle = Addressables.LoadAssetAsync<TextAsset>(address);
                string text = handle.IsDone && handle.Status == AsyncOperationStatus.Succeeded ? handle.Result.text : null;
                handle.Release();
                return text;
            }
            return null;
        }

        /// <summary>The asset an asset table entry names, loaded from Resources (the same object each time).</summary>
        internal static T AssetFor<T>(string table, string key, Locale locale) where T : Object
        {
            string path = TableFor<AssetTable>(table, locale)?.GetAssetPath(key);
            if (string.IsNullOrEmpty(path)) return null;
            var id = (table, key, locale.Identifier.Code, typeof(T));
            if (s_Assets.TryGetValue(id, out var cached) && cached) return (T)cached;
            var asset = Resources.Load<T>(path);
            if (asset != null) s_Assets[id] = asset;
            return asset;
        }
    }
}
