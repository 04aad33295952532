using System;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// What a client learns when it asks the server where its licence stands.
/// </summary>
public sealed record ServerStatus(
    ServerLicenceState State,
    int Limit,
    bool IsTrial,
    DateTime? EndsUtc,
    int Held,
    DateTime? OfflineAllowedUntilUtc,
    string? Institution = null);

/// <summary>
/// The answer to asking for a recording slot.
/// </summary>
public sealed record ServerReserve(
    bool Granted,
    Guid? SlotId,
    bool Overflow,
    string? Reason,
    string? Message,
    int Held,
    int Limit,
    DateTime? OfflineAllowedUntilUtc);

/// <summary>
/// One recording made while offline, reported to the server later.
/// </summary>
public sealed record OfflineReport(
    string? ClientReference,
    string? SiteHost,
    string? RecorderId,
    string? RecorderName,
    Guid? SessionId,
    string? PanoptoUserId,
    DateTime StartedUtc,
    DateTime EndedUtc);

/// <summary>
/// An answer that may not have arrived: the outcome of the call, its value
/// if any, and optional words describing it.
/// </summary>
public sealed record CallResult<T>(
    CallOutcome Outcome,
    T? Value = default,
    string? Words = null);
