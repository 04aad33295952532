using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Outcome of classifying a caller IP against a physical recorder slot.
/// </summary>
public enum CallerIpAccessResult
{
    /// <summary>
    /// No recorder with that id.
    /// </summary>
    RecorderNotFound,

    /// <summary>
    /// Recorder exists but has no LP IP enrolled.
    /// </summary>
    NotEnrolled,

    /// <summary>
    /// Caller matches the enrolled LP IP (or an allowed simulation override).
    /// </summary>
    Allowed,

    /// <summary>
    /// Caller does not match; actionable for a LAN PC.
    /// </summary>
    Denied,
}

/// <summary>
/// Deterministic policy for "this IP == this physical recorder" (LP IP identity).
/// </summary>
public static class CallerIpAccessPolicy
{
    /// <summary>
    /// Classifies physical vs simulated effective source IP and evaluates LP IP identity.
    /// Simulation does not elevate authority beyond physical identity.
    /// </summary>
    /// <param name="recorderExists">
    /// Whether the target recorder row was found.
    /// </param>
    /// <param name="mappedLpIp">
    /// Registered LP IP for the recorder, or null/whitespace if none.
    /// </param>
    /// <param name="physicalSourceIp">
    /// Caller IP from the physical connection (e.g. HttpContext.Connection.RemoteIpAddress).
    /// </param>
    /// <param name="simulatedSourceIp">
    /// Test-only override; only honoured when allowSimulatedOverride is true.
    /// </param>
    /// <param name="allowSimulatedOverride">
    /// True only in Development (or equivalent) when configuration allows testing.
    /// </param>
    /// <param name="effectiveSourceIp">
    /// Receives the IP used for evaluation (physical when override not applied).
    /// </param>
    /// <param name="usedSimulated">
    /// Receives whether the simulated IP was used for evaluation.
    /// </param>
    public static CallerIpAccessResult Evaluate(
        bool recorderExists,
        string? mappedLpIp,
        string? physicalSourceIp,
        string? simulatedSourceIp,
        bool allowSimulatedOverride,
        out string effectiveSourceIp,
        out bool usedSimulated)
    {
        // Delegates with loopback mapping off, so a loopback caller is compared as-is and is
        // Denied unless the enrolled LP IP is itself that loopback string.
        return Evaluate(
            recorderExists,
            mappedLpIp,
            physicalSourceIp,
            simulatedSourceIp,
            allowSimulatedOverride,
            loopbackIsThisMachine: false,
            thisMachineIps: null,
            out effectiveSourceIp,
            out usedSimulated);
    }

    /// <summary>
    /// Same as <see cref="Evaluate(bool, string?, string?, string?, bool, out string, out bool)"/>
    /// with optional loopback mapping to discovered LAN IPs.
    /// </summary>
    /// <param name="recorderExists">
    /// Whether the target recorder row was found.
    /// </param>
    /// <param name="mappedLpIp">
    /// Registered LP IP for the recorder, or null/whitespace if none.
    /// </param>
    /// <param name="physicalSourceIp">
    /// Caller IP from the physical connection (e.g. HttpContext.Connection.RemoteIpAddress).
    /// </param>
    /// <param name="simulatedSourceIp">
    /// Test-only override; only honoured when allowSimulatedOverride is true.
    /// </param>
    /// <param name="allowSimulatedOverride">
    /// True only in Development (or equivalent) when configuration allows testing.
    /// </param>
    /// <param name="loopbackIsThisMachine">
    /// When true and physical source resolves to loopback, use thisMachineIps for compliance matching.
    /// </param>
    /// <param name="thisMachineIps">
    /// Local IPv4 addresses of this host (for container / self-browse).
    /// </param>
    /// <param name="effectiveSourceIp">
    /// Receives the IP used for evaluation.
    /// </param>
    /// <param name="usedSimulated">
    /// Receives whether the simulated IP was used for evaluation.
    /// </param>
    public static CallerIpAccessResult Evaluate(
        bool recorderExists,
        string? mappedLpIp,
        string? physicalSourceIp,
        string? simulatedSourceIp,
        bool allowSimulatedOverride,
        bool loopbackIsThisMachine,
        IReadOnlyCollection<string>? thisMachineIps,
        out string effectiveSourceIp,
        out bool usedSimulated)
    {
        // Simulation applies only when the override is permitted and a non-blank value is
        // supplied; a blank simulated IP falls back to the physical source.
        usedSimulated = allowSimulatedOverride
            && !string.IsNullOrWhiteSpace(simulatedSourceIp);

        // A missing physical IP becomes an empty string, which never equals a non-blank enrolled
        // IP, so it ends in Denied rather than an exception.
        effectiveSourceIp = usedSimulated
            ? simulatedSourceIp!.Trim()
            : physicalSourceIp ?? string.Empty;

        // Loopback mapping never touches a simulated IP, and it needs at least one local address;
        // an empty list leaves the loopback string in place.
        if (!usedSimulated
            && loopbackIsThisMachine
            && IsLoopback(effectiveSourceIp)
            && thisMachineIps is { Count: > 0 })
        {
            // Prefer the local address equal to the enrolled LP IP, so a host holding several
            // addresses still matches its own slot.
            var match = string.IsNullOrWhiteSpace(mappedLpIp)
                ? null
                : thisMachineIps.FirstOrDefault(
                    ip => string.Equals(ip?.Trim(), mappedLpIp!.Trim(), StringComparison.OrdinalIgnoreCase));
            // With no enrolled IP or no local match, the first local address stands in, and the
            // later comparison then gives Denied for a non-matching slot.
            effectiveSourceIp = match ?? thisMachineIps.First();
        }

        // Order matters: effective IP is resolved before any early return so callers can log it
        // even for RecorderNotFound or NotEnrolled.
        if (!recorderExists)
        {
            return CallerIpAccessResult.RecorderNotFound;
        }

        if (string.IsNullOrWhiteSpace(mappedLpIp))
        {
            return CallerIpAccessResult.NotEnrolled;
        }

        // Only the enrolled IP is trimmed here; the physical IP is compared untrimmed, so
        // surrounding spaces in it would cause Denied.
        return string.Equals(
            effectiveSourceIp,
            mappedLpIp.Trim(),
            StringComparison.OrdinalIgnoreCase)
            ? CallerIpAccessResult.Allowed
            : CallerIpAccessResult.Denied;
    }

    private static bool IsLoopback(string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return false;
        }

        if (!IPAddress.TryParse(ip.Trim(), out var address))
        {
            return false;
        }

        var normalized = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
        return IPAddress.IsLoopback(normalized);
    }
}
