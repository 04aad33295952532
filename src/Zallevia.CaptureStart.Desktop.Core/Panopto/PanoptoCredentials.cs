namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// The Panopto login for one consultant, passed per operation. Its text form shows the
/// username only, so the password never ends up in a log line.
/// </summary>
public sealed record PanoptoCredentials(string Username, string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print Password.
    /// </summary>
    public override string ToString() => $"PanoptoCredentials {{ Username = {Username} }}";
}
