namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>
/// The Panopto services a site answers on. Written the way the service builders in
/// Panopto.Service append them — without a leading slash — and joined onto a site's
/// base address, which may run on several hosts and under a sub-folder.
/// </summary>
public static class PanoptoPaths
{
    /// <summary>RemoteRecorderManagement — where the recorders are listed and registered.</summary>
    public const string RemoteRecorderManagement
        = "Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc";

    /// <summary>SessionManagement — where the recordings are booked and the recorders told their state.</summary>
    public const string SessionManagement
        = "Panopto/PublicAPI/4.6/SessionManagement.svc";
}
