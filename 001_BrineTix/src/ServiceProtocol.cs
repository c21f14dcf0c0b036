namespace BrineTix
{
    /// <summary>
    /// Sent is 0, the value of an unassigned outcome.
    /// </summary>
    public enum FeedbackOutcome
    {
        Sent,
        Offline,
        SignIn,
        RateLimited,
        Invalid,
        Busy
    }

    public enum TrainingProgressStatus
    {
        None,
        Pending,
        Done,
        Failed
    }
}
