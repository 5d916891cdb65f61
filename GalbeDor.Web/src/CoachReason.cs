namespace GalbeDor.Web;

// The coach never returns an error; when a paragraph is not possible it says
// why in one of these ways.
public static class CoachReason
{
    public const string NotConfigured = "not-configured";

    public const string NotOptedIn = "not-opted-in";
    public const string Budget = "budget";
    public const string NotAdmitted = "not-admitted";
    public const string TooLarge = "too-large";
    public const string Credential = "credential";
    public const string Unreachable = "unreachable";
    public const string Timeout = "timeout";
    public const string Cancelled = "cancelled";
    public const string InvalidReply = "invalid-reply";
    /// <summary>
    /// The string is what gets returned, not the constant name; Failed is returned as "error", and
    /// renaming any value changes what callers receive.
    /// </summary>
    public const string Failed = "error";

    public const string TaskOpen = "task-open";

    public const string TaskNotSubmitted = "task-not-submitted";

    public const string NoMatch = "no-match";

    public const string EditNeedsAi = "edit-needs-ai";
}
