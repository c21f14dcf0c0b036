/*
 * Serializable records read and written with JsonUtility: the Windows download and update settings
 * that PcUpdate loads from Resources, falling back to these field values, and one line of the
 * development report.
 */
using System;

namespace BrineTix.Content
{
    [Serializable]
    internal sealed class PcEnvironment
    {
        /// <summary>
        /// Used when the settings asset lacks this field; PcUpdate.DownloadPage still requires an
        /// absolute https address.
        /// </summary>
        public string windowsDownloadUrl = "https://downloads.example/download/";
        public string windowsUpdateChannel = "beta";
    }

    /// <summary>
    /// Counts and sizes are zero when no diff exists.
    /// </summary>
    [Serializable]
    internal sealed class PcUpdateReport
    {
        public string at = "";
        public string own = "";
        public string state = "";
        public string decision = "";
        public string latest = "";
        public string error = "";
        public string lastResult = "";
        public string updatedFrom = "";
        public long downloadBytes;
        public long changedBytes;
        public long totalBytes;
        public long reusedChunkBytes;
        public int changedFiles;
        public int deletes;
        public int localCopies;
        public int downloads;
        public int assembled;
        public int chunkDownloads;
    }
}
