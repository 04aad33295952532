using Zallevia.RecordNow.Api;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// The capture facade's boundary — F00076 §5. The only thing every shell shares IN this
/// feature: the methods for a recording's lifetime, always awaited after the cell fact is
/// durable. What a server refusal MEANS for a start (server wins for a credentialed recorder)
/// is host law and lives inside <see cref="BeginStartAsync"/>, so the host and the desktop
/// cannot drift apart.
///
/// <para>This is not the menu's protocol for its own UI — that stays <see cref="ILicenceFacade"/>
/// and its refusal kinds.</para>
/// </summary>
public interface ILicence
{
    /// <summary>The one line the screen shows about the licence.</summary>
    string StatusLine { get; }

    /// <summary>Raised when the licence state, and so <see cref="StatusLine"/>, may have changed.</summary>
    event EventHandler Changed;

    /// <summary>
    /// Learns the recorder's licence state. Never throws and never blocks a start — on every
    /// failure the standing decision becomes Offline, because starting is safety-critical.
    /// </summary>
    Task RefreshAsync(string recorderId, string recorderName, CancellationToken ct = default);

    /// <summary>
    /// The single start choke point for a credentialed, licence-aware build. Consult the
    /// server at most once for the period — the lease reuses the standing answer, because an
    /// asking host may refuse (or cut) the stream and a second ask would double the cost.
    /// Throws <see cref="LicenceRefusedException"/> with the server's words when the start
    /// must not proceed; a refused start changes NOTHING on the server (Q7).
    /// </summary>
    Task<LicenceDecision> BeginStartAsync(LicenceStartRequest request, CancellationToken ct = default);

    /// <summary>
    /// Settles the asking counter after capture went well. Asking → Attach (with the end, or
    /// Extend without one); Offline → Offline. Awaited, always — the counter decides openness
    /// on the next start.
    /// </summary>
    Task StartedAsync(LicenceDecision decision, Guid sessionId, DateTime? endUtc, CancellationToken ct = default);

    /// <summary>
    /// Settles things when a start the caller allowed came to nothing (it returned false and
    /// never called <see cref="StartedAsync"/>). Asking releases to Free; Offline owes an Offline.
    /// </summary>
    Task StartFailedAsync(LicenceDecision decision, CancellationToken ct = default);

    /// <summary>Settles a recording's end from any cause: Held releases; Run gets the end.</summary>
    Task StoppedAsync(Guid sessionId, CancellationToken ct = default);
}
