/*
 * Decides privacy consent state by comparing versions after turning null into empty and trimming,
 * with ordinal equality. AfterBootstrap merges the local record, its unsent flag and the server
 * record into one sync action. ClearUnsent then tells whether a finished send still matches local
 * state, so the unsent flag can be dropped.
 */
using System;
namespace BrineTix.Core
{
    public static class ConsentPolicy
    {
        public const string PrivacyVersion = "2026-12-03";
        static string Clean(string value) => (value??"").Trim();
        /// <summary>
        /// A blank current version makes every check fail, so NeedsPrompt then stays true.
        /// </summary>
        public static bool Accepted(string acceptedVersion, string current = PrivacyVersion) =>
            Clean(current).Length>0 && string.Equals(Clean(acceptedVersion), Clean(current), StringComparison.Ordinal);
        public static bool NeedsPrompt(string acceptedVersion, string current = PrivacyVersion) => !Accepted(acceptedVersion,current);
        public static ConsentSync AfterBootstrap(string localVersion,bool localMarketing,bool unsent,string serverVersion,bool serverMarketing,string current=PrivacyVersion)
        {
            bool localAccepted=Clean(localVersion).Length>0,serverAccepted=Accepted(serverVersion,current);
            if(unsent&&localAccepted)
            {
                // Unsent consent for an older version defers to a server that already holds the
                // current one: equal marketing flags give Nothing, differing ones AdoptServer.
                if(!Accepted(localVersion,current)&&serverAccepted)return serverMarketing==localMarketing?ConsentSync.Nothing:ConsentSync.AdoptServer;
                return ConsentSync.Send;
            }
            // Unsent with no local version leaves nothing to send.
            if(unsent)return ConsentSync.Nothing;
            if(Accepted(localVersion,current)&&!serverAccepted)return ConsentSync.SendAcceptance;
            if(serverAccepted&&serverMarketing!=localMarketing)return ConsentSync.AdoptServer;
            return ConsentSync.Nothing;
        }
        public static bool AcceptanceMarketing(string serverVersion,bool serverMarketing)
            => Clean(serverVersion).Length>0 && serverMarketing;
        public static bool ClearUnsent(long status,string sentVersion,bool sentMarketing,string localVersion,bool localMarketing)
            => status==200 && string.Equals(Clean(sentVersion),Clean(localVersion),StringComparison.Ordinal) && sentMarketing==localMarketing;
        /// <summary>
        /// Accepts 1 to 32 ASCII letters, digits, '.', '_' or '-'; there is no trimming, so " v1"
        /// fails.
        /// </summary>
        public static bool ValidVersion(string value)
        {
            string v=value??"";
            if(v.Length<1||v.Length>32)return false;
            foreach(char ch in v)if(!((ch>='a'&&ch<='z')||(ch>='A'&&ch<='Z')||(ch>='0'&&ch<='9')||ch=='.'||ch=='_'||ch=='-'))return false;
            return true;
        }
    }
}
