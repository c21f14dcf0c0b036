/*
 * Declares the state enums for content: a mobile-data choice, and the states of music clips, PC
 * updates, Play updates and previews.
 */
namespace BrineTix.Content
{
    public enum MobileDataChoice
    {
        /// <summary>
        /// Unset is value 0, so a new field or default(MobileDataChoice) holds it until Allow or
        /// Deny is set.
        /// </summary>
        Unset,
        Allow,
        Deny
    }

    public enum MusicClipState
    {
        Ready,
        Loading,
        Downloading,
        WaitingWifi,
        Offline,
        Paused,
        Failed,
        Missing
    }

    public enum PcUpdateState
    {
        Idle,
        Checking,
        Hashing,
        UpToDate,
        NotReady,
        Available,
        Downloading,
        Verifying,
        Installing,
        Failed
    }

    public enum PlayUpdateState
    {
        Idle,
        Checking,
        UpToDate,
        Available,
        Downloading,
        Downloaded,
        Installing,
        Failed
    }

    public enum PreviewState
    {
        None,
        Ready,
        Loading,
        Downloading,
        WaitingWifi,
        Offline,
        Failed,
        Paused
    }
}
