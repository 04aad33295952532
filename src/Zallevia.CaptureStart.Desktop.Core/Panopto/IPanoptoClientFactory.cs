using Zallevia.Panopto.Service.Interfaces.ApiWrappers;

namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// Where the desktop's own Panopto calls are built for a site and its signed-in account.
/// The first-run setup and "Register with a different recorder" need more than the recorder's
/// headless host does — it only reads the list — so the real implementation wraps the
/// Panopto.Service clients the CLI already uses, and the tests substitute their own.
/// </summary>
public interface IPanoptoClientFactory
{
    /// <summary>
    /// Both take the site's base address, which may include a sub-folder; the wrapped clients join
    /// the service path from PanoptoPaths onto it.
    /// </summary>
    ISessionManagementService Sessions(string baseUrl, PanoptoCredentials credentials);
    IRemoteRecorderManagementService Recorders(string baseUrl, PanoptoCredentials credentials);
}
