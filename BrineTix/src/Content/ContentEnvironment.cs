using System;
using UnityEngine;
using UnityEngine.Scripting;

namespace BrineTix.Content
{
    /// <summary>
    /// JsonUtility fills fields by name; keys missing from the resource keep these defaults.
    /// </summary>
    [Serializable]
    internal sealed class ContentEnvironment
    {
        // An empty content URL falls back to the game server URL of the same environment.
        public string productionUrl = "";
        public string testUrl = "";
        public string editorUrl = "http://localhost:8788";
        public string productionContentUrl = "", testContentUrl = "", editorContentUrl = "http://localhost:8790";
    }

    /// <summary>
    /// Base URL of the content server, read from the AccountEnvironment resource, with overrides in development builds.
    /// </summary>
    [Preserve]
    public static class ContentLocation
    {
        // Saved content host, read in development builds only.
        public const string OverrideKey = "content.endpoint";

        private static string baseUrl;
        /// <summary>
        /// Resolved once per run and cached. Only this resolution reads the command line and logs
        /// the host.
        /// </summary>
        [Preserve] public static string BaseUrl => baseUrl ?? (baseUrl = Resolve(true));
        public static bool Development => Application.isEditor || Debug.isDebugBuild;

        /// <summary>
        /// Not cached, and ignores the command line: this is what the configuration and saved
        /// override give on the next start.
        /// </summary>
        public static string NextBaseUrl => Resolve(false);

        private static string Resolve(bool current)
        {
            try
            {
                var asset = Resources.Load<TextAsset>("AccountEnvironment");
                var environment = asset ? JsonUtility.FromJson<ContentEnvironment>(asset.text) : new ContentEnvironment();
                // Without a content URL the game server's address is used.
                var configured = Application.isEditor ? environment.editorContentUrl : Debug.isDebugBuild && !string.IsNullOrEmpty(environment.testContentUrl) ? environment.testContentUrl : environment.productionContentUrl;
                var configuredServer = Application.isEditor ? environment.editorUrl : Debug.isDebugBuild && !string.IsNullOrEmpty(environment.testUrl) ? environment.testUrl : environment.productionUrl;
                if (Development)
                    configuredServer = PlayerPrefs.GetString("accounts.endpoint", configuredServer);
                var raw = string.IsNullOrWhiteSpace(configured) ? configuredServer : configured;
                var source = string.IsNullOrWhiteSpace(configured) ? "game server" : "configuration";
                if (Development)
                {
                    if (PlayerPrefs.HasKey(OverrideKey)) { raw = PlayerPrefs.GetString(OverrideKey, raw); source = "saved " + OverrideKey; }
                    // The command-line value wins and is saved, so later starts without the
                    // argument keep it.
                    var arguments = current ? Environment.GetCommandLineArgs() : new string[0];
                    // A trailing -content-endpoint with no value is ignored.
                    for (int i = 0; i + 1 < arguments.Length; i++)
                        if (arguments[i] == "-content-endpoint")
                        {
                            raw = arguments[i + 1];
                            source = "-content-endpoint";
                            PlayerPrefs.SetString(OverrideKey, raw);
                            PlayerPrefs.Save();
                            break;
                        }
                }
                raw = (raw ?? "").Trim().TrimEnd('/');
                // Release builds accept only https. Anything unparsable or with another scheme
                // falls to the placeholder host that Configured checks for.
                if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri) || (uri.Scheme != "https" && !(Development && uri.Scheme == "http")))
                    raw = "https://content.invalid";
                if (current && Development)
                    Debug.Log("[Content] content host " + raw + " (" + source + ")");
                return raw;
            }
            catch (Exception) { return "https://content.invalid"; }
        }

        /// <summary>
        /// Follow a game server that was chosen at the title, from the next start. Development builds only. When the server
        /// has no known content host, the saved choice is cleared so the configuration applies again.
        /// </summary>
        public static void FollowServer(string server)
        {
            if (!Development) return;
            var chosen = (server ?? "").Trim().TrimEnd('/');
            var content = BrineTix.Core.ContentDownloadPolicy.ContentForServer(chosen);
            // An empty result means the server has no known content host.
            if (content.Length == 0) PlayerPrefs.DeleteKey(OverrideKey);
            else PlayerPrefs.SetString(OverrideKey, content);
            PlayerPrefs.Save();
            Debug.Log("[Content] game server changed to " + chosen + ": content host " + (content.Length == 0 ? "follows the configuration" : content) + " from the next start");
        }

        public static bool Configured => !BaseUrl.EndsWith("content.invalid", StringComparison.Ordinal);
    }
}
