using System;
using BrineTix.UI;

namespace BrineTix.Diagnostics
{
    /// <summary>
    /// By default reporting is on and includes background kills, but is off in the editor.
    /// </summary>
    [Serializable] public sealed class ErrorReportingSettings
    {
        public bool inEditor;
        public bool enabled = true;
        public bool reportBackgroundKills = true;
    }

    [Serializable] public sealed class ErrorReport
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string reportId = "";
        public string occurredAt = "";
        public string build = "";
        public string scene = "";
        public double uptime;
        public FeedbackDevice device = new FeedbackDevice();

        public string sessionId = "";
        public string launchVersion = "";
        public string kind = "";
        public string fingerprint = "";
        public string title = "";
        public string message = "";
        public string stack = "";
        public string log = "";
        /// <summary>
        /// Starts at 1, counting the occurrence the report itself records.
        /// </summary>
        public int repeats = 1;
        public bool background;
    }

    /// <summary>Record of a session's state, used to tell how the previous session ended.</summary>
    [Serializable] public sealed class ErrorSessionMarker
    {
        /// <summary>
        /// String fields start empty rather than null.
        /// </summary>
        public string state = "";
        public string sessionId = "";
        public string appVersion = "";
        public string build = "";
        public string startedAt = "";
        public string beatAt = "";
        public double uptime;
        public bool background;
        public long beats;
        public string scene = "";
        public string screen = "";
        public string match = "";
        public string lastErrorTitle = "";
        public string lastErrorFingerprint = "";
    }
}
