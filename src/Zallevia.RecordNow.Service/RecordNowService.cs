/*
 * Schedules ad-hoc recordings on a remote recorder and answers stop, status and "what is live on
 * this recorder" questions about them. StartAsync checks the recorder, room availability and
 * target folder, then asks the recorder service for a schedule. It records the returned session in
 * the static `_active` dictionary, which every instance in the process shares. StopAsync and
 * GetStatusAsync work only from that dictionary: stop moves the scheduled end to just after now,
 * and status mixes wall-clock time with the recorder's live state. Status polls also stamp
 * terminal outcomes and shorten a recording when a blocking timetable booking appears. Every
 * change to tracked sessions is mirrored to an optional JSON tracker file, which is read back once
 * per path per process when an instance is constructed.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Abstractions;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;
using Zallevia.Timetable.Service.Interfaces;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using RemoteRecorderManagement;

namespace Zallevia.RecordNow.Service;

/// <summary>
///   Start / Stop / Get Status orchestration.
///
///   Active sessions are tracked in a <see cref="ConcurrentDictionary{TKey, TValue}"/>
///   keyed by the Panopto SessionId returned from scheduling, and mirrored to an
///   optional tracker file so that a restart can pick them up again.
///
///   1. No broad catch blocks around the whole workflow.
///      Each failure path returns a typed StartResult / StopResult.
///
///   2. Folder outcomes are typed (FolderResolutionResult.Outcome) and the
///      service falls back to options.DefaultFolderId only when the resolver
///      explicitly reports a fallback-worthy outcome (UserIdentityMissing,
///      PersonalFolderNotFound). Configuration and other errors fail the start.
///
///   3. Recorder readiness is checked before scheduling and reported back to
///      the UI as a single typed StartFailureReason.
/// </summary>
public sealed class RecordNowService : IRecordNowService
{
    /// <summary>
    /// Recorder lookups, scheduling and schedule updates all go through this one dependency; the
    /// status paths read live recorder state from it on every poll.
    /// </summary>
    private readonly IRemoteRecorderManagementService _recorders;
    private readonly IRoomAvailabilityService _availability;
    private readonly ITimetableService _timetable;
    private readonly IRecordingFolderResolver _folderResolver;
    /// <summary>
    /// Options are read once from IOptions.Value at construction, so later changes to the bound
    /// options do not reach this instance.
    /// </summary>
    private readonly RecordNowOptions _options;
    /// <summary>
    /// Every "now" in this class comes from this provider, so tests can drive the grace period,
    /// schedule windows and truncation by moving a fake clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly ILogger<RecordNowService> _log;
    /// <summary>
    /// Never null after construction: when no audit log is injected, NullAuditLog.Instance stands
    /// in.
    /// </summary>
    private readonly IAuditLog _audit;
    /// <summary>
    /// Absolute path of the tracker file, or null when none is configured; null turns both
    /// LoadTrackerFileOnce and SaveTrackerFile into no-ops.
    /// </summary>
    private readonly string? _trackerFile;

    /// <summary>
    ///   How long a terminal session stays reportable before it is forgotten, so a
    ///   client polling just after the scheduled end still learns how the
    ///   recording ended.
    /// </summary>
    private static readonly TimeSpan TerminalGracePeriod = TimeSpan.FromMinutes(2);

    // ------------------------------------------------------------------
    // In-memory tracking
    // ------------------------------------------------------------------

    private static readonly ConcurrentDictionary<Guid, ActiveRecording> _active = new();

    // The tracker file is guarded by the monitor lock rather than a semaphore
    // because it is written with plain blocking file I/O. Held the same way
    // _active is held elsewhere: atomic on its own, and this only serialises
    // the disk write that accompanies it.
    private static readonly object _trackerGate = new();
    /// <summary>
    /// Paths already loaded in this process, compared case-insensitively, so the many instances a
    /// DI container may create read each tracker file at most once. `_active` is static too, so
    /// entries loaded by one instance are visible to all of them.
    /// </summary>
    private static readonly HashSet<string> _trackerFilesLoaded = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Forget a tracked session. Test seam for the tracker file's loading.</summary>
    internal static void ForgetForTest(Guid sessionId) => _active.TryRemove(sessionId, out _);

    /// <summary>
    ///   Repopulate the session tracker from the tracker file, once.
    ///   A service restart otherwise empties <see cref="_active"/> while Panopto
    ///   still holds the schedule, so the recording could no longer be stopped by
    ///   the service that owns it.
    /// </summary>
    private void LoadTrackerFileOnce()
    {
        // Without a configured file there is nothing to reload, and the gate is not taken.
        if (_trackerFile is null)
            return;

        // Taken before the set check so two instances constructed at once cannot both read the
        // same file and race to add its entries.
        lock (_trackerGate)
        {
            // The path is marked loaded before the existence check, so a file that appears later
            // in this process's life is never read by it.
            if (!_trackerFilesLoaded.Add(_trackerFile) || !File.Exists(_trackerFile))
                return;

            // Stays null when the file holds JSON `null`; the loop below treats that the same as
            // an empty list.
            List<ActiveRecording>? saved;
            try
            {
                // Reads the whole file in one go; it is only ever written by SaveTrackerFile,
                // which replaces it by a move rather than writing in place.
                saved = JsonSerializer.Deserialize<List<ActiveRecording>>(File.ReadAllText(_trackerFile));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                // An unreadable or corrupt file is logged and skipped rather than failing
                // construction. The path stays marked as loaded, so this process does not try
                // again.
                _log.LogWarning(ex,
                    "[RecordNow] Tracker file {File} could not be read; no recording picked up from it.",
                    _trackerFile);
                // Nothing is added from a file that failed to parse; a partial list is never
                // loaded.
                return;
            }

            // Entries are judged against the injected clock, so a restart long after a session
            // ended does not bring it back.
            var now = _time.GetUtcNow().UtcDateTime;
            foreach (var session in saved ?? [])
            {
                // Terminal sessions and sessions whose planned end has already passed are skipped:
                // nothing remains to stop, and their grace window cannot be replayed.
                if (session.TerminalState is not null || session.EndTimeUtc <= now)
                    continue;
                // An empty id could never be stopped or polled, because StopAsync and
                // GetStatusAsync reject it up front.
                if (session.SessionId == Guid.Empty)
                    continue;
                // TryAdd never overwrites a session this process already tracks, so an older
                // snapshot on disk cannot replace fresher in-memory state such as a truncated end.
                if (_active.TryAdd(session.SessionId, session))
                {
                    _log.LogInformation(
                        "[RecordNow {CorrelationId}] Picked up session {SessionId} on recorder {RecorderId} from the tracker file (planned end {End:O}).",
                        session.CorrelationId,
                        session.SessionId,
                        session.RecorderId,
                        session.EndTimeUtc);
                }
            }
        }
    }

    /// <summary>
    ///   Persist the live (non-terminal) sessions to the tracker file.
    /// </summary>
    private void SaveTrackerFile()
    {
        // Without a configured path the service tracks in memory only.
        if (_trackerFile is null)
            return;

        // Serialises writers so concurrent saves cannot interleave on the same temporary file;
        // `_active` itself needs no lock.
        lock (_trackerGate)
        {
            // Terminal sessions are left out, so a reload never restores a session that has
            // already finished. The list is a snapshot taken under the gate, so the file reflects
            // `_active` at that moment.
            var live = _active.Values.Where(a => a.TerminalState is null).ToList();
            // Writing beside the target and then moving it over means the tracker file is replaced
            // in one step rather than rewritten in place, so a reader sees either the old or the
            // new list.
            var temporaryFile = _trackerFile + ".tmp";
            try
            {
                // Creates missing parent directories; `_trackerFile` is a full path from
                // Path.GetFullPath, so it has a directory part.
                Directory.CreateDirectory(Path.GetDirectoryName(_trackerFile)!);
                // Serialises the live list into the temporary file only; the real tracker file is
                // untouched until the move below.
                File.WriteAllText(temporaryFile, JsonSerializer.Serialize(live));
                // overwrite: true replaces the previous snapshot; without it the move would fail
                // on every save after the first.
                File.Move(temporaryFile, _trackerFile, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Tracking must not be abandoned because the file was unwritable;
                // the session then merely cannot be recovered by a reopen.
                _log.LogWarning(ex,
                    "[RecordNow] Tracker file {File} could not be written; a reopen will not pick up {Count} live recording(s).",
                    _trackerFile,
                    live.Count);
            }
        }
    }

    /// <summary>
    /// Throws for any missing required dependency. The clock and audit log are optional and default
    /// to the system clock and a no-op log. Construction also triggers the one-time tracker file
    /// load.
    /// </summary>
    public RecordNowService(
        IRemoteRecorderManagementService recorders,
        IRoomAvailabilityService availability,
        ITimetableService timetable,
        IRecordingFolderResolver folderResolver,
        IOptions<RecordNowOptions> options,
        ILogger<RecordNowService> log,
        TimeProvider? timeProvider = null,
        IAuditLog? audit = null)
    {
        // Each required collaborator is checked here, so a wiring mistake fails at construction
        // rather than in the middle of a start request.
        _recorders = recorders ?? throw new ArgumentNullException(nameof(recorders));
        _availability = availability ?? throw new ArgumentNullException(nameof(availability));
        _timetable = timetable ?? throw new ArgumentNullException(nameof(timetable));
        _folderResolver = folderResolver ?? throw new ArgumentNullException(nameof(folderResolver));
        // A null IOptions wrapper and a null Value both end in the same ArgumentNullException.
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _log = log ?? throw new ArgumentNullException(nameof(log));
        // When no clock is injected, the system clock is used.
        _time = timeProvider ?? TimeProvider.System;
        // NullAuditLog lets every later `_audit.Record` call run unconditionally.
        _audit = audit ?? NullAuditLog.Instance;
        // Blank or whitespace-only configuration disables the tracker file. Otherwise a relative
        // path is resolved against the current directory, giving one canonical key for
        // `_trackerFilesLoaded`.
        _trackerFile = string.IsNullOrWhiteSpace(_options.TrackerFile)
            ? null
            : Path.GetFullPath(_options.TrackerFile);
        // Runs last, because it needs `_trackerFile`, `_time` and `_log` already assigned.
        LoadTrackerFileOnce();
    }

    // ------------------------------------------------------------------
    // StartAsync
    // ------------------------------------------------------------------

    public async Task<StartResult> StartAsync(StartCommand command, CancellationToken ct = default)
    {
        // A null command is a programming error and throws. Every other invalid input comes back
        // as a StartResult with CanStart false.
        ArgumentNullException.ThrowIfNull(command);

        // 32 lowercase hex digits with no hyphens ("n" format). The same id tags every Step log,
        // the tracked session and the audit event, so one start can be followed end to end.
        var correlationId = Guid.NewGuid().ToString("n");
        // Read once, so availability, the schedule window and the log timestamps all use the same
        // instant.
        var nowUtc = _time.GetUtcNow().UtcDateTime;

        // Drop terminal entries whose grace period has passed.
        SweepExpiredTerminal(nowUtc);
        // Null RecorderId and UserId are shown as placeholders so the log line is always complete.
        Step("Begin", $"Capture Start requested: room='{command.RoomCode}' " +
                      $"recorderId={command.RecorderId?.ToString() ?? "none"} " +
                      $"userId='{command.UserId ?? "—"}' at {nowUtc:O}");

        // A missing id and Guid.Empty are both treated as "no recorder" and reported as
        // RecorderNotFound before any remote call is made.
        if (command.RecorderId is null || command.RecorderId.Value == Guid.Empty)
        {
            _log.LogWarning(
                "[RecordNow {CorrelationId}] No RecorderId supplied.",
                correlationId);

            // The failure reasons below follow the order of the checks: recorder, readiness,
            // availability, folder, command validity, then scheduling.
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.RecorderNotFound,
                Message = "RecorderId is required. Please use the correct room link.",
                Availability = AvailabilityDecision.NotAvailable,
                CorrelationId = correlationId
            };
        }

        // Safe to unwrap: the guard above has ruled out null.
        var recorderId = command.RecorderId.Value;
        // A null room becomes empty, which leaves the room suffix off the title and later disables
        // the timetable conflict recheck for this session.
        var effectiveRoom = command.RoomCode?.Trim() ?? string.Empty;

        // A synchronous lookup; a null result means the recorder is not registered.
        var recorder = _recorders.GetRemoteRecorderById(recorderId);

        // An unknown recorder fails with the same reason as a missing id, but the result now
        // carries the id that was looked up.
        if (recorder is null)
        {
            Step("RecorderResolve", $"Recorder {recorderId} not found in Panopto.");

            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.RecorderNotFound,
                Message = $"Recorder '{recorderId}' is not registered in Panopto.",
                Availability = AvailabilityDecision.NotAvailable,
                RecorderId = recorderId,
                CorrelationId = correlationId
            };
        }

        // Scheduling takes a list of recorder settings; this service always passes exactly one,
        // for the requested recorder.
        var recorderSettings = new RemoteRecorderManagement.RecorderSettings { RecorderId = recorderId };
        // A missing name becomes empty. The availability lookup below is keyed by this name, not
        // by the recorder id.
        var recorderName = recorder.Name ?? string.Empty;
        // Logged only after the lookup succeeds, so the name in the log is the registered one.
        Step("RecorderResolve", $"Resolved recorder '{recorderName}' ({recorderId}).");

        // Recorder readiness check.
        // A worker recorder can be temporarily offline, in an error state,
        // or disabled. Rather than failing later in scheduling with a less
        // friendly error, we check readiness upfront and return a clear,
        // user-friendly message.
        if (!RecorderReadiness.CanStart(recorder.State))
        {
            // The raw recorder state goes into both the log and the user message, so support can
            // see exactly which state blocked the start.
            Step("RecorderReadiness",
                $"Recorder '{recorderName}' is not start-ready (state={recorder.State}).");

            // Reported as NotAvailable because no schedule was attempted.
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.RecorderNotReady,
                Message =
                    $"The room recorder is not ready to start (state: {recorder.State}). " +
                    "It may be offline or in an error state — please contact IT support.",
                Availability = AvailabilityDecision.NotAvailable,
                RecorderName = recorderName,
                RecorderId = recorderId,
                CorrelationId = correlationId
            };
        }

        // A zero or negative requested duration falls back to 60 minutes; a positive one is used
        // as given.
        var requestedDuration = command.RequestedDuration > TimeSpan.Zero
            ? command.RequestedDuration
            : TimeSpan.FromMinutes(60);

        // The check starts from `nowUtc`, not from the offset schedule start computed below.
        Step("Availability", $"Checking availability for '{recorderName}', duration {requestedDuration}…");

        // The availability decision drives the whole schedule window chosen next.
        var availability = await _availability.GetAvailabilityAsync(
            recorderName,
            nowUtc,
            requestedDuration,
            ct);

        // Logs the decision before the switch acts on it, so rejected starts still show why.
        Step("Availability", $"Decision: {availability.Decision}.");

        // Example: now 10:00:00 with a 30 s StartOffset and 60 min duration gives a window from
        // 10:00:30 to 11:00:30. StartOffset may be zero.
        var scheduleStart = nowUtc + _options.StartOffset;
        // The end the user asked for; it is compared with the final end to set
        // IsClippedToNextBooking.
        var requestedEnd = scheduleStart + requestedDuration;

        // Assigned in every branch that falls through to scheduling; the other branches return.
        DateTime scheduleEnd;

        // Only Available, or AvailableForPartialTime when the client agreed to a shorter
        // recording, lead on to scheduling; every other decision returns RoomUnavailable.
        switch (availability.Decision)
        {
            // The full requested window is free, so the schedule ends where the user asked.
            case AvailabilityDecision.Available:
                // No clipping happens on this path.
                scheduleEnd = requestedEnd;
                // Leaves the switch and continues to folder resolution.
                break;

            // Without AllowShorterIfLimitedBySchedule, a partial decision falls to the default
            // branch and is rejected.
            case AvailabilityDecision.AvailableForPartialTime
                when command.AllowShorterIfLimitedBySchedule:
                {
                    // With a known slot end, the recording stops PreBookingBuffer before it.
                    // Otherwise AvailableDuration is counted from `nowUtc`, not from
                    // scheduleStart, so StartOffset eats into it.
                    var partialEnd =
                        availability.SlotEndUtc != default
                            ? availability.SlotEndUtc - _options.PreBookingBuffer
                            : nowUtc + availability.AvailableDuration;

                    // Never extends past the requested end. Example: request ends 11:00:30, slot
                    // end 10:40, buffer 5 min, so partialEnd 10:35 is chosen.
                    scheduleEnd = partialEnd < requestedEnd ? partialEnd : requestedEnd;

                    // Example: a start of 10:00:30 and end of 10:35 give 34.5 min, which is
                    // accepted when MinimumPartialSlot is 10 min. A window that is negative after
                    // the buffer is rejected here too.
                    if (scheduleEnd - scheduleStart < _options.MinimumPartialSlot)
                    {
                        // Both the computed length and the configured minimum are logged so the
                        // rejection can be checked.
                        Step("Availability",
                            $"Partial slot {scheduleEnd - scheduleStart} is shorter than " +
                            $"MinimumPartialSlot {_options.MinimumPartialSlot} — rejecting.");

                        // Returns the blocking and next bookings so the UI can explain what is in
                        // the way.
                        return new StartResult
                        {
                            CanStart = false,
                            FailureReason = StartFailureReason.RoomUnavailable,
                            Message = "There is no available recording window before the next room booking.",
                            Availability = availability.Decision,
                            AvailableDuration = availability.AvailableDuration,
                            BlockingBooking = availability.BlockingBooking,
                            NextBooking = availability.NextBooking,
                            RecorderName = recorderName,
                            RecorderId = recorderId,
                            CorrelationId = correlationId
                        };
                    }

                    // Logs the accepted clipped window before folder resolution.
                    Step("Availability", $"Partial slot accepted: {scheduleStart:O} → {scheduleEnd:O}.");
                    // Falls through to folder resolution with the clipped scheduleEnd.
                    break;
                }

            // Covers NotAvailable, a partial decision without consent, and any other decision
            // value.
            default:
                // Logs the refusing decision.
                Step("Availability", $"Not available: {availability.Decision}.");

                // Reported as RoomUnavailable with the booking details from the availability
                // result.
                return new StartResult
                {
                    CanStart = false,
                    FailureReason = StartFailureReason.RoomUnavailable,
                    Message = "The selected recorder is no longer available for the requested time.",
                    Availability = availability.Decision,
                    AvailableDuration = availability.AvailableDuration,
                    BlockingBooking = availability.BlockingBooking,
                    NextBooking = availability.NextBooking,
                    RecorderName = recorderName,
                    RecorderId = recorderId,
                    CorrelationId = correlationId
                };
        }

        // The final UTC window, logged once after any clipping.
        Step("SchedulePlan", $"Window: {scheduleStart:O} → {scheduleEnd:O} (UTC).");

        // -------------------------------------------------------------- //
        // Folder resolution.
        //    DIAGNOSTIC: every step is logged with the resolver outcome and
        //    decision. This is the single most critical check when
        //    recordings land in the wrong folder — do not remove these
        //    log lines. They explain exactly why a recording went where it went.
        // -------------------------------------------------------------- //

        var folderResult = await _folderResolver.ResolveTargetFolderAsync(command.UserId, ct);

        // Logged before the outcome is acted on, so the raw resolver answer is always on record.
        Step("FolderResolve",
            $"Outcome={folderResult.Outcome} folderId={folderResult.FolderId} " +
            $"folderName='{folderResult.FolderName}'");

        // Both values are set by the switch before scheduling, or the method returns.
        Guid folderId;
        string folderName;

        // Resolved and DefaultFallbackUsed are taken as they are; only the two identity-related
        // outcomes trigger the service's own fallback; anything else fails the start.
        switch (folderResult.Outcome)
        {
            case FolderResolutionOutcome.Resolved:
            case FolderResolutionOutcome.DefaultFallbackUsed:
                // Relies on the resolver always giving a FolderId for these two outcomes; the `!`
                // would throw InvalidOperationException if it did not.
                folderId = folderResult.FolderId!.Value;
                // A missing name is only cosmetic here: it appears in the result and the audit
                // record, not in scheduling.
                folderName = folderResult.FolderName ?? string.Empty;
                break;

            case FolderResolutionOutcome.UserIdentityMissing:
            case FolderResolutionOutcome.PersonalFolderNotFound:
                // Cascade: the per-user / personal folder couldn't be resolved
                // so we drop back onto the configured shared default folder.
                // This is logged at Warning level every time it happens — if
                // recordings are going to the wrong place, this is the log line
                // that explains why.
                _log.LogWarning(
                    "[RecordNow {CorrelationId}] FolderFallback: outcome={Outcome} detail='{Detail}' " +
                    "— falling back to DefaultFolderId.",
                    correlationId,
                    folderResult.Outcome,
                    folderResult.DiagnosticDetail ?? "(none)");

                // Guid.Empty marks an unset DefaultFolderId, so falling back would schedule into
                // no folder; the start fails instead.
                if (_options.DefaultFolderId == Guid.Empty)
                {
                    // Logged as an error because the fix is in configuration, not on retry.
                    _log.LogError(
                        "[RecordNow {CorrelationId}] Cannot fall back: DefaultFolderId is not configured.",
                        correlationId);

                    // The same FolderNotFound reason as a resolver failure, with a message
                    // pointing at configuration.
                    return new StartResult
                    {
                        CanStart = false,
                        FailureReason = StartFailureReason.FolderNotFound,
                        Message = "Recording folder configuration is incomplete. Contact IT support.",
                        Availability = availability.Decision,
                        RecorderName = recorderName,
                        RecorderId = recorderId,
                        CorrelationId = correlationId
                    };
                }

                // The configured shared folder replaces the user's own.
                folderId = _options.DefaultFolderId;
                // Used only for display and audit; it is not checked against Panopto.
                folderName = _options.DefaultFolderName;
                break;

            // A resolver configuration problem fails the start with no fallback.
            case FolderResolutionOutcome.ConfigurationError:
                // The resolver's diagnostic detail goes to the error log, not to the user.
                _log.LogError(
                    "[RecordNow {CorrelationId}] Folder resolver configuration error: {Detail}",
                    correlationId,
                    folderResult.DiagnosticDetail);

                // Reported as FolderNotFound with a configuration message.
                return new StartResult
                {
                    CanStart = false,
                    FailureReason = StartFailureReason.FolderNotFound,
                    Message = "Recording folder configuration error. Please contact IT support.",
                    Availability = availability.Decision,
                    RecorderName = recorderName,
                    RecorderId = recorderId,
                    CorrelationId = correlationId
                };

            // Any other outcome, including one added later, fails the start rather than guessing a
            // folder.
            default:
                // Logged at warning level, since this may be transient.
                _log.LogWarning(
                    "[RecordNow {CorrelationId}] Folder resolution failed (Panopto error): {Detail}",
                    correlationId,
                    folderResult.DiagnosticDetail);

                // Same reason as above, but the message invites a retry.
                return new StartResult
                {
                    CanStart = false,
                    FailureReason = StartFailureReason.FolderNotFound,
                    Message = "The recording folder could not be resolved at this time. " +
                              "Please try again or contact support.",
                    Availability = availability.Decision,
                    RecorderName = recorderName,
                    RecorderId = recorderId,
                    CorrelationId = correlationId
                };
        }

        // -------------------------------------------------------------- //
        // Title.
        // -------------------------------------------------------------- //

        var title = BuildTitle(command, scheduleStart, effectiveRoom);

        // -------------------------------------------------------------- //
        // IncludeVideo toggle.
        //     When the client deselects the camera:
        //       ScreenAndCamera → ScreenOnly
        //       ScreenOnly      → ScreenOnly   (unchanged)
        //       CameraOnly      → reject       (there is no video to capture)
        // -------------------------------------------------------------- //
        if (!command.IncludeVideo && command.Mode == RecordingMode.CameraOnly)
        {
            // Checked before the mode mapping below, because CameraOnly has no screen source to
            // fall back to.
            Step("VideoToggle",
                "IncludeVideo=false rejected: CameraOnly mode has no non-video route.");

            // InvalidCommand marks a bad combination of options, not an outage.
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.InvalidCommand,
                Message = "Video cannot be disabled in camera-only mode. Please select a different recording option.",
                Availability = availability.Decision,
                RecorderName = recorderName,
                RecorderId = recorderId,
                CorrelationId = correlationId,
            };
        }

        // Only ScreenAndCamera is downgraded. ScreenOnly is unchanged, and CameraOnly with
        // IncludeVideo true passes through as it is.
        var effectiveMode = !command.IncludeVideo && command.Mode == RecordingMode.ScreenAndCamera
            ? RecordingMode.ScreenOnly
            : command.Mode;

        // isBroadcast is true for every mode except CameraOnly.
        var isBroadcast = effectiveMode != RecordingMode.CameraOnly;

        // Logs both the requested and the effective settings.
        Step("VideoToggle",
            $"Mode={command.Mode} IncludeVideo={command.IncludeVideo} " +
            $"EffectiveMode={effectiveMode} isBroadcast={isBroadcast}.");

        // -------------------------------------------------------------- //
        // Schedule.
        // -------------------------------------------------------------- //
        SchedulingResult scheduling;

        // Any exception from scheduling, cancellation of `ct` included, is turned into a
        // PanoptoError result instead of propagating.
        try
        {
            // allowOverwriteExisting is passed straight through from the client.
            scheduling = await _recorders.ScheduleRecordingAsync(
                              title: title,
                              folderId: folderId,
                              isBroadcast: isBroadcast,
                              scheduleStart: scheduleStart,
                              scheduleEnd: scheduleEnd,
                              recorderSettings: [recorderSettings],
                              allowOverwriteExisting: command.AllowOverwriteExisting,
                              ct: ct);
        }
        catch (Exception ex)
        {
            // The exception is logged with the correlation id; the user sees only a generic
            // message.
            _log.LogError(ex,
                "[RecordNow {CorrelationId}] ScheduleRecording threw — Panopto refused the start.",
                correlationId);

            // Unlike earlier failures, this one carries the chosen folder, since folder resolution
            // has already succeeded.
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.PanoptoError,
                Message = "Panopto refused the recording start. The recorder may be offline or unavailable — please try again or contact support.",
                Availability = availability.Decision,
                RecorderName = recorderName,
                RecorderId = recorderId,
                FolderName = folderName,
                FolderId = folderId,
                CorrelationId = correlationId
            };
        }

        // A reported success without a session id is also a failure: the session could not be
        // tracked, stopped or polled.
        if (!scheduling.Success || scheduling.SessionId == Guid.Empty)
        {
            // The scheduler's own log line explains the refusal.
            Step("ScheduleCall", $"Panopto scheduling failed: {scheduling.LogLine}");

            // Reported as PanoptoError with availability and folder details attached.
            return new StartResult
            {
                CanStart = false,
                FailureReason = StartFailureReason.PanoptoError,
                Message = "Panopto scheduling failed. Please try again or contact support.",
                Availability = availability.Decision,
                AvailableDuration = availability.AvailableDuration,
                NextBooking = availability.NextBooking,
                RecorderName = recorderName,
                RecorderId = recorderId,
                FolderName = folderName,
                FolderId = folderId,
                CorrelationId = correlationId
            };
        }

        // This id becomes the key in `_active` and is what clients send to stop and status calls.
        var sessionId = scheduling.SessionId;
        // Logs the new session id.
        Step("ScheduleCall", $"Panopto session created: {sessionId}.");

        // -------------------------------------------------------------- //
        // Track in-memory.
        // -------------------------------------------------------------- //
        var active = new ActiveRecording(
            SessionId: sessionId,
            RecorderId: recorderId,
            StartTimeUtc: scheduleStart,
            EndTimeUtc: scheduleEnd,
            RecorderName: recorderName,
            CorrelationId: correlationId,
            RoomCode: effectiveRoom,
            SessionName: title);

        // The indexer overwrites any entry already held under this id.
        _active[sessionId] = active;
        // Saved right after storing, so a restart from here on can still find and stop this
        // session.
        SaveTrackerFile();
        // The process id and host are logged because tracking lives in one process's memory; they
        // show whether a later stop or status call reached the same process.
        _log.LogInformation("[RecordNow {CorrelationId}] StatusTracking: STORED session {SessionId}. Active count: {Count}. PID={PID} Host={Host}.", correlationId, sessionId, _active.Count, Environment.ProcessId, Environment.MachineName);

        // -------------------------------------------------------------- //
        // Owner metadata.
        //    The Panopto owner update is currently disabled; the intended
        //    owner is only noted in the log. Not a blocking error.
        // -------------------------------------------------------------- //
        if (!string.IsNullOrWhiteSpace(command.UserId))
        {
            // Only logged; nothing is sent to Panopto for the owner.
            Step("Metadata", "Owner '" + command.UserId + "' noted; Panopto owner update currently disabled.");
        }

        // Logs the successful start.
        Step("Complete", "Capture Start session scheduled successfully.");

        // Written only on success; failed starts are visible only in the logs.
        _audit.Record(new AuditEvent
        {
            Name = "Recording.Started",
            Class = TelemetryClass.WorkflowProgress,
            Actor = command.UserId,
            Target = sessionId.ToString(),
            Outcome = "Success",
            CorrelationId = correlationId,
        }
        .With("RecorderId", recorderId.ToString())
        .With("RecorderName", recorderName)
        .With("FolderId", folderId.ToString())
        .With("FolderName", folderName)
        .With("RoomCode", command.RoomCode)
        .With("DurationMinutes", ((int)(scheduleEnd - scheduleStart).TotalMinutes).ToString()));

        // AvailableDuration is the scheduled length, which may be less than requested.
        // IsClippedToNextBooking can be true only after the partial branch shortened the window.
        return new StartResult
        {
            CanStart = true,
            FailureReason = StartFailureReason.None,
            Message = "Recording has been scheduled successfully.",
            Availability = availability.Decision,
            AvailableDuration = scheduleEnd - scheduleStart,
            IsClippedToNextBooking = scheduleEnd < requestedEnd,
            SessionId = sessionId,
            SessionTitle = title,
            StartTimeUtc = scheduleStart,
            EndTimeUtc = scheduleEnd,
            RecorderName = recorderName,
            RecorderId = recorderId,
            FolderName = folderName,
            FolderId = folderId,
            CorrelationId = correlationId
        };

        // A local function so every step log carries this call's correlation id without passing it
        // around.
        void Step(string step, string message) =>
            _log.LogInformation("[RecordNow {CorrelationId}] {Step}: {Message}",
                correlationId, step, message);
    }

    // ------------------------------------------------------------------
    // StopAsync
    // ------------------------------------------------------------------

    public async Task<StopResult> StopAsync(Guid sessionId, CancellationToken ct = default)
    {
        // Rejected without touching tracking or Panopto.
        if (sessionId == Guid.Empty)
        {
            // An unsuccessful result with no remote call made.
            return new StopResult
            {
                Success = false,
                Message = "No session id supplied.",
                SessionId = sessionId
            };
        }

        // The process id and host pair with the start log to show which process took the stop.
        _log.LogInformation("[RecordNow Stop] Request received: sessionId={SessionId} activeCount={Count} PID={PID} Host={Host}.", sessionId, _active.Count, Environment.ProcessId, Environment.MachineName);

        // Only sessions held in this process's `_active` can be stopped. A terminal session still
        // inside its grace period is found here as well.
        if (!_active.TryGetValue(sessionId, out var active))
        {
            // Lists the tracked keys to help diagnose a request that reached a process which never
            // started or reloaded the session.
            _log.LogWarning("[RecordNow Stop] Session {SessionId} NOT found in _active. Tracked sessions: [{Keys}]. PID={PID} Host={Host}.", sessionId, string.Join(", ", _active.Keys), Environment.ProcessId, Environment.MachineName);
            // Unknown sessions are reported back instead of being stopped blindly in Panopto.
            return new StopResult
            {
                Success = false,
                Message = "Session is not being tracked by this Capture Start instance.",
                SessionId = sessionId
            };
        }

        // Truncate end-time to NOW + 3 seconds.
        //
        // Clamp to at least 3 seconds after the recorded start time so a
        // stop-within-seconds-of-start never produces an inverted range.
        var now = _time.GetUtcNow().UtcDateTime;
        // Example: a stop at 10:05:00 sets the end to 10:05:03.
        var stopUtc = now.AddSeconds(3);
        // If the schedule has not started yet (within StartOffset), the end moves to 3 s after the
        // start instead, e.g. start 10:05:30 gives end 10:05:33.
        if (stopUtc <= active.StartTimeUtc)
            stopUtc = active.StartTimeUtc.AddSeconds(3);

        // Keeps the original start and changes only the end, so the recording is shortened rather
        // than moved.
        var result = await _recorders.UpdateRecordingTimeAsync(
                                    active.SessionId,
                                    active.StartTimeUtc,
                                    stopUtc,
                                    ct);

        // On failure the session stays tracked, so the client can retry the stop.
        if (!result.Success)
        {
            // The scheduler's log line is written with the session's own correlation id.
            _log.LogWarning(
                "[RecordNow {CorrelationId}] StopAsync: UpdateRecordingTimeAsync failed — {LogLine}",
                active.CorrelationId,
                result.LogLine);

            // The remote log line is passed to the client when there is one.
            return new StopResult
            {
                Success = false,
                Message = result.LogLine ?? "Unable to stop recording in Panopto.",
                SessionId = sessionId
            };
        }

        // Removed only after Panopto accepted the new end, then the tracker file is rewritten
        // without it.
        _active.TryRemove(sessionId, out _);
        // Rewrites the tracker file without the stopped session.
        SaveTrackerFile();

        // Logs the new end time.
        _log.LogInformation(
            "[RecordNow {CorrelationId}] StopAsync: session {SessionId} truncated to {StopUtc:O} and removed from tracking.",
            active.CorrelationId,
            sessionId,
            stopUtc);

        // Has no Actor, because the stop request carries no user identity.
        _audit.Record(new AuditEvent
        {
            Name = "Recording.Stopped",
            Class = TelemetryClass.WorkflowProgress,
            Target = sessionId.ToString(),
            Outcome = "Success",
            CorrelationId = active.CorrelationId,
        }
        .With("RecorderId", active.RecorderId.ToString())
        .With("RecorderName", active.RecorderName)
        .With("StoppedAtUtc", stopUtc.ToString("O")));

        // Returns the end time actually sent, which may be the start-clamped one.
        return new StopResult
        {
            Success = true,
            Message = "Recording stop requested successfully.",
            SessionId = sessionId,
            StoppedAtUtc = stopUtc
        };
    }

    // ------------------------------------------------------------------
    // GetStatusAsync
    // ------------------------------------------------------------------

    public async Task<StatusResult> GetStatusAsync(Guid sessionId, CancellationToken ct = default)
    {
        // An empty id is reported as Unknown without touching tracking.
        if (sessionId == Guid.Empty)
        {
            // Returns Unknown with a message.
            return new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Unknown,
                Message = "No session id supplied."
            };
        }

        // Drop terminal entries past their grace period before this poll.
        var now = _time.GetUtcNow().UtcDateTime;
        // Runs before the lookup, so a session past its grace period reads as untracked on this
        // very poll.
        SweepExpiredTerminal(now);

        // A session missing here was never started by this process, was stopped, or was forgotten
        // after its grace period.
        if (!_active.TryGetValue(sessionId, out var active))
        {
            // Logged at warning level with process details, as a hint when polls land on a
            // different process.
            _log.LogWarning("[RecordNow Status] Session {SessionId} not found in _active. Active count={Count}. PID={PID} Host={Host}.", sessionId, _active.Count, Environment.ProcessId, Environment.MachineName);
            // Returns an Unknown result.
            return Untracked(sessionId);
        }

        // Terminal once reached: the recording has finished, either Completed
        // or Failed. Report it for the grace period, then stop tracking the
        // session.
        if (active.TerminalState is { } terminal)
        {
            // A missing observation time counts as observed now, so such an entry is never
            // expired. Example: observed 11:00:00, polled 11:02:01, which is over 2 min, so it is
            // dropped.
            if (now - (active.TerminalObservedAtUtc ?? now) > TerminalGracePeriod)
            {
                // Also removes the entry here, because the sweep above may have run with the same
                // clock reading yet lost a race.
                _active.TryRemove(sessionId, out _);
                // Logs the removal.
                _log.LogInformation(
                    "[RecordNow {CorrelationId}] Terminal session {SessionId} grace elapsed; removed from tracking.",
                    active.CorrelationId, sessionId);
                // The client then sees Unknown, as for any untracked session.
                return Untracked(sessionId);
            }

            // Replays the stored outcome without asking the recorder again, so the answer stays
            // stable for the whole grace period.
            return BuildTerminalResult(sessionId, active, terminal);
        }

        // Before scheduled start the recorder is idle; report as Scheduled.
        // This is time-derived, not Panopto-derived.
        if (now < active.StartTimeUtc)
        {
            // No recorder call is made before the start time; Remaining counts down to the start,
            // not the end.
            return new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Scheduled,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = TimeSpan.Zero,
                Remaining = active.StartTimeUtc - now,
                Message = "Scheduled in Panopto, waiting for start time."
            };
        }

        // Looked up on every poll after the start, so the reported state follows the recorder
        // live.
        var recorder = _recorders.GetRemoteRecorderById(active.RecorderId);
        // Checked before the end-time branch, so a missing recorder reports Starting even after
        // the scheduled end, and the session is never stamped terminal while it stays missing.
        if (recorder is null)
        {
            // Recorder deleted out from under us. Return Starting so the UI
            // stays responsive.
            return new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Starting,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = active.EndTimeUtc > now ? active.EndTimeUtc - now : TimeSpan.Zero,
                Message = "Start time reached, waiting for recorder to come online."
            };
        }

        // Past scheduled end: map the recorder state to a terminal outcome.
        //   Recording / RemotePaused     → still Stopping
        //   Idle / Previewing            → Completed
        //   Faulted                      → Completed (logged)
        //   Disconnected / Blocked       → Failed
        //   anything else                → still Stopping
        if (now >= active.EndTimeUtc)
        {
            // Only this branch, together with the explicit cases, turns a session terminal. The
            // Recording and paused cases keep it non-terminal so later polls check again.
            switch (recorder.State)
            {
                // Still capturing past the end, so it is reported as finishing.
                case RemoteRecorderState.Recording:
                // Paused past the end is treated the same way.
                case RemoteRecorderState.RemotePaused:
                    // Elapsed is capped at the planned length and Remaining is zero, because the
                    // end has passed.
                    return new StatusResult
                    {
                        SessionId = sessionId,
                        State = RecordNowState.Stopping,
                        StartedAtUtc = active.StartTimeUtc,
                        ExpectedEndUtc = active.EndTimeUtc,
                        Elapsed = active.EndTimeUtc - active.StartTimeUtc,
                        Remaining = TimeSpan.Zero,
                        Message = "Recording is finishing."
                    };

                // Idle or previewing after the end means the capture has finished.
                case RemoteRecorderState.Idle:
                // Previewing is handled the same as idle.
                case RemoteRecorderState.Previewing:
                    // Stamped once as Completed.
                    return StampAndBuildTerminal(sessionId, active, RecordNowState.Completed, now);

                // Reported as Completed, not Failed; the warning log keeps the fault visible.
                case RemoteRecorderState.Faulted:
                    // A Faulted recorder at or after the scheduled end is logged
                    // and reported as Completed.
                    _log.LogWarning(
                        "[RecordNow {CorrelationId}] Session {SessionId} reached scheduled end with recorder " +
                        "Faulted (recorderId={RecorderId} expectedEnd={End:O} hasEverRecorded={HasRec}) " +
                        "— treating as Completed after fault indication.",
                        active.CorrelationId, sessionId, active.RecorderId,
                        active.EndTimeUtc, active.HasEverRecorded);
                    // Stamped once as Completed after the fault.
                    return StampAndBuildTerminal(sessionId, active, RecordNowState.Completed, now);

                // A recorder that is disconnected or blocked at the end is stamped Failed.
                case RemoteRecorderState.Disconnected:
                // Blocked is handled the same as disconnected.
                case RemoteRecorderState.RecorderBlocked:
                    // Stamped once as Failed.
                    return StampAndBuildTerminal(sessionId, active, RecordNowState.Failed, now);

                // Unknown states after the end keep polling as Stopping rather than guessing an
                // outcome.
                default:
                    // Reported as finishing.
                    return new StatusResult
                    {
                        SessionId = sessionId,
                        State = RecordNowState.Stopping,
                        StartedAtUtc = active.StartTimeUtc,
                        ExpectedEndUtc = active.EndTimeUtc,
                        Elapsed = active.EndTimeUtc - active.StartTimeUtc,
                        Remaining = TimeSpan.Zero,
                        Message = "Recording is finishing."
                    };
            }
        }

        // -------------------------------------------------------------- //
        // Inside [StartTimeUtc, EndTimeUtc).
        // -------------------------------------------------------------- //

        // Recording: remember that the recorder has recorded, then re-check
        // the timetable for late bookings.
        if (recorder.State == RemoteRecorderState.Recording)
        {
            // Only the first Recording poll writes the flag, so the tracker file is not rewritten
            // on every poll.
            if (!active.HasEverRecorded)
            {
                // The record is immutable, so the flag is stored by replacing the entry and
                // persisted, letting a later Faulted poll tell Recording from Starting after a
                // restart. A session stopped meanwhile is not tracked again.
                var polled = active;
                // This poll's response uses the flagged copy even if storing it fails below.
                active = active with { HasEverRecorded = true };
                // Succeeds only if the entry is still the snapshot read earlier, so a session
                // removed by a stop in the meantime is not added back.
                _active.TryUpdate(sessionId, active, polled);
                // Saves the flag so it survives a restart.
                SaveTrackerFile();
            }

            // Logs the recording state and whether a conflict has already truncated it.
            _log.LogInformation(
                "[RecordNow {CorrelationId}] Poll {SessionId}: recorder is Recording. TruncatedForConflict={Truncated} RoomCode='{RoomCode}'",
                active.CorrelationId, sessionId, active.TruncatedForConflict, active.RoomCode);

            // Starts from the tracked end and warning; the recheck below may replace both.
            var endUtc = active.EndTimeUtc;
            // A warning already stored is replayed on every later poll.
            var conflictWarning = active.TruncatedForConflict ? active.ConflictWarning : null;

            // Check timetable for new bookings only if we haven't already truncated.
            if (!active.TruncatedForConflict && !string.IsNullOrEmpty(active.RoomCode))
            {
                // Returns the current end with no warning when nothing blocking is found or the
                // update fails.
                var result = await TryTruncateForConflictAsync(active, now, ct);
                // Takes the possibly shortened end from the recheck.
                endUtc = result.EndUtc;
                // Takes any new warning from the recheck.
                conflictWarning = result.ConflictWarning;
            }
            else if (!active.TruncatedForConflict)
            {
                // Without a room code the timetable cannot be queried, so this warning repeats on
                // every Recording poll.
                _log.LogWarning(
                    "[RecordNow {CorrelationId}] Poll {SessionId}: skipping conflict recheck — RoomCode is empty.",
                    active.CorrelationId, sessionId);
            }

            // When there is a conflict warning it replaces the default message, so the user sees
            // why the end moved.
            return new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Recording,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = endUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = endUtc > now ? endUtc - now : TimeSpan.Zero,
                ConflictWarning = conflictWarning,
                Message = conflictWarning ?? "Recorder is recording.",
            };
        }

        // A Faulted state before the scheduled end is treated as non-terminal,
        // so recording control remains available.
        if (recorder.State == RemoteRecorderState.Faulted)
        {
            // The log records whether the session ever recorded, which decides the state reported
            // below.
            _log.LogWarning(
                "[RecordNow {CorrelationId}] Poll {SessionId}: recorder reported Faulted before scheduled "
              + "end (recorderId={RecorderId} hasEverRecorded={HasRec} expectedEnd={End:O}) — treated as "
              + "NON-TERMINAL ({Classification}); recording control remains available.",
                active.CorrelationId, sessionId, active.RecorderId, active.HasEverRecorded,
                active.EndTimeUtc, active.HasEverRecorded ? "Recording" : "Starting");

            // A session that has recorded before keeps showing Recording; one that never has shows
            // Starting. Neither is stamped terminal.
            return new StatusResult
            {
                SessionId = sessionId,
                State = active.HasEverRecorded ? RecordNowState.Recording : RecordNowState.Starting,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = active.EndTimeUtc > now ? active.EndTimeUtc - now : TimeSpan.Zero,
                Message = "Recorder status issue detected; recording control remains available."
            };
        }

        // States not handled above, inside the window.
        return recorder.State switch
        {
            RemoteRecorderState.Previewing => new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Starting,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = active.EndTimeUtc > now ? active.EndTimeUtc - now : TimeSpan.Zero,
                Message = "Recorder is previewing / preparing."
            },
            RemoteRecorderState.RemotePaused => new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Starting,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = active.EndTimeUtc > now ? active.EndTimeUtc - now : TimeSpan.Zero,
                Message = "Recorder is paused during startup."
            },
            RemoteRecorderState.Disconnected => new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Failed,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Message = "Recorder is disconnected."
            },
            RemoteRecorderState.RecorderBlocked => new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Failed,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Message = "Recorder is blocked."
            },
            _ => new StatusResult
            {
                SessionId = sessionId,
                State = RecordNowState.Starting,
                StartedAtUtc = active.StartTimeUtc,
                ExpectedEndUtc = active.EndTimeUtc,
                Elapsed = now - active.StartTimeUtc,
                Remaining = active.EndTimeUtc > now ? active.EndTimeUtc - now : TimeSpan.Zero,
                Message = $"Recorder state is {recorder.State}, waiting for recording to begin."
            }
        };
    }

    /// <summary>
    ///   The recorder a tracked session is running on, for endpoints (such as Pause)
    ///   that must act on a session the dashboard knows but which arrived over a path
    ///   where the client did not hold the recorder selected.
    /// </summary>
    public Guid? GetTrackedRecorderId(Guid sessionId) =>
        _active.TryGetValue(sessionId, out var active) ? active.RecorderId : null;

    /// <summary>
    /// Shared by every "not tracked" path, so clients see one consistent Unknown shape.
    /// </summary>
    private static StatusResult Untracked(Guid sessionId) => new()
    {
        SessionId = sessionId,
        State = RecordNowState.Unknown,
        Message = "Session is not being tracked by this Capture Start instance."
    };

    /// <summary>
    ///   Record the terminal outcome the first time it is reached, so the session
    ///   remains reportable across the grace window.
    /// </summary>
    private StatusResult StampAndBuildTerminal(
        Guid sessionId,
        ActiveRecording active,
        RecordNowState terminal,
        DateTime now)
    {
        // Re-reads the stored entry instead of using `active`, so fields written by other polls,
        // such as a truncated end, are kept in the stamp.
        if (_active.TryGetValue(sessionId, out var stored))
        {
            // Only the first observation is stamped; later polls keep the original time, so the 2
            // min grace runs from when the outcome was first seen.
            if (stored.TerminalState is null)
            {
                // The observation time is the basis of the grace expiry in GetStatusAsync and
                // SweepExpiredTerminal.
                _active[sessionId] = stored with
                {
                    TerminalState = terminal,
                    TerminalObservedAtUtc = now,
                };
                // The saved file leaves out terminal sessions, so this save drops the finished
                // session from disk.
                SaveTrackerFile();
                // Logs the terminal state and the grace period it will be kept for.
                _log.LogInformation(
                    "[RecordNow {CorrelationId}] Session {SessionId} reached terminal state {Terminal} at scheduled end {End:O}; retained for {Grace} grace replay.",
                    active.CorrelationId, sessionId, terminal, active.EndTimeUtc, TerminalGracePeriod);
            }
        }

        // Built even when the entry has vanished meanwhile, so this poll still gets an answer.
        return BuildTerminalResult(sessionId, active, terminal);
    }

    /// <summary>
    /// Elapsed is always the full planned length, whatever the outcome. Every terminal state other
    /// than Completed gets the fault message.
    /// </summary>
    private static StatusResult BuildTerminalResult(
        Guid sessionId,
        ActiveRecording active,
        RecordNowState terminal) => new()
    {
        SessionId = sessionId,
        State = terminal,
        StartedAtUtc = active.StartTimeUtc,
        ExpectedEndUtc = active.EndTimeUtc,
        Elapsed = active.EndTimeUtc - active.StartTimeUtc,
        Remaining = TimeSpan.Zero,
        Message = terminal == RecordNowState.Completed
            ? "Recording completed."
            : "Recording ended in a recorder fault state.",
    };

    /// <summary>
    ///   Remove terminal sessions whose grace period has passed without anyone
    ///   polling them.
    /// </summary>
    private void SweepExpiredTerminal(DateTime now)
    {
        // ConcurrentDictionary allows removal while enumerating, so expired entries can be dropped
        // inside the loop.
        foreach (var (sessionId, active) in _active)
        {
            // The same rule as in GetStatusAsync: a missing observation time never expires.
            if (active.TerminalState is not null
                && now - (active.TerminalObservedAtUtc ?? now) > TerminalGracePeriod)
            {
                // TryRemove tolerates a concurrent poll having already removed the entry.
                _active.TryRemove(sessionId, out _);
                // Logs the swept session.
                _log.LogInformation(
                    "[RecordNow {CorrelationId}] Sweeping expired terminal session {SessionId}.",
                    active.CorrelationId, active.SessionId);
            }
        }
    }

    // ------------------------------------------------------------------
    // GetActiveForRecorderAsync — continuity after a page reload
    // ------------------------------------------------------------------

    /// <summary>
    ///   Report a lesson still running on the named recorder, so a reloaded view
    ///   that does not know the session id can be returned to it.
    ///
    ///   "Running" is a tracked, non-terminal session inside its scheduled window
    ///   whose recorder reports Recording. A Faulted recorder is not running.
    /// </summary>
    public Task<ActiveRecordingResult> GetActiveForRecorderAsync(
        Guid recorderId,
        CancellationToken ct = default)
    {
        // An empty recorder id can never match a tracked session.
        if (recorderId == Guid.Empty)
            return Task.FromResult(ActiveRecordingResult.None);

        // Read once for the whole filter.
        var now = _time.GetUtcNow().UtcDateTime;
        // Only the end is compared, so a session whose start is still ahead also qualifies. The
        // recorder state check below decides. The most recently started match wins.
        var session = _active.Values
            .Where(a => a.RecorderId == recorderId && now < a.EndTimeUtc && a.TerminalState is null)
            .OrderByDescending(a => a.StartTimeUtc)
            .FirstOrDefault();

        // Nothing tracked for this recorder.
        if (session is null)
            return Task.FromResult(ActiveRecordingResult.None);

        // Read live each time; a tracked session is not enough on its own.
        var recorder = _recorders.GetRemoteRecorderById(recorderId);
        // A missing recorder or any state other than Recording, Faulted included, yields None.
        if (recorder is not { State: RemoteRecorderState.Recording })
        {
            // Logs why nothing was restored.
            _log.LogInformation(
                "[RecordNow] Active check: recorder {RecorderId} state={State}; nothing live to restore.",
                recorderId, recorder?.State.ToString() ?? "missing");
            // Returns None.
            return Task.FromResult(ActiveRecordingResult.None);
        }

        // Logs the restored session.
        _log.LogInformation(
            "[RecordNow {CorrelationId}] Active check: restoring session {SessionId} on recorder {RecorderId}.",
            session.CorrelationId, session.SessionId, recorderId);

        // Pause is offered only when enabled in options.
        return Task.FromResult(new ActiveRecordingResult
        {
            HasActiveRecording = true,
            SessionId = session.SessionId,
            SessionName = session.SessionName,
            RecorderId = session.RecorderId,
            RoomName = session.RoomCode,
            StartTimeUtc = session.StartTimeUtc,
            ScheduledEndTimeUtc = session.EndTimeUtc,
            State = RecordNowState.Recording.ToString(),
            CanStop = true,
            CanPause = _options.EnablePauseResume,
        });
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    /// <summary>
    ///   UK local time, looked up by its Windows id or its IANA id, whichever the
    ///   host knows; UTC when neither is known.
    /// </summary>
    private static TimeZoneInfo ResolveUkTimeZone()
    {
        // Tries the Windows id first and then the IANA id, since hosts know one or the other.
        foreach (var id in new[] { "GMT Standard Time", "Europe/London" })
        {
            try
            {
                // Throws TimeZoneNotFoundException or InvalidTimeZoneException when the id is
                // unknown or corrupt; either is caught below.
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch
            {
                // Not present on this host's zone database — try the next id.
            }
        }

        // Neither id is known on this host: fall back to UTC rather than
        // failing the whole service over a display-only conversion.
        return TimeZoneInfo.Utc;
    }

    /// <summary>
    /// Resolved once, when the type is first used, and shared by every warning message.
    /// </summary>
    private static readonly TimeZoneInfo _ukTime = ResolveUkTimeZone();

    /// <summary>Format a UTC timestamp as local HH:mm for operator-facing copy.</summary>
    private static string FormatLocalTime(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(utc, _ukTime).ToString("HH:mm");

    /// <summary>
    ///   True when a Timetable event's recording provision means it should
    ///   truncate the current Panopto schedule.
    /// </summary>
    private static bool IsBlockingLateBooking(Zallevia.Timetable.Service.Domain.TimetableEvent e) =>
        e.RecordingProvision
            is Zallevia.Timetable.Service.Domain.RecordingProvision.RootVideo
            or Zallevia.Timetable.Service.Domain.RecordingProvision.Lesson
            or Zallevia.Timetable.Service.Domain.RecordingProvision.Both;

    /// <summary>
    ///   Re-check the timetable from now until the recording's current end.
    ///   If a booking appears that starts before that end, truncate the
    ///   Panopto recording so it finishes before the conflicting booking.
    ///
    ///   Called on every Recording-state poll, but short-circuits via
    ///   ActiveRecording.TruncatedForConflict once a conflict has been handled.
    /// </summary>
    private async Task<(DateTime EndUtc, string? ConflictWarning)> TryTruncateForConflictAsync(
        ActiveRecording active,
        DateTime now,
        CancellationToken ct)
    {
        // The window runs from now to the current planned end.
        _log.LogInformation(
            "[RecordNow {CorrelationId}] Conflict recheck: room='{RoomCode}' window=[{From:O} → {To:O}]",
            active.CorrelationId, active.RoomCode, now, active.EndTimeUtc);

        IReadOnlyList<Zallevia.Timetable.Service.Domain.TimetableEvent> liveEvents;
        // Any timetable failure leaves the session untruncated and unflagged, so the next
        // Recording poll tries again.
        try
        {
            // Queried by room code, which is why an empty code skips the recheck.
            liveEvents = await _timetable.GetEventsForRoomAsync(
                active.RoomCode, now, active.EndTimeUtc, ct);
        }
        catch (Exception ex)
        {
            // Logged as a warning.
            _log.LogWarning(ex,
                "[RecordNow {CorrelationId}] Timetable recheck failed — will retry next poll",
                active.CorrelationId);
            // No warning is shown for a failed lookup.
            return (active.EndTimeUtc, null);
        }

        // Every returned event is logged with its blocking verdict, for diagnosing unexpected
        // truncations.
        _log.LogInformation(
            "[RecordNow {CorrelationId}] Timetable returned {Count} event(s) for room '{RoomCode}'.",
            active.CorrelationId, liveEvents.Count, active.RoomCode);
        foreach (var e in liveEvents)
        {
            // Shows whether each event counts as blocking.
            _log.LogInformation(
                "[RecordNow {CorrelationId}] Event: '{Name}' {Start:O}→{End:O} provision={Provision} isBlocking={Blocking}",
                active.CorrelationId, e.ActivityName, e.StartUtc, e.EndUtc, e.RecordingProvision, IsBlockingLateBooking(e));
        }

        // Strict bounds: an event already running at `now` or starting exactly at the planned end
        // never triggers truncation.
        var afterNow = liveEvents
            .Where(e => e.StartUtc > now && e.StartUtc < active.EndTimeUtc)
            .ToList();

        // Events with other recording provisions are logged at debug level and ignored.
        foreach (var e in afterNow.Where(e => !IsBlockingLateBooking(e)))
        {
            _log.LogDebug(
                "[RecordNow {CorrelationId}] Timetable event '{Event}' (provision={Provision}) is not blocking — ignored for late-booking truncation.",
                active.CorrelationId, e.ActivityName, e.RecordingProvision);
        }

        // The earliest blocking booking sets the new end.
        var conflict = afterNow
            .Where(IsBlockingLateBooking)
            .OrderBy(e => e.StartUtc)
            .FirstOrDefault();

        // No blocking booking was found in the window.
        if (conflict is null)
        {
            // Logs that the recording continues.
            _log.LogInformation(
                "[RecordNow {CorrelationId}] No blocking conflict found in window — recording continues untruncated.",
                active.CorrelationId);
            // The flag stays false, so the recheck runs again on the next Recording poll.
            return (active.EndTimeUtc, null);
        }

        // Time left until the conflicting booking starts.
        var remaining = conflict.StartUtc - now;
        // Example with a 5 min buffer at 10:40: a booking at 10:50 gives an end of 10:45, while
        // one at 10:43 (3 min away, within the buffer) ends the recording at 10:40:03.
        var newEnd = remaining <= _options.PreBookingBuffer
            ? now.AddSeconds(3)
            : conflict.StartUtc - _options.PreBookingBuffer;

        // No shortening is needed; the session stays unflagged and is rechecked on later polls.
        if (newEnd >= active.EndTimeUtc)
            return (active.EndTimeUtc, null);

        // Logs the conflicting event and the old and new end times.
        _log.LogWarning(
            "[RecordNow {CorrelationId}] Blocking conflict: '{Conflict}' (provision={Provision}) at {ConflictStart:O}. Truncating from {OldEnd:O} to {NewEnd:O}.",
            active.CorrelationId,
            conflict.ActivityName,
            conflict.RecordingProvision,
            conflict.StartUtc,
            active.EndTimeUtc,
            newEnd);

        // Keeps the original start and changes only the end.
        var result = await _recorders.UpdateRecordingTimeAsync(
            active.SessionId, active.StartTimeUtc, newEnd, ct);

        // A refused update leaves the tracked end and flag unchanged, so the next poll retries.
        if (!result.Success)
        {
            // Logs the failure.
            _log.LogWarning(
                "[RecordNow {CorrelationId}] Panopto truncation call failed: {LogLine} — will retry next poll",
                active.CorrelationId, result.LogLine);
            // No warning is returned for a failed update.
            return (active.EndTimeUtc, null);
        }

        // Shown in UK local time, or UTC when no UK zone is known on the host.
        var conflictLocal = FormatLocalTime(conflict.StartUtc);
        // The new end, in the same local time.
        var newEndLocal = FormatLocalTime(newEnd);

        // The same text is stored on the session and replayed on later polls.
        var warning =
            $"A new room booking has appeared for this room. " +
            $"This recording has been shortened so that it ends before " +
            $"\"{conflict.ActivityName}\" starts at {conflictLocal}. " +
            $"The recording will now end at {newEndLocal}.";

        // Replaces the record only while it is still the snapshot passed in, so a session stopped
        // or changed between that read and this write is not tracked again or overwritten;
        // EndTimeUtc and TruncatedForConflict are written together so later polls skip the
        // recheck and report the shortened end.
        _active.TryUpdate(active.SessionId, active with
        {
            EndTimeUtc = newEnd,
            TruncatedForConflict = true,
            ConflictWarning = warning
        }, active);
        // Saved whether or not the update above applied; it writes whatever `_active` now holds.
        SaveTrackerFile();

        // Returns the new end even if the stored update lost a race, so this poll reports what
        // Panopto was told.
        return (newEnd, warning);
    }

    /// <summary>
    /// Builds the session title from a custom title, or from the room, the UTC start and the user.
    /// </summary>
    private static string BuildTitle(StartCommand command, DateTime startUtc, string room)
    {
        // A non-blank custom title wins outright and is only trimmed.
        if (!string.IsNullOrWhiteSpace(command.CustomTitle))
        {
            // Returns the trimmed custom title.
            return command.CustomTitle.Trim();
        }

        // DisplayName is preferred and UserId is the fallback; both may be blank.
        var who    = string.IsNullOrWhiteSpace(command.DisplayName) ? command.UserId : command.DisplayName;
        // A blank room adds no suffix, avoiding a double space.
        var suffix = string.IsNullOrWhiteSpace(room) ? "" : " " + room.Trim();

        // The timestamp is formatted from the UTC value, so it is UTC, not local time. The shape
        // is "Ad-hoc recording B12 yyyy-MM-dd HH:mm (name)", and the parentheses are left off when
        // no user is known.
        return string.IsNullOrWhiteSpace(who)
            ? $"Ad-hoc recording{suffix} {startUtc:yyyy-MM-dd HH:mm}"
            : $"Ad-hoc recording{suffix} {startUtc:yyyy-MM-dd HH:mm} ({who})";
    }

    // ------------------------------------------------------------------
    // Tracked session
    // ------------------------------------------------------------------

    private sealed record ActiveRecording(
        Guid SessionId,
        Guid RecorderId,
        DateTime StartTimeUtc,
        DateTime EndTimeUtc,
        string RecorderName,
        string CorrelationId,
        string RoomCode,
        bool TruncatedForConflict = false,
        string? ConflictWarning = null,
        string SessionName = "",
        RecordNowState? TerminalState = null,
        DateTime? TerminalObservedAtUtc = null,
        bool HasEverRecorded = false);
}
