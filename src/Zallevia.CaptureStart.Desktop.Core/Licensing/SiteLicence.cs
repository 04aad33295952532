/*
 * Decides whether this desktop may start a recording, and tracks each allowed one until it ends.
 * All state sits in one LicenceStateData, which is loaded at construction and saved through the
 * store after each change made under _gate. A start runs BeginStartAsync, then StartedAsync or
 * StartFailedAsync, then StoppedAsync. Each of these queues owed calls in the Owed list rather
 * than calling the service, and FlushAsync sends them under a one-slot semaphore. With
 * unconfigured settings the client is null: only the trial clock applies and nothing is sent.
 */
using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

// ----------------------------------------------------------------
// The licence, seen from the desktop.
//
// Every call the licence service is owed goes into a small journal
// that is saved, and is replayed in order until the service has
// answered each one. While the service cannot be reached, the
// offline token it last granted decides whether a recording may
// start.
// ----------------------------------------------------------------

public sealed record LicenceStartRequest(string SiteHost, string? RecorderId, string RecorderName,
    string? PanoptoUserId, DateTime PlannedEndUtc);

/// <summary>
/// Ticket is set only when an open recording is being tracked for the start; a trial-only allow
/// carries none, so the later Started and StartFailed calls do nothing for it.
/// </summary>
public sealed record LicenceDecision(bool Allowed, string? Message, Guid? Ticket)
{
    public static LicenceDecision Allow(Guid? ticket) => new(true, null, ticket);
    public static LicenceDecision Refuse(string? message) => new(false, message, null);
}

public sealed class SiteLicence : ILicence
{
    /// <summary>
    /// TrialEndedWords is added after any words the service gave when it refuses the key outside
    /// the trial. OfflineWords and RefusedWords are the fallbacks for an unreachable service and
    /// for a refusal that came with no message.
    /// </summary>
    public const string TrialEndedWords = "The Capture Start trial on this PC has ended. Please contact your IT team to licence it.";
    public const string OfflineWords = "Capture Start can't reach the Zallevia licence service, and this PC can't record without it. Please check the network connection, or contact your IT team.";
    public const string RefusedWords = "Recording isn't available here. Please contact your IT team.";
    public const string EndedLine = "Licence ended: you can't start a recording here. Booked recordings still run. Ask your Pulse administrator to renew.";
    public const string PanelWords = "Capture Start is licensed through your institution's Pulse account. You do not need a key. If you see 'Trial', your IT team can add Capture Start in Pulse Complete.";

    // How long past its planned end an open recording is kept
    // before it is written off.
    public static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(15);

    private readonly LicenceSettings _settings;
    private readonly LicenceClient? _client;
    private readonly LicenceStateStore _store;
    private readonly TimeProvider _clock;
    private readonly ILogger _log;
    private readonly string _appVersion;
    /// <summary>
    /// The one mutable copy of the saved state; each change is followed by _store.Save so the
    /// journal and open recordings survive a restart.
    /// </summary>
    private readonly LicenceStateData _state;
    /// <summary>
    /// Guards _state and every save of it; it is held only for short synchronous work, never across
    /// an await.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets one FlushAsync at a time walk the journal, so a background flush and a foreground one
    /// cannot send the same owed call twice.
    /// </summary>
    private readonly SemaphoreSlim _flushing = new(1, 1);

    // The last flush started in the background.
    internal Task BackgroundSend { get; private set; } = Task.CompletedTask;

    public SiteLicence(LicenceSettings settings, LicenceClient client, LicenceStateStore store,
        TimeProvider clock, ILogger log, string appVersion)
    {
        _settings = settings;
        // A null client is what every method checks to fall back to trial-only behaviour.
        _client = settings.IsConfigured ? client : null;
        _store = store;
        _clock = clock;
        _log = log;
        _appVersion = appVersion;
        _state = store.Load();

        // The trial starts the first time the licence is loaded
        // on this machine.
        if (_state.TrialStartedUtc is null)
        {
            _state.TrialStartedUtc = Now;
            _store.Save(_state);
        }
    }

    public event EventHandler? Changed;

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    // One line: what the licence is doing, in words. Read under
    // the same lock the journal uses.
    public string StatusLine { get { lock (_gate) return Describe(Now); } }

    /// <summary>
    /// Precedence is: no client, then a refused key, then an unreachable last call, then the last
    /// status. For example, offline with the last answer 36 hours ago, DaysSince floors 1.5 to 1
    /// and gives "Offline: licence checked 1 day ago".
    /// </summary>
    private string Describe(DateTime now)
    {
        if (_client is null)
        {
            var left = TrialLeft(now);
            return left > 0 ? $"Not licensed yet · Trial: {Days(left)} left" : "Not licensed yet · Trial ended";
        }
        if (_state.KeyRefused)
        {
            var left = TrialLeft(now);
            return left > 0 ? $"Site key not accepted · Trial: {Days(left)} left" : "Site key not accepted";
        }
        if (_state.LastCallUnreachable)
            return _state.LastAnsweredUtc is { } seen ? $"Offline: licence checked {Days(DaysSince(seen, now))} ago" : "Offline: licence check needed";

        return _state.LastStatus switch
        {
            null => "Checking licence",
            { State: ServerLicenceState.Grace } => "Licence in grace period",
            { State: ServerLicenceState.Ended } => EndedLine,
            { State: ServerLicenceState.Active, IsTrial: true, EndsUtc: { } ends } => $"Trial: {Days(DaysUntil(ends, now))} left",
            { State: ServerLicenceState.Active, Institution: { } who } when !string.IsNullOrWhiteSpace(who) => $"Licensed to {who.Trim()}",
            { State: ServerLicenceState.Active } => "Licensed",
            _ => "Not licensed",
        };
    }

    private static string Days(int n) => n == 1 ? "1 day" : $"{n} days";
    /// <summary>
    /// DaysUntil rounds up and DaysSince rounds down, both clamped at zero: 2.1 days to go shows 3
    /// days, and a past end shows 0.
    /// </summary>
    private static int DaysUntil(DateTime end, DateTime now) => Math.Max(0, (int)Math.Ceiling((end - now).TotalDays));
    private static int DaysSince(DateTime then, DateTime now) => Math.Max(0, (int)Math.Floor((now - then).TotalDays));
    /// <summary>
    /// A missing start date counts as now, giving the full TrialDays. With 14 days and a start 13.5
    /// days ago, the ceiling of 0.5 leaves 1 day.
    /// </summary>
    private int TrialLeft(DateTime now) => DaysUntil((_state.TrialStartedUtc ?? now).AddDays(_settings.TrialDays), now);
    /// <summary>
    /// Strictly greater, so at the exact end instant the trial is over.
    /// </summary>
    private bool InTrial(DateTime now) => (_state.TrialStartedUtc ?? now).AddDays(_settings.TrialDays) > now;

    // One check. The journal is flushed first so the answer is
    // current.
    public async Task RefreshAsync(string? recorderId, string recorderName, CancellationToken ct = default)
    {
        // Listeners are still told, so the trial countdown redraws.
        if (_client is null) { RaiseChanged(); return; }
        await FlushAsync(ct).ConfigureAwait(false);

        var result = await _client.StatusAsync(recorderId, recorderName, _appVersion, ct).ConfigureAwait(false);
        lock (_gate)
        {
            switch (result.Outcome)
            {
                // Only a Done with a body is used. The offline token is overwritten with whatever
                // the status carries, unlike the reserve path, which updates it only when a value
                // is present.
                case CallOutcome.Done when result.Value is not null:
                    Answered();
                    _state.LastStatus = result.Value;
                    _state.OfflineAllowedUntilUtc = result.Value.OfflineAllowedUntilUtc;
                    break;
                // The service did answer, so the offline flag is cleared, but LastAnsweredUtc is
                // not moved.
                case CallOutcome.Unauthorized:
                    _state.KeyRefused = true;
                    _state.LastCallUnreachable = false;
                    break;
                // The last status and offline token are kept, and Describe then shows the offline
                // line.
                case CallOutcome.Unreachable:
                    _state.LastCallUnreachable = true;
                    break;
                // Done without a body: no facts to record, and the
                // earlier ones stand.
            }
            _store.Save(_state);
        }
        _log.LogInformation("Licence check: {Outcome}.", result.Outcome);
        RaiseChanged();
    }

    // Decides whether a recording may start, before Panopto's
    // Start. Online the service reserves a slot; offline the
    // token it last granted decides.
    public async Task<LicenceDecision> BeginStartAsync(LicenceStartRequest r, CancellationToken ct = default)
    {
        if (_client is null)
        {
            lock (_gate) return InTrial(Now) ? LicenceDecision.Allow(default(Guid?)) : LicenceDecision.Refuse(TrialEndedWords);
        }
        // Owed releases reach the service before a new slot is asked for.
        await FlushAsync(ct).ConfigureAwait(false);

        // The locally made ticket is saved as an Asking open recording before the network call. If
        // the process stops mid-call, ExpireOpen later writes it off with a Cancelled release.
        var ticket = Guid.NewGuid();
        var open = new OpenRecording
        {
            Ticket = ticket, Kind = OpenKind.Asking,
            SiteHost = r.SiteHost, RecorderId = r.RecorderId, RecorderName = r.RecorderName,
            PanoptoUserId = r.PanoptoUserId, StartedUtc = Now, PlannedEndUtc = r.PlannedEndUtc,
        };
        lock (_gate) { _state.Open.Add(open); _store.Save(_state); }

        var result = await _client.ReserveAsync(
            ticket, r.SiteHost, r.RecorderId, r.RecorderName, r.PlannedEndUtc, r.PanoptoUserId, _appVersion, ct).ConfigureAwait(false);

        LicenceDecision decision;
        lock (_gate)
        {
            var now2 = Now;
            switch (result.Outcome)
            {
                // The service's slot id names the allocation from here on, falling back to the
                // ticket. The offline token changes only when the grant carries one.
                case CallOutcome.Done when result.Value is { Granted: true } g:
                    Answered();
                    open.Kind = OpenKind.Granted;
                    open.SlotId = g.SlotId ?? ticket;
                    if (g.OfflineAllowedUntilUtc is { } grant) _state.OfflineAllowedUntilUtc = grant;
                    decision = LicenceDecision.Allow(ticket);
                    break;
                // Nothing is owed for a refused key. The trial alone decides, and an allow carries
                // no ticket, so the recording is not tracked.
                case CallOutcome.Unauthorized:
                    _state.Open.Remove(open);
                    _state.KeyRefused = true;
                    _state.LastCallUnreachable = false;
                    decision = InTrial(now2)
                        ? LicenceDecision.Allow(default(Guid?))
                        : LicenceDecision.Refuse((string.IsNullOrWhiteSpace(result.Words) ? TrialEndedWords : result.Words + " " + TrialEndedWords));
                    break;
                // A token still in the future, for example two hours ahead, lets the recording run
                // as Offline under the ticket. Otherwise a Cancelled release for the ticket is
                // queued, whatever the service did with the unanswered reserve.
                case CallOutcome.Unreachable:
                    _state.LastCallUnreachable = true;
                    if (_state.OfflineAllowedUntilUtc is { } token && token > now2)
                    {
                        open.Kind = OpenKind.Offline;
                        decision = LicenceDecision.Allow(ticket);
                    }
                    else
                    {
                        _state.Open.Remove(open);
                        Owe(new OwedCall { Kind = OwedKind.Release, SlotId = ticket, Reason = "Cancelled" });
                        decision = LicenceDecision.Refuse(OfflineWords);
                    }
                    break;
                // Any other outcome counts as an answer. The refusal text comes from the body's
                // message, then the result's words, then RefusedWords.
                default: // Done without a grant, or a client fault
                    _state.Open.Remove(open);
                    Answered();
                    if (result.Value?.OfflineAllowedUntilUtc is { } denyGrant) _state.OfflineAllowedUntilUtc = denyGrant;
                    var words = result.Value?.Message ?? result.Words;
                    decision = LicenceDecision.Refuse(string.IsNullOrWhiteSpace(words) ? RefusedWords : words);
                    break;
            }
            _store.Save(_state);
        }
        _log.LogInformation("Licence for a start: {Outcome}, allowed {Allowed}.", result.Outcome, decision.Allowed);
        RaiseChanged();
        return decision;
    }

    // Recording has begun - the Panopto session is known. Queue
    // the attach (and the planned end, if it moved). Returns
    // before the network: the lock is never awaited across an
    // HTTP call.
    public Task StartedAsync(LicenceDecision decision, Guid sessionId, DateTime? endUtc, CancellationToken ct = default)
    {
        if (decision.Ticket is not { } ticket) return Task.CompletedTask;
        lock (_gate)
        {
            var open = _state.Open.FirstOrDefault(o => o.Ticket == ticket);
            if (open is null) return Task.CompletedTask;
            open.SessionId = sessionId;
            // Either direction counts, once the difference is at least a minute. With a planned
            // end of 10:00, a new end of 10:00:30 is ignored, while 09:55 or 10:05 moves the plan.
            var extended = endUtc is { } end && Math.Abs((end - open.PlannedEndUtc).TotalMinutes) >= 1;
            if (extended) open.PlannedEndUtc = endUtc!.Value;
            // A cloud allocation is named by the service's slot id,
            // not by our ticket.
            if (open.Kind == OpenKind.Granted && open.SlotId is { } slot)
            {
                Owe(new OwedCall { Kind = OwedKind.Attach, SlotId = slot, SessionId = sessionId });
                if (extended) Owe(new OwedCall { Kind = OwedKind.Extend, SlotId = slot, PlannedEndUtc = open.PlannedEndUtc });
            }
            _store.Save(_state);
        }
        // Returns at once; the send runs on the thread pool.
        SendInBackground();
        return Task.CompletedTask;
    }

    // The start did not become a recording. Release what was
    // reserved for it.
    public Task StartFailedAsync(LicenceDecision decision, CancellationToken ct = default)
    {
        if (decision.Ticket is not { } ticket) return Task.CompletedTask;
        lock (_gate)
        {
            var open = _state.Open.FirstOrDefault(o => o.Ticket == ticket);
            // Missing when the recording was already written off by ExpireOpen, so nothing is owed
            // twice.
            if (open is null) return Task.CompletedTask;
            _state.Open.Remove(open);
            // A granted slot is released as PanoptoRefused under its slot id. Asking or Offline
            // ones are released as Cancelled under the ticket, and an Offline one sends no offline
            // report.
            Owe(open.Kind switch
            {
                OpenKind.Granted => new OwedCall { Kind = OwedKind.Release, SlotId = open.SlotId ?? ticket, Reason = "PanoptoRefused" },
                _ => new OwedCall { Kind = OwedKind.Release, SlotId = ticket, Reason = "Cancelled" },
            });
            _store.Save(_state);
        }
        SendInBackground();
        return Task.CompletedTask;
    }

    // Recording has ended. Release whatever was reserved, and
    // report it when this machine ran without the service's answer.
    public Task StoppedAsync(Guid sessionId, CancellationToken ct = default)
    {
        lock (_gate)
        {
            // Matched by session, so a recording whose StartedAsync never ran cannot be found
            // here; it stays open until ExpireOpen removes it.
            var open = _state.Open.FirstOrDefault(o => o.SessionId == sessionId);
            if (open is null) return Task.CompletedTask;
            _state.Open.Remove(open);
            Close(open, Now, "Stopped");
            _store.Save(_state);
        }
        SendInBackground();
        return Task.CompletedTask;
    }

    // Queues what a closed recording owes the service. Called
    // under the lock.
    private void Close(OpenRecording open, DateTime endedUtc, string reason)
    {
        // Granted queues one release by slot id. Offline queues a release and then an offline
        // report, in that order. Asking is always released as Cancelled, whatever reason was
        // passed.
        switch (open.Kind)
        {
            case OpenKind.Granted:
                Owe(new OwedCall { Kind = OwedKind.Release, SlotId = open.SlotId ?? open.Ticket, Reason = reason });
                break;
            case OpenKind.Offline:
                Owe(new OwedCall { Kind = OwedKind.Release, SlotId = open.Ticket, Reason = reason });
                Owe(new OwedCall { Kind = OwedKind.Offline, SlotId = open.Ticket, Report = new OfflineReport(
                    open.Ticket.ToString(), open.SiteHost, open.RecorderId, open.RecorderName,
                    open.SessionId, open.PanoptoUserId, open.StartedUtc, endedUtc < open.StartedUtc ? open.StartedUtc : endedUtc) });
                break;
            default:
                Owe(new OwedCall { Kind = OwedKind.Release, SlotId = open.Ticket, Reason = "Cancelled" });
                break;
        }
    }

    /// <summary>
    /// Appending keeps replay in queue order. The caller holds _gate and saves afterwards.
    /// </summary>
    private void Owe(OwedCall call)
    {
        call.QueuedUtc = Now;
        _state.Owed.Add(call);
    }

    /// <summary>
    /// With the 15-minute margin, a recording planned to end at 10:00 is written off by a flush
    /// after 10:15. ToList copies the matches, so removing them inside the loop is allowed.
    /// </summary>
    private void ExpireOpen(DateTime now)
    {
        foreach (var open in _state.Open.Where(o => o.PlannedEndUtc + ExpiryMargin < now).ToList())
        {
            _state.Open.Remove(open);
            // A Granted one is dropped with nothing queued. Offline and Asking ones are closed as
            // if they stopped at their planned end.
            if (open.Kind != OpenKind.Granted) Close(open, open.PlannedEndUtc, "Stopped");
        }
    }

    // Fire-and-forget, for callers that cannot wait.
    private void SendInBackground()
    {
        // Raised before the send, so the status reflects the queued change at once.
        RaiseChanged();
        // Only the latest task is kept; failures are logged, and the calls stay in the journal for
        // the next flush.
        BackgroundSend = Task.Run(async () =>
        {
            try { await FlushAsync().ConfigureAwait(false); }
            catch (Exception ex) { _log.LogWarning(ex, "Sending to the licence service failed; it will be tried again."); }
        });
    }

    // Send the journal, oldest first, until it is empty or the
    // service cannot be reached. Re-reads the front of the queue
    // so a call added while it is flushing is seen; serialised so
    // two callers cannot send the same call.
    public async Task FlushAsync(CancellationToken ct = default)
    {
        if (_client is null) return;
        await _flushing.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Expiry runs at the start of every flush, before anything is sent.
            lock (_gate) { ExpireOpen(Now); _store.Save(_state); }
            while (true)
            {
                OwedCall? next;
                // Only this loop removes from Owed, so the front entry read here is still the
                // front when it is removed below.
                lock (_gate) next = _state.Owed.FirstOrDefault();
                if (next is null) break;

                var outcome = await SendAsync(next, ct).ConfigureAwait(false);
                lock (_gate)
                {
                    // The call stays at the front, and the loop stops until the next flush.
                    if (outcome == CallOutcome.Unreachable)
                    {
                        _state.LastCallUnreachable = true;
                        _store.Save(_state);
                        break;
                    }
                    // Every outcome except Unreachable removes the call, including Unauthorized
                    // and client faults. Only a plain answer clears the refused flag.
                    if (outcome == CallOutcome.Unauthorized) _state.KeyRefused = true;
                    else Answered();
                    _state.Owed.Remove(next);
                    _store.Save(_state);
                }
                _log.LogInformation("Licence {Call}: {Outcome}.", next.Kind, outcome);
            }
        }
        finally { _flushing.Release(); }
        RaiseChanged();
    }

    private async Task<CallOutcome> SendAsync(OwedCall call, CancellationToken ct)
    {
        // Reached only from FlushAsync after its null check, so the client is set. An unknown kind
        // returns Done and is dropped from the journal.
        return call.Kind switch
        {
            OwedKind.Attach => (await _client!.AttachAsync(call.SlotId, call.SessionId!.Value, ct).ConfigureAwait(false)).Outcome,
            OwedKind.Extend => (await _client!.ExtendAsync(call.SlotId, call.PlannedEndUtc!.Value, ct).ConfigureAwait(false)).Outcome,
            OwedKind.Release => (await _client!.ReleaseAsync(call.SlotId, call.Reason ?? "Stopped", ct).ConfigureAwait(false)).Outcome,
            OwedKind.Offline => (await _client!.ReportOfflineAsync([call.Report!], ct).ConfigureAwait(false)).Outcome,
            _ => CallOutcome.Done, // an obligation this build does not know passes on
        };
    }

    /// <summary>
    /// Any answer clears both the refused and offline flags and stamps the time that Describe shows
    /// when the service later goes offline.
    /// </summary>
    private void Answered()
    {
        _state.LastAnsweredUtc = Now;
        _state.LastCallUnreachable = false;
        _state.KeyRefused = false;
    }

    /// <summary>
    /// A failing listener is logged, not thrown, so it cannot abort a start, stop or flush.
    /// </summary>
    private void RaiseChanged()
    {
        try { Changed?.Invoke(this, EventArgs.Empty); }
        catch (Exception ex) { _log.LogWarning(ex, "The licence status line could not be updated."); }
    }

    // Read the journal under its lock.
    internal T Inspect<T>(Func<LicenceStateData, T> look) { lock (_gate) return look(_state); }
}
