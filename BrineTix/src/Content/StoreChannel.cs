namespace BrineTix.Content
{
    /// <summary>
    /// Names the store an install came from and where its page is. It only names the store: nothing
    /// here buys, checks a licence or blocks anything.
    /// </summary>
    public static class StoreChannel
    {
        public const string Google = "google";
        public const string TapTap = "taptap";
        public const string RuStore = "rustore";

        /// <summary>
        /// The first installer package that is a known store wins: it is what actually installed
        /// the game. Otherwise the build's default, lower case, or "unknown".
        /// </summary>
        public static string Resolve(string buildDefault, string[] installers)
        {
            foreach (var package in installers ?? new string[0])
            {
                var store = StoreOf(package);
                if (store != null) return store;
            }
            var fallback = (buildDefault ?? "").Trim().ToLowerInvariant();
            return fallback.Length > 0 ? fallback : "unknown";
        }

        private static string StoreOf(string package)
        {
            switch ((package ?? "").Trim().ToLowerInvariant())
            {
                case "com.android.vending": return Google;
                case "ru.vk.store": return RuStore;
                case "com.taptap":
                case "com.taptap.global": return TapTap;
                default: return null;
            }
        }

        /// <summary>The X-Store-Channel value: the resolved channel on an Android player, the platform
        /// elsewhere.</summary>
        public static string ReportChannel(bool android, bool ios, bool editor, string channel)
        {
            if (editor) return "editor";
            if (android) return string.IsNullOrEmpty(channel) ? "unknown" : channel;
            return ios ? "ios" : "site";
        }

        /// <summary>The store's page; a store without a configured address, and every other
        /// channel, gets the PC download page.</summary>
        public static string PageUrl(string channel, string taptapUrl, string rustoreUrl, string pcPage)
        {
            if (channel == TapTap && !string.IsNullOrWhiteSpace(taptapUrl)) return taptapUrl.Trim();
            if (channel == RuStore && !string.IsNullOrWhiteSpace(rustoreUrl)) return rustoreUrl.Trim();
            return pcPage;
        }

        /// <summary>Text key of the button that opens PageUrl.</summary>
        public static string ButtonKey(string channel) =>
            channel == TapTap || channel == RuStore ? "update.store" : "update.site";
    }
}
