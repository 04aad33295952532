/*
 * Puts synchronous lookups and Task-based scheduling on top of the RemoteRecorderManagement SOAP
 * contract. Every remote call goes through Call, which builds new credentials and a new client on
 * each retried attempt. ListAll pages through every recorder, and both the name lookup and the
 * full listing build on it. Scheduling can delete clashing sessions that have not started, through
 * SessionManagementService, and then try once more. Service results are turned into a
 * SchedulingResult carrying a readable message.
 */
using Microsoft.Extensions.Options;
using RemoteRecorderManagement;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service;

/// <summary>
/// <see cref="IRemoteRecorderManagementService"/> over Panopto's RemoteRecorderManagement SOAP
/// service, signed in as <see cref="PanoptoSoapAuth.FromOptions"/> decides, each call retried by
/// <see cref="PanoptoSoapRetry"/>.
/// </summary>
public sealed class RemoteRecorderManagementService : IRemoteRecorderManagementService
{
    /// <summary>Recorders asked for per page; a server may send fewer, and paging goes on until all are read.</summary>
    private const int PageSize = 100;

    private readonly PanoptoOptions _options;
    private readonly IPanoptoBindingFactory _bindingFactory;
    /// <summary>
    /// A single retry policy with default options is shared by all calls on this instance.
    /// </summary>
    private readonly PanoptoSoapRetry _retry = new(new PanoptoSoapRetryOptions());

    public RemoteRecorderManagementService(IOptions<PanoptoOptions> options, IPanoptoBindingFactory bindingFactory)
    {
        _options = options?.Value ?? throw new ArgumentNullException(nameof(options));
        _bindingFactory = bindingFactory ?? throw new ArgumentNullException(nameof(bindingFactory));
    }

    /// <summary>
    /// Asks for one id and keeps the matching entry, skipping null entries. A null reply or no
    /// match gives null.
    /// </summary>
    public RemoteRecorder? GetRemoteRecorderById(Guid recorderId)
        => Call("GetRemoteRecordersById", (c, auth) => c.GetRemoteRecordersById(auth, [recorderId]))
            ?.FirstOrDefault(r => r is not null && r.Id == recorderId);

    /// <summary>
    /// Each call reads the whole recorder list. The first case-insensitive name match wins, and no
    /// match or a null list gives an empty array.
    /// </summary>
    public Guid[] GetSessionsByRecorderName(string recorderName)
        => ListAll().FirstOrDefault(r => string.Equals(r.Name, recorderName, StringComparison.OrdinalIgnoreCase))
            ?.ScheduledRecordings ?? [];

    /// <summary>
    /// ListAll blocks, so it runs on the thread pool. The token only stops the work before it
    /// starts, not while pages are being read.
    /// </summary>
    public Task<IReadOnlyList<RecorderInfo>> ListAllRecordersAsync(CancellationToken ct = default)
        => Task.Run<IReadOnlyList<RecorderInfo>>(
            () => ListAll().Select(r => new RecorderInfo(r.Id, r.Name ?? string.Empty, r.ExternalId ?? string.Empty)).ToList(),
            ct);

    public Task<SchedulingResult> ScheduleRecordingAsync(
        string title,
        Guid folderId,
        bool isBroadcast,
        DateTime scheduleStart,
        DateTime scheduleEnd,
        RecorderSettings[] recorderSettings,
        bool allowOverwriteExisting,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            // A local function, so a retry after deletion schedules with exactly the same
            // arguments.
            ScheduledRecordingResult Schedule() => Call("ScheduleRecording", (c, auth) =>
                c.ScheduleRecording(auth, title, folderId, isBroadcast, scheduleStart, scheduleEnd, recorderSettings));

            var result = Schedule();
            // The second attempt happens only when overwrite is allowed and something was actually
            // deleted. If every clash has already started, the first refusal is returned. A
            // conflict on the second attempt is reported as refused.
            if (result.ConflictsExist && allowOverwriteExisting && DeleteUnstarted(result.ConflictingSessions) > 0)
            {
                result = Schedule();
            }

            return ToSchedulingResult(result, "ScheduleRecording");
        }, ct);

    public Task<SchedulingResult> UpdateRecordingTimeAsync(
        Guid sessionId,
        DateTime startUtc,
        DateTime endUtc,
        CancellationToken ct = default)
        => Task.Run(() =>
        {
            try
            {
                return ToSchedulingResult(
                    Call("UpdateRecordingTime", (c, auth) => c.UpdateRecordingTime(auth, sessionId, startUtc, endUtc)),
                    "UpdateRecordingTime",
                    sessionId);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Failures left after the retries become a failed result here, while
                // ScheduleRecordingAsync lets them fault its task. Cancellation still propagates.
                return new SchedulingResult(false, sessionId, $"UpdateRecordingTime failed: {ex.GetType().Name}: {ex.Message}");
            }
        }, ct);

    private List<RemoteRecorder> ListAll()
    {
        var all = new List<RemoteRecorder>();
        for (var page = 0; ; page++)
        {
            var response = Call("ListRecorders", (c, auth) => c.ListRecorders(
                auth, new Pagination { MaxNumberResults = PageSize, PageNumber = page }, RecorderSortField.Name));
            var results = response?.PagedResults ?? [];
            all.AddRange(results.Where(r => r is not null));
            // With 250 recorders, pages 0, 1 and 2 give 100, 100 and 50, so the count reaches 250
            // and the loop stops. A null response gives an empty page and stops the loop before
            // TotalResultCount is read. Null entries are dropped, so the count can lag behind the
            // total, and then the loop ends on an empty page.
            if (results.Length == 0 || all.Count >= response!.TotalResultCount)
            {
                return all;
            }
        }
    }

    /// <summary>
    /// Deletes the clashing sessions that have not started (still Created or Scheduled), so an
    /// explicit overwrite never removes a recording under way. Returns how many went.
    /// </summary>
    private int DeleteUnstarted(ScheduledRecordingInfo[]? conflicts)
    {
        var ids = (conflicts ?? []).Select(c => c.SessionID).ToArray();
        if (ids.Length == 0)
        {
            return 0;
        }

        // A separate SessionManagementService, disposed when this method returns, is created for
        // each overwrite.
        using var sessions = new SessionManagementService(
            PanoptoSoapAuth.FromOptions(_options), _options, _bindingFactory, null);
        return sessions.DeleteSessions(ids, s => s.State is SessionManagement.SessionState.Created
            or SessionManagement.SessionState.Scheduled);
    }

    private static SchedulingResult ToSchedulingResult(ScheduledRecordingResult result, string operation, Guid? sessionId = null)
    {
        if (result.ConflictsExist)
        {
            // Each clash is listed as 'name' start–end (id), with times in round-trip ISO form,
            // separated by "; ".
            var clashes = string.Join("; ", (result.ConflictingSessions ?? [])
                .Select(c => $"'{c.SessionName}' {c.StartTime:O}–{c.EndTime:O} ({c.SessionID})"));
            return new SchedulingResult(false, sessionId ?? Guid.Empty, $"{operation} refused: conflicts with {clashes}");
        }

        // The id is the first new session id, otherwise the session being updated, otherwise
        // Guid.Empty.
        var id = result.SessionIDs?.FirstOrDefault() ?? sessionId ?? Guid.Empty;
        return new SchedulingResult(true, id, $"{operation} accepted for session {id}.");
    }

    private T Call<T>(string operation, Func<IRemoteRecorderManagement, RemoteRecorderManagement.AuthenticationInfo, T> call)
        => _retry.Execute(operation, () =>
        {
            // Credentials and the client are made inside the retried lambda, so every attempt
            // starts fresh.
            var auth = PanoptoSoapAuth.FromOptions(_options);
            var client = new RemoteRecorderManagementClient(
                _bindingFactory.CreateBinding(),
                PanoptoEndpointBuilder.BuildEndpoint(_options.BaseUrl!, _options.RemoteRecorderManagementPath!));
            PanoptoSoapChannel.ApplyCertificatePolicy(client.ClientCredentials, _options);
            // The three credential fields are copied into this contract's own AuthenticationInfo
            // type.
            return PanoptoSoapChannel.Invoke(client, c => call(c, new RemoteRecorderManagement.AuthenticationInfo
            {
                UserKey = auth.UserKey,
                Password = auth.Password,
                AuthCode = auth.AuthCode,
            }));
        });
}
