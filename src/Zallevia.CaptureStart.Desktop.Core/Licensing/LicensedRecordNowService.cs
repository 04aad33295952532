/*
 * Puts a licence check around an inner recording service. A start first asks the licence for a
 * decision; a refused start returns a failed result and never reaches the inner service. An
 * allowed start is then reported to the licence as started, with its session and end time, or as
 * failed, including when the inner start throws. A stop goes to the inner service first, and only
 * a successful one is passed on to the licence, whose failure is logged, not thrown. Status and
 * lookup calls pass straight through.
 */
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// Puts a <see cref="ILicence"/> between an <see cref="IRecordNowService"/>
/// and whoever holds it: the service writes start and stop through here and
/// knows of no licence.
/// </summary>
public sealed class LicensedRecordNowService : IRecordNowService
{
    /// <summary>A start may name no length, and a trial still puts an end on
    /// what it is allowed.</summary>
    private static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(60);

    private readonly IRecordNowService _inner;
    private readonly ILicence _licence;
    private readonly IConfiguration _config;
    private readonly ILogger<LicensedRecordNowService> _log;

    public LicensedRecordNowService(
        IRecordNowService inner, ILicence licence,
        IConfiguration config, ILogger<LicensedRecordNowService> log)
    {
        _inner = inner;
        _licence = licence;
        _config = config;
        _log = log;
    }

    public async Task<StartResult> StartAsync(StartCommand command, CancellationToken ct = default)
    {
        // The request is built before the decision, so its planned end is counted from this
        // moment, not from when the inner start finishes.
        var request = RequestFor(command);
        var decision = await _licence.BeginStartAsync(request, ct);
        if (!decision.Allowed)
        {
            // The licence's own message, or a plain one, says what to do.
            _log.LogInformation("Start refused by the licence.");
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.AuthenticationRequired,
                Message = decision.Message
                    ?? "Recording isn't available here. Please contact your IT team.",
                RecorderId = command.RecorderId
            };
        }

        StartResult result;
        // If the inner start throws, the licence is still told it failed before the exception goes
        // on, so the decision it granted is handed back.
        try
        {
            result = await _inner.StartAsync(command, ct);
        }
        catch
        {
            // CancellationToken.None, so a cancelled caller cannot stop the licence from hearing
            // that the start failed.
            await _licence.StartFailedAsync(decision, CancellationToken.None);
            throw;
        }

        // A start counts only when it succeeded and has a session; CanStart without a SessionId is
        // reported as a failure.
        if (result.CanStart && result.SessionId is { } session)
        {
            // CancellationToken.None: the recording already exists, so the licence must hear of it
            // even if the caller has since cancelled.
            await _licence.StartedAsync(decision, session, result.EndTimeUtc, CancellationToken.None);
        }
        else
        {
            await _licence.StartFailedAsync(decision, CancellationToken.None);
        }
        return result;
    }

    public async Task<StopResult> StopAsync(Guid sessionId, CancellationToken ct = default)
    {
        var result = await _inner.StopAsync(sessionId, ct);
        // A failed stop leaves the recording running, so the licence is not told.
        if (result.Success)
        {
            try
            {
                await _licence.StoppedAsync(sessionId, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "The licence was not told about a stop; its slot ends at the planned time.");
            }
        }
        return result;
    }

    public Task<StatusResult> GetStatusAsync(Guid sessionId, CancellationToken ct = default) =>
        _inner.GetStatusAsync(sessionId, ct);

    public Task<ActiveRecordingResult> GetActiveForRecorderAsync(Guid recorderId, CancellationToken ct = default) =>
        _inner.GetActiveForRecorderAsync(recorderId, ct);

    public Guid? GetTrackedRecorderId(Guid sessionId) =>
        _inner.GetTrackedRecorderId(sessionId);

    private LicenceStartRequest RequestFor(StartCommand c)
    {
        // A zero or negative length falls back to 60 minutes: a start at 10:00 UTC naming none
        // plans to end at 11:00.
        var duration = c.RequestedDuration > TimeSpan.Zero ? c.RequestedDuration : DefaultDuration;

        // The recorder may be named by the StartCommand or by this
        // computer's own configuration.
        var recorderId = c.RecorderId?.ToString()
                         ?? _config["RecordNow:DefaultRecorderId"] ?? "";

        // The name is the configured room name, else the configured machine name, else this
        // computer's name.
        var recorderName = _config["CaptureStart:Lectern:RoomName"];
        if (string.IsNullOrWhiteSpace(recorderName))
        {
            recorderName = _config["CaptureStart:Lectern:MachineName"] ?? Environment.MachineName;
        }

        // A blank user on the command falls back to the configured username, which may itself be
        // null.
        var userId = string.IsNullOrWhiteSpace(c.UserId) ? _config["Panopto:Username"] : c.UserId;

        return new LicenceStartRequest(
            SiteHost: _config["Panopto:BaseUrl"] ?? "",
            RecorderId: recorderId,
            RecorderName: recorderName,
            PanoptoUserId: userId,
            PlannedEndUtc: DateTime.UtcNow.Add(duration));
    }
}
