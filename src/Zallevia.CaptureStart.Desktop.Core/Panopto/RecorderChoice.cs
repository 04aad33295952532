namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// One Panopto recorder for the recorder list. This is the app's own projection: controls
/// bind to this, never to the service's raw <c>RecorderInfo</c>.
///
/// <see cref="LecternPc"/> is the parsed <c>LP=</c> pair of the recorder's external id: the
/// only machine allowed to start this rig.
/// </summary>
public sealed record RecorderChoice(Guid Id, string Name, string? LecternPc = null)
{
    /// <summary>
    /// The list control shows ToString, so this is the text each recorder appears as.
    /// </summary>
    public override string ToString() => Name;
}
