using Zallevia.CaptureStart.Desktop.Core.Panopto;
using Zallevia.CaptureStart.Desktop.Core.Settings;

namespace Zallevia.CaptureStart.Desktop.Core.Hosting;

/// <summary>
/// Everything one start of the in-process services needs: the registration, the signed-in account,
/// the folder to record into, two loopback ports and the key the two services share.
/// </summary>
public sealed record LaunchContext(
    DesktopSettings Settings,
    PanoptoCredentials Credentials,
    TargetFolder Folder,
    int ApiPort,
    int WebPort,
    string ApiKey)
{
    public string ApiBase => $"http://127.0.0.1:{ApiPort}";

    public string WebBase => $"http://127.0.0.1:{WebPort}";
}
