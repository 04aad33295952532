using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// Talks to a site's licence server. The site is known by its Key, sent as a
/// bearer header on every call. Its calls throw nothing: every failure comes
/// back as a <see cref="CallResult{T}"/>.
/// </summary>
public sealed class LicenceClient
{
    /// <summary>Answers are short; eight seconds is the limit for each call.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(8);

    /// <summary>On the API's path, always, so a server can carry other things.</summary>
    public const string Prefix = "api/licence/";

    /// <summary>
    /// Web defaults read and write camelCase names and match names without regard to case; enums
    /// travel as their names, so a renamed member changes what the server sees.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;

    /// <summary>Uses the given client as it is; 'timeout' overrides
    /// <see cref="DefaultTimeout"/>.</summary>
    public LicenceClient(
        HttpClient http,
        string siteKey,
        TimeSpan? timeout = null)
    {
        // The client's own default header is changed, so a client handed in here must not be
        // shared with callers that expect another Authorization.
        _http = http;
        _http.DefaultRequestHeaders.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", siteKey);
        // A timeout of zero or less reaches CancelAfter in each call: zero cancels at once, and a
        // negative value other than infinite throws there.
        _timeout = timeout ?? DefaultTimeout;
    }

    /// <summary>A client for these settings. A handler is passed only by
    /// tests, and it is not disposed with the client.</summary>
    public static LicenceClient Create(
        LicenceSettings settings, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // Checked here so the null-forgiving SiteKey below can never be null.
        if (!settings.IsConfigured)
        {
            throw new InvalidOperationException("The licence settings are not complete.");
        }

        // disposeHandler false leaves the handler owned by whoever passed it.
        var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.BaseAddress = settings.Server;

        // Every call is cancelled by its own limit below, so the client's
        // own is switched off.
        http.Timeout = Timeout.InfiniteTimeSpan;
        // Settings that passed IsConfigured have a Server cut to a trailing slash, so Prefix,
        // having no leading slash, is added to its path rather than replacing it.
        return new LicenceClient(http, settings.SiteKey!, timeout);
    }

    /// <summary>The server's account of the site.</summary>
    public Task<CallResult<ServerStatus>> StatusAsync(
        string recorderId, string recorderName, string appVersion,
        CancellationToken ct = default)
    {
        var query = new List<string>();
        // Empty or blank values are left out rather than sent empty; with none at all the path has
        // no '?'.
        if (!string.IsNullOrWhiteSpace(recorderId)) { query.Add($"recorderId={Uri.EscapeDataString(recorderId)}"); }
        if (!string.IsNullOrWhiteSpace(recorderName)) { query.Add($"recorderName={Uri.EscapeDataString(recorderName)}"); }
        if (!string.IsNullOrWhiteSpace(appVersion)) { query.Add($"appVersion={Uri.EscapeDataString(appVersion)}"); }

        var path = Prefix + "status" + (query.Count > 0 ? "?" + string.Join('&', query) : "");
        return SendAsync<ServerStatus>(() => new HttpRequestMessage(HttpMethod.Get, path), ct);
    }

    /// <summary>Asks for one allowance, before a recording starts.</summary>
    public Task<CallResult<ServerReserve>> ReserveAsync(
        Guid slotId, string site, string recorderId, string recorderName,
        DateTime plannedEndUtc, string? panoptoUserId, string appVersion,
        CancellationToken ct = default) =>
        SendAsync<ServerReserve>(() => Post(Prefix + "reserve", new
        {
            Site = site,
            RecorderId = recorderId,
            RecorderName = recorderName,
            PlannedEndUtc = plannedEndUtc,
            PanoptoUserId = panoptoUserId,
            AppVersion = appVersion,
            slotId
        }), ct);

    /// <summary>Ties a reservation to the recording that was made.</summary>
    public Task<CallResult<object>> AttachAsync(
        Guid slotId, Guid sessionId, CancellationToken ct = default) =>
        SendAsync<object>(() => Post($"{Prefix}slots/{slotId}/session", new { sessionId }), ct);

    /// <summary>Keeps a long recording's allowance from ending under it.</summary>
    public Task<CallResult<object>> ExtendAsync(
        Guid slotId, DateTime plannedEndUtc, CancellationToken ct = default) =>
        SendAsync<object>(() => Post($"{Prefix}slots/{slotId}/extend", new { plannedEndUtc }), ct);

    /// <summary>Hands an allowance back at a stop.</summary>
    public Task<CallResult<object>> ReleaseAsync(
        Guid slotId, string? reason, CancellationToken ct = default) =>
        SendAsync<object>(() => Post($"{Prefix}slots/{slotId}/release", new { reason }), ct);

    /// <summary>After an offline spell, asks which recordings were kept over
    /// the limit, so the service knows which it may upload and which not.</summary>
    public Task<CallResult<OfflineAnswer>> ReportOfflineAsync(
        IReadOnlyList<OfflineReport> recordings, CancellationToken ct = default) =>
        SendAsync<OfflineAnswer>(() => Post($"{Prefix}offline", new { recordings }), ct);

    /// <summary>What <see cref="ReportOfflineAsync"/> gets back.</summary>
    public sealed record OfflineAnswer(List<OfflineOutcome> Outcomes);

    /// <summary>One recording's outcome, as a string rather than an enum, so
    /// a value added later is read rather than refused.</summary>
    public sealed record OfflineOutcome(string ClientReference, string Outcome);

    private static HttpRequestMessage Post(string path, object body) => new(HttpMethod.Post, path)
    {
        Content = JsonContent.Create(body, options: Json)
    };

    /// <summary>One call, with its limit applied and its failures turned
    /// into outcomes, so nothing above has to write the catching anywhere.</summary>
    private async Task<CallResult<T>> SendAsync<T>(
        Func<HttpRequestMessage> request, CancellationToken ct)
    {
        // Linked, so either the caller's token or this call's own limit ends the request.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_timeout);

        try
        {
            // A fresh message for each call, because a message is sent once.
            using var req = request();
            using var res = await _http.SendAsync(req, limit.Token)
                .ConfigureAwait(false);

            // Any 5xx, whatever its body, counts as the server being away rather than as an
            // answer.
            if ((int)res.StatusCode >= 500)
            {
                return new CallResult<T>(CallOutcome.Unreachable, default, null);
            }

            switch (res.StatusCode)
            {
                case HttpStatusCode.OK:
                case HttpStatusCode.NoContent:
                    return new CallResult<T>(
                        CallOutcome.Done, await ReadAsync<T>(res, limit.Token).ConfigureAwait(false), null);

                // 403 and 409 both mean Refused; only a ServerReserve carries a message, so other
                // types give a null message.
                case HttpStatusCode.Forbidden:
                case HttpStatusCode.Conflict:
                    // Refused, with the server's own words when it gave them.
                    var refused = await ReadAsync<T>(res, limit.Token).ConfigureAwait(false);
                    // A refusal with an empty body gives a null value, as ReadAsync returns
                    // default for a length of zero.
                    return new CallResult<T>(CallOutcome.Refused, refused, (refused as ServerReserve)?.Message);

                case HttpStatusCode.Unauthorized:
                    return new CallResult<T>(
                        CallOutcome.Unauthorized, default, await ErrorWordsAsync(res, limit.Token).ConfigureAwait(false));

                case HttpStatusCode.BadRequest:
                    return new CallResult<T>(
                        CallOutcome.BadRequest, default, await ErrorWordsAsync(res, limit.Token).ConfigureAwait(false));

                case HttpStatusCode.NotFound:
                    return new CallResult<T>(CallOutcome.NotFound, default, null);

                // Every other status, 3xx and 429 among them, counts as Unreachable, so the
                // licence falls back to its offline rules.
                default:
                    return new CallResult<T>(CallOutcome.Unreachable, default, null);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our limit, not a shutdown: a timeout, like any other failure to
            // reach the server, not a call that was cancelled.
            return new CallResult<T>(CallOutcome.Unreachable, default, null);
        }
        catch (HttpRequestException)
        {
            return new CallResult<T>(CallOutcome.Unreachable, default, null);
        }
        catch (JsonException)
        {
            // An answer we cannot read is the same as no answer.
            return new CallResult<T>(CallOutcome.Unreachable, default, null);
        }
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage res, CancellationToken ct)
    {
        // Calls typed as object never read their body; an unknown length (null) is still read.
        if (typeof(T) == typeof(object) || res.Content.Headers.ContentLength == 0)
        {
            return default;
        }
        return await res.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
    }

    /// <summary>The words in an error answer; null when there are no words
    /// to give.</summary>
    private static async Task<string?> ErrorWordsAsync(HttpResponseMessage res, CancellationToken ct)
    {
        try
        {
            // Only the "error" string of a JSON object is used; a non-string "error" throws
            // InvalidOperationException from GetString and gives null.
            var body = await res.Content.ReadFromJsonAsync<JsonElement>(Json, ct).ConfigureAwait(false);
            return body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var w)
                ? w.GetString()
                : null;
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException)
        {
            return null;
        }
    }
}
