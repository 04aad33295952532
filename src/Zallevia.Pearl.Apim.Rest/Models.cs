/*
 * Public records describe a device's status, its recorder events and the outcome of a control
 * call, while the internal, null-tolerant records give the response DTO shapes.
 */
namespace Zallevia.Pearl.Apim.Rest;

public sealed record PearlDeviceStatus(
    string DeviceAddress,
    string State,
    bool IsRecording,
    string? CurrentEventId,
    int RawStatusCode);

public sealed record PearlRecorderEvent(
    string EventId,
    string? Title,
    string? Status,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? EndsAtUtc);

public sealed record PearlControlResult(
    bool Success,
    string? DeviceAddress = null,
    string? Status = null,
    string? Message = null,
    string? ErrorCode = null,
    string? CorrelationId = null,
    int RawStatusCode = 0)
{
    /// <summary>
    /// Success result: Status is "ok", the code defaults to 200, and Message, ErrorCode and
    /// CorrelationId stay null.
    /// </summary>
    public static PearlControlResult Ok(string deviceAddress, int code = 200) =>
        new(true, deviceAddress, Status: "ok", RawStatusCode: code);

    /// <summary>
    /// Failure result: Status is "error" and the code defaults to 0 when none is passed.
    /// </summary>
    public static PearlControlResult Fail(string deviceAddress, string message, int code = 0) =>
        new(false, deviceAddress, Status: "error", Message: message, RawStatusCode: code);
}

// Response DTO shapes; every field is null-tolerant.
internal sealed record PearlStatusApiResponse(string? State, bool? IsRecording, string? CurrentEventId);

/// <summary>
/// The Events list may itself be null, although EventId in each item is declared non-nullable.
/// </summary>
internal sealed record PearlEventsApiResponse(List<PearlEventApiDto>? Events);

internal sealed record PearlEventApiDto(
    string EventId,
    string? Title,
    string? Status,
    DateTimeOffset? StartsAtUtc,
    DateTimeOffset? EndsAtUtc);
