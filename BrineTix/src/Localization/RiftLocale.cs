/*
 * Decides and applies the UI locale, backed by a JSON manifest in Resources and by PlayerPrefs.
 * RiftStartupLocaleSelector picks the launch locale from the stored preference and the system
 * culture, using English when that pack is not installed. RiftLocaleSelection keeps the choice
 * under three keys: the preference, a confirmed flag, and a pending intent written before a pack
 * download so ResumePendingAsync can finish it on a later launch. ApplyAsync waits for Unity
 * Localization, installs the pack through ContentPacks, selects the locale and only then commits
 * the keys. LanguagePackException carries a failed download's code.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;
using BrineTix.Content;

namespace BrineTix.Localization
{
    [Serializable]
    public sealed class LocaleManifest
    {
        public string fallback;
        public LocaleSpecification[] locales;
        /// <summary>
        /// Reads and parses the manifest on every call, throwing if the resource is absent, so each
        /// caller gets a newly deserialized object.
        /// </summary>
        public static LocaleManifest Load()
        { var asset = Resources.Load<TextAsset>("Localization/Locales"); if (asset == null) throw new InvalidOperationException("Localization/Locales manifest is missing"); return JsonUtility.FromJson<LocaleManifest>(asset.text); }
        /// <summary>
        /// Matches codes case-insensitively and returns null when nothing matches.
        /// </summary>
        public LocaleSpecification Find(string code)
        { foreach (var locale in locales) if (string.Equals(locale.code, code, StringComparison.OrdinalIgnoreCase)) return locale; return null; }
    }

    [Serializable]
    public sealed class RiftStartupLocaleSelector : IStartupLocaleSelector
    {
        public string fallback = "en";
        public LocaleSpecification[] locales;
        public Locale GetStartupLocale(ILocalesProvider availableLocales)
        {
            // The preference key is spelled out here and matches
            // RiftLocaleSelection.PreferenceKey.
            var code = LocaleCodePolicy.Resolve(UnityEngine.PlayerPrefs.GetString("ui.locale", ""), CultureInfo.CurrentUICulture.Name, locales, fallback);
            // An uninstalled pack cannot be shown at startup, so English is used until that pack
            // is downloaded.
            if (!ContentPacks.LocaleInstalled(code)) code = "en";
            return availableLocales.GetLocale(new LocaleIdentifier(code));
        }
    }

    public static class RiftLocaleSelection
    {
        public const string PreferenceKey = "ui.locale";
        public const string ConfirmedKey = "ui.locale.confirmed";
        public const string PendingKey = "ui.locale.pending";
        /// <summary>
        /// Stored in the pending key to mean following the system language; SetPending writes it
        /// for a null code.
        /// </summary>
        const string PendingSystem = "system";
        public static event Action PreferenceChanged;
        /// <summary>
        /// True while the player still has to pick; LocaleCodePolicy decides from the confirmed
        /// flag, the stored preference and the manifest locales.
        /// </summary>
        public static bool NeedsInitialSelection
        { get { return LocaleCodePolicy.NeedsInitialSelection(PlayerPrefs.GetInt(ConfirmedKey, 0) == 1, PlayerPrefs.GetString(PreferenceKey, ""), LocaleManifest.Load().locales); } }
        public static string Desired()
        { var manifest = LocaleManifest.Load(); return LocaleCodePolicy.Resolve(PlayerPrefs.GetString(PreferenceKey, ""), CultureInfo.CurrentUICulture.Name, manifest.locales, manifest.fallback); }

        // Promise the player's pick outlives the game: a download that dies with the process
        // comes back on the next launch with nobody tapping anything.
        public static string Pending
        {
            get
            {
                var value = PlayerPrefs.GetString(PendingKey, "");
                if (value == "") return null;
                // The sentinel resolves from the current UI culture, and a stored code that has
                // left the manifest yields null.
                if (value == PendingSystem) return Resolve(null);
                return LocaleCodePolicy.Contains(value, LocaleManifest.Load().locales) ? Resolve(value) : null;
            }
        }
        public static bool PendingIsSystem
        { get { return PlayerPrefs.GetString(PendingKey, "") == PendingSystem; } }
        static void SetPending(string code)
        { PlayerPrefs.SetString(PendingKey, code ?? PendingSystem); PlayerPrefs.Save(); PreferenceChanged?.Invoke(); }
        /// <summary>
        /// Does nothing, not even a save, when no pending intent exists.
        /// </summary>
        public static void ClearPending()
        { if (!PlayerPrefs.HasKey(PendingKey)) return; PlayerPrefs.DeleteKey(PendingKey); PlayerPrefs.Save(); }

        /// <summary>
        /// A null code means following the system, so resolution uses an empty preference and the
        /// current UI culture name; a non-null code is resolved with no culture.
        /// </summary>
        public static string Resolve(string code)
        {
            var manifest = LocaleManifest.Load();
            return code != null
                ? LocaleCodePolicy.Resolve(code, "", manifest.locales, manifest.fallback)
                : LocaleCodePolicy.Resolve("", CultureInfo.CurrentUICulture.Name, manifest.locales, manifest.fallback);
        }

        public static Task ChooseAsync(string code, Action<ContentJob> started = null)
        { return ApplyAsync(code, true, started); }
        public static Task UseSystemAsync(Action<ContentJob> started = null)
        { return ApplyAsync(null, true, started); }
        /// <summary>
        /// Switches only to a pack that is already installed and never persists, so a preview
        /// starts no download and leaves the saved choice alone.
        /// </summary>
        public static Task PreviewAsync(string code)
        {
            if (!ContentPacks.LocaleInstalled(Resolve(code))) return Task.CompletedTask;
            return ApplyAsync(code, persist: false, null);
        }
        /// <summary>
        /// Marks the choice confirmed and drops any pending intent without touching the selected
        /// locale; a null code deletes the preference so the system language is followed.
        /// </summary>
        public static void SaveWithoutApplying(string code)
        {
            if (code == null) PlayerPrefs.DeleteKey(PreferenceKey);
            else PlayerPrefs.SetString(PreferenceKey, Resolve(code));
            PlayerPrefs.SetInt(ConfirmedKey, 1);
            PlayerPrefs.DeleteKey(PendingKey);
            PlayerPrefs.Save();
            PreferenceChanged?.Invoke();
        }
        /// <summary>
        /// The started callback sees the job before the wait so a caller can show progress; a
        /// failed job becomes a LanguagePackException carrying the job's error.
        /// </summary>
        public static async Task InstallAsync(string code, Action<ContentJob> started = null)
        {
            if (!await ContentPacks.ReadyAsync()) throw new InvalidOperationException("Content catalog is not available");
            if (ContentPacks.LocaleInstalled(code)) return;
            var job = ContentPacks.DownloadLocale(code);
            started?.Invoke(job);
            if (!await job.Completion) throw new LanguagePackException(code, job.Error);
        }

        /// <summary>
        /// Unknown codes are rejected before anything is written. The pending intent is recorded
        /// only when persisting and the pack still needs a download, and it keeps the unresolved
        /// request, null for system, so a later launch resolves it again. Because the preference
        /// and confirmed flag are written only after selection, a failed install leaves the pending
        /// intent as the only trace.
        /// </summary>
        static async Task ApplyAsync(string code, bool persist, Action<ContentJob> started)
        {
            var manifest = LocaleManifest.Load();
            bool useSystem = code == null;
            if (!useSystem && !LocaleCodePolicy.Contains(code, manifest.locales))
                throw new ArgumentException("Unconfigured locale: " + code);
            string requested = useSystem ? null : code;
            code = Resolve(code);
            await ReadyAsync();
            if (persist && await ContentPacks.ReadyAsync() && !ContentPacks.LocaleInstalled(code)) SetPending(requested);
            await InstallAsync(code, started);
            var locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(code));
            if (locale == null) throw new InvalidOperationException("Configured locale asset is missing: " + code);
            LocalizationSettings.SelectedLocale = locale;
            if (persist)
            {
                if (useSystem) PlayerPrefs.DeleteKey(PreferenceKey);
                else PlayerPrefs.SetString(PreferenceKey, locale.Identifier.Code);
                PlayerPrefs.SetInt(ConfirmedKey, 1);
                PlayerPrefs.DeleteKey(PendingKey);
                PlayerPrefs.Save();
                PreferenceChanged?.Invoke();
            }
        }

        /// <summary>
        /// Finishes an interrupted choice at launch. A player who never confirmed and still needs
        /// the first-run prompt is left to that prompt. With no pending intent, the desired locale
        /// is installed only if it differs from the selected one, and a failed install just logs a
        /// warning.
        /// </summary>
        public static async Task ResumePendingAsync()
        {
            if (PlayerPrefs.GetInt(ConfirmedKey, 0) != 1 && NeedsInitialSelection) return;
            await ReadyAsync();
            var pending = Pending;
            bool pendingSystem = PendingIsSystem;
            var code = pending ?? Desired();
            if (pending == null && LocalizationSettings.SelectedLocale?.Identifier.Code == code) return;
            try { await InstallAsync(code); }
            catch (Exception error) { Debug.LogWarning("[Content] language pack " + code + " still missing: " + error.Message); return; }
            // The player may have switched away while it downloaded. Never yank that choice back;
            // the next start resumes whatever pending intent then stands.
            if ((Pending ?? Desired()) != code) return;
            var locale = LocalizationSettings.AvailableLocales.GetLocale(new LocaleIdentifier(code));
            if (locale != null) LocalizationSettings.SelectedLocale = locale;
            // A pending intent is committed, with system mode saved as a deleted preference;
            // otherwise listeners are only notified.
            if (locale != null && pending != null) SaveWithoutApplying(pendingSystem ? null : code);
            else PreferenceChanged?.Invoke();
        }

        /// <summary>
        /// Awaits Unity Localization's initialization and turns a failed status into an exception
        /// carrying the underlying error.
        /// </summary>
        public static async Task ReadyAsync()
        {
            var initialization = LocalizationSettings.InitializationOperation;
            await initialization.Task;
            if (initialization.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                throw new InvalidOperationException("Unity Localization initialization failed", initialization.OperationException);
        }
    }

    /// <summary>
    /// Thrown by InstallAsync, with Code naming the pack; the prompt logs only the message for this
    /// type.
    /// </summary>
    public sealed class LanguagePackException : Exception
    {
        public readonly string Code;
        public LanguagePackException(string code, string detail) : base("Language pack " + code + " could not be downloaded: " + detail) { Code = code; }
    }
}
