namespace Zallevia.CaptureStart.Desktop.Core;

/// <summary>
/// The unified first-run journey. The stage is worked out from the
/// state on disk and flow in hand rather than stored — so a fresh start always picks up
/// where the last one stopped, and an older saved settings file needs no migration.
/// </summary>
public enum DesktopStage
{
    /// <summary>No site, or a site not yet checked — the screen asks and proves one.</summary>
    SiteSetup,

    /// <summary>Signed out or no stored password yet.</summary>
    SignIn,

    /// <summary>Signed in but no recorder registered.</summary>
    Registration,

    /// <summary>Registered: handing over to the headless host.</summary>
    Starting,

    /// <summary>Registration complete: headless host thread is running.</summary>
    Running,
}
