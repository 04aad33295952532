namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// Where a new recording will land. <see cref="Source"/> says why this folder was chosen, and
/// <see cref="Problem"/> carries the plain-English reason when resolution failed.
/// </summary>
public sealed record TargetFolder(Guid Id, string Name, string Source, string? Problem = null)
{
    /// <summary>True when a real folder id was found and no problem was reported.</summary>
    public bool Found => Id != Guid.Empty && Problem == null;
}
