using System.Text.Json;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>One start the host attempted on its own deadline (F00062) — for the tray's one line.</summary>
public enum OpenKind
{
    Asking,   // an asking host opened (or tried to)
    Granted,  // an instructed host opened
    Offline,  // an offline edition opened
}

/// <summary>An ack the next start must deliver first (the F00062 debt shapes — REPLACE'd, never stacked).</summary>
public enum OwedKind
{
    /// <summary>
    /// Only one debt is held at a time: a newer one replaces the older, so the next start delivers
    /// at most one.
    /// </summary>
    Release,  // an asking host opened a recording the host itself had to stop
    Attach,   // an instructed host opened a booked recording with no picker window
    Extend,   // an instructed host just opened — the alarm may be on the way
    Offline,  // the host opened with no ping at all
}
