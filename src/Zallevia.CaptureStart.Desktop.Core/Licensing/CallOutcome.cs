namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>How a call to the licence server came back.</summary>
public enum CallOutcome
{
    Done,
    Refused,
    Unauthorized,
    BadRequest,
    NotFound,
    /// <summary>
    /// No reply at all, unlike the outcomes above, where the server answered.
    /// </summary>
    Unreachable,
}
