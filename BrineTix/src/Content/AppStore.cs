/*
 * Works out which store channel this install belongs to and derives the store-facing values from
 * it. Channel passes a build default, read from a plain text asset in Resources, together with the
 * installer fields to StoreChannel.Resolve, then caches the result in a static field. The build
 * default and the environment URLs are cached the same way. The page URL, button key and reported
 * channel are all worked out from Channel.
 */
using System;
using BrineTix.Core;
using UnityEngine;

namespace BrineTix.Content
{
    /// <summary>Which store published this install.</summary>
    public static class AppStore
    {
        public const string BuildDefaultResource = "StoreChannel";
        private static string channel;
        private static string installing;
        private static string initiating;
        private static string buildDefault;
        private static StoreEnvironment environment;
        private static bool installerRead;

        public static string Channel
        {
            get
            {
                // A null field means not resolved yet, so Resolve and the log line below run again
                // only while Resolve keeps returning null.
                if (channel != null) return channel;
                ReadInstaller();
                channel = StoreChannel.Resolve(BuildDefault, new[] { installing, initiating });
                Debug.Log("[AppStore] channel " + channel + " (build default " + (string.IsNullOrEmpty(BuildDefault) ? "-" : BuildDefault)
                          + ", installer " + (installing ?? "-") + ", initiating " + (initiating ?? "-") + ")");
                return channel;
            }
        }

        public static bool UsesGooglePlay
        {
            // C# string equality is ordinal and case-sensitive, so only the exact value "google"
            // counts.
            get { return Channel == "google"; }
        }

        public static string Installer
        {
            get { ReadInstaller(); return installing; }
        }

        public static string Initiating
        {
            get { ReadInstaller(); return initiating; }
        }

        public static string ReportedChannel
        {
            get
            {
                // Channel is passed only for an Android player outside the editor, so on other
                // platforms reading this property does not resolve the channel.
                return StoreChannel.ReportChannel(AndroidPlayer, Application.platform == RuntimePlatform.IPhonePlayer, Application.isEditor, AndroidPlayer ? Channel : null);
            }
        }

        private static bool AndroidPlayer
        {
            get { return Application.platform == RuntimePlatform.Android && !Application.isEditor; }
        }

        /// <summary>What the publish pipeline decided, written into the build as a plain text asset;
        /// null when the asset is missing or empty.</summary>
        public static string BuildDefault
        {
            get
            {
                // An empty string marks a lookup that found nothing, and null marks no lookup yet,
                // so the asset is loaded at most once per process; for example, an asset holding "
                // google\n" yields "google".
                if (buildDefault != null) { return buildDefault.Length == 0 ? null : buildDefault; }
                try
                {
                    TextAsset asset = Resources.Load<TextAsset>(BuildDefaultResource);
                    // A Unity object converts to false when Resources.Load found no asset, and
                    // that case is stored as the empty marker.
                    buildDefault = asset ? asset.text.Trim() : "";
                }
                catch (Exception) { buildDefault = ""; }
                return buildDefault.Length == 0 ? null : buildDefault;
            }
        }

        private static StoreEnvironment Environment
        {
            get
            {
                if (environment != null) return environment;
                try
                {
                    TextAsset asset = Resources.Load<TextAsset>("AccountEnvironment");
                    // A missing asset or unreadable JSON leaves null here, and the next line then
                    // replaces it with an empty instance.
                    environment = asset ? JsonUtility.FromJson<StoreEnvironment>(asset.text) : null;
                }
                catch (Exception) { environment = null; }
                // Never returns null, so callers can read the URL fields without a check.
                return environment ?? (environment = new StoreEnvironment());
            }
        }

        /// <summary>
        /// Both environment URLs and the PC download page are handed to StoreChannel.PageUrl
        /// together with the resolved channel.
        /// </summary>
        public static string PageUrl { get { return StoreChannel.PageUrl(Channel, Environment.taptapUrl, Environment.rustoreUrl, PcUpdate.DownloadPage); } }

        public static string ButtonKey { get { return StoreChannel.ButtonKey(Channel); } }

        public static void OpenPage()
        {
            Application.OpenURL(PageUrl);
        }

        private static void ReadInstaller()
        {
            if (installerRead) return;
            installerRead = true;
        }

        /// <summary>
        /// Serializable so that JsonUtility can fill it; the field names must match the JSON keys
        /// in the AccountEnvironment asset.
        /// </summary>
        [Serializable]
        private sealed class StoreEnvironment
        {
            public string taptapUrl = "";
            public string rustoreUrl = "";
        }
    }
}
