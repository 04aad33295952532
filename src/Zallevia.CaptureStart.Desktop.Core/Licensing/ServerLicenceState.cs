namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// What the server says about the linked recorder that owns this machine — F00076.
/// The INPUT to the capture decision, never the decision itself.
/// </summary>
public enum ServerLicenceState
{
    /// <summary>No edition, or a standalone edition that never consults the server.</summary>
    None,
    /// <summary>Licensed; the move hasn't started yet. Rendered in amber.</summary>
    NotStarted,
    /// <summary>Licensed and running now. Rendered in green.</summary>
    Active,
    /// <summary>No licence since it was last valid — still within the 7-day grace window. Amber.</summary>
    Grace,
    /// <summary>Licence over. Rendered in grey.</summary>
    Ended,
}
