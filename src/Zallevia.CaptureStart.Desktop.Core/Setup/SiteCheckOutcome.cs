using System.Net.Http;

namespace Zallevia.CaptureStart.Desktop.Core.Setup;

/// <summary>The answer to "is this really a Panopto site?".</summary>
public enum SiteCheckOutcome
{
    /// <summary>The RemoteRecorderManagement endpoint answered and is Panopto's WCF service document.</summary>
    Panopto,

    /// <summary>The site answered but is not Panopto — a wrong address, or a neighbouring website.</summary>
    NotPanopto,

    /// <summary>Nothing answered: the machine is offline, the name is wrong, or the server is down.</summary>
    Unreachable,
}
