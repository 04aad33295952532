namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>
/// Stable codes for the things that go wrong on the desktop, printed on every message and
/// written to the log. They are shared with the Host: the scheme and codes are identical,
/// so a support case reads the same whichever of the two raised it.
///
/// <para>Six of these are the "registration code unreachable" case companies asked for:
/// each one says where the desktop stopped, which is what lets support tell a network gap
/// from a wrong password from a recorder that has moved. ServiceStart and WebViewMissing
/// cover the stops that come after.</para>
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// These strings are printed and logged, and the Host uses the same codes, so changing one
    /// breaks matching against its logs and earlier reports.
    /// </summary>
    public const string SiteUnreachable = "CS-SITE-01";
    public const string SiteNotPanopto = "CS-SITE-02";
    public const string SignInRefused = "CS-AUTH-01";
    public const string SignInFailed = "CS-AUTH-02";
    public const string RecordersList = "CS-ROOM-01";
    public const string RecorderMissing = "CS-ROOM-02";
    public const string FolderNotFound = "CS-FOLD-01";
    /// <summary>
    /// The last two codes cover stops after the six setup codes, once the recorder is handing over
    /// to the host.
    /// </summary>
    public const string ServiceStart = "CS-HOST-01";
    public const string WebViewMissing = "CS-HOST-02";
}
