/*
 * Result of resolving a recorder: outcome, optional id and name.
 */
namespace Zallevia.RecordNow.WebUI;

public sealed record RecorderResolutionResult(
    RecorderResolutionOutcome Outcome,
    Guid? RecorderId = null,
    string? RecorderName = null);
