/*
 * Sends recorder control calls over a shared HttpClient and turns the responses into result types.
 * Each public method follows the same steps. BuildUrl fills the device address into the configured
 * path, and for pause and resume the event ID as well. ApplyAuthAsync then adds credentials, the
 * request is sent, and the body is parsed. Non-success statuses and malformed JSON become fallback
 * values rather than exceptions. Pause and resume share SendControlCommandAsync, which also turns
 * network failures into a failed result. In OAuth mode, one access token and its expiry are cached
 * in instance fields behind a single-permit semaphore, so concurrent callers reuse one fetch.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallevia.Pearl.Apim.Rest;

/// <summary>
/// Concrete <see cref="IApimPearlClient"/> that calls the recorder control API
/// through Azure API Management.
///
/// Flow per call
/// ─────────────
/// 1. Build URL: replace placeholders in the config path.
/// 2. Apply auth headers (API key header or OAuth Bearer from token cache).
/// 3. Send the HTTP request with method/path/headers taken verbatim from config.
/// 4. Parse the structured JSON response and return it (or an error result).
///
/// OAuth token management (oauthClientCredentials mode only)
/// ─────────────────────────────────────────────────────────
/// Tokens are cached in memory with their expiry time.  A new token is acquired
/// lazily on the first call and again when the cached token expires.  Thread-safe
/// via a semaphore so concurrent control actions share one token fetch.
/// </summary>
public sealed class HttpApimPearlClient : IApimPearlClient
{
    private readonly HttpClient                           _http;
    private readonly PearlGatewayOptions                  _opts;
    private readonly ILogger<HttpApimPearlClient>         _logger;

    // OAuth token cache.
    private string?             _cachedToken;
    /// <summary>
    /// Starts at MinValue so that, along with the null token, the first OAuth call always fetches a
    /// token.
    /// </summary>
    private DateTimeOffset      _tokenExpiry = DateTimeOffset.MinValue;
    /// <summary>
    /// One permit means only one caller checks or refreshes the token at a time. Callers that wait
    /// then find the token that was just cached.
    /// </summary>
    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    /// <summary>
    /// Case-insensitive matching binds both "isRecording" and "IsRecording". The options are
    /// static, so every instance shares them.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull
    };

    public HttpApimPearlClient(
        HttpClient                        http,
        IOptions<PearlGatewayOptions> options,
        ILogger<HttpApimPearlClient>      logger)
    {
        _http   = http;
        // Value is read once here, so this instance keeps these settings for its whole lifetime.
        _opts   = options.Value;
        _logger = logger;
    }

    // ── Status ────────────────────────────────────────────────────────────────

    public async Task<PearlDeviceStatus> GetStatusAsync(
        string deviceAddress, CancellationToken ct = default)
    {
        var url =
            BuildUrl(_opts.Endpoints.Status,
                     new() { ["deviceAddress"] = deviceAddress });

        _logger.LogInformation(
            "[PearlControl] GetStatus {DeviceAddress} → {Route}",
            deviceAddress, _opts.Endpoints.Status.Path);

        using var req = new HttpRequestMessage(
            new HttpMethod(_opts.Endpoints.Status.Method), url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Auth errors, such as a failed token fetch, are thrown from here before anything is sent.
        await ApplyAuthAsync(req, ct);

        // This call is outside any try, so network errors and cancellations reach the caller,
        // unlike in SendControlCommandAsync.
        using var resp = await _http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        // For example, a 404 yields State "Error", IsRecording false and RawStatusCode 404.
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "[PearlControl] GetStatus returned HTTP {Code} for {DeviceAddress}",
                (int)resp.StatusCode, deviceAddress);
            return new PearlDeviceStatus(deviceAddress, "Error", false, null, (int)resp.StatusCode);
        }

        try
        {
            // A body of literal null deserializes to null and gets "Unknown"/false from the
            // fallbacks. An empty or non-JSON body throws and lands in the catch.
            var raw = JsonSerializer.Deserialize<PearlStatusApiResponse>(body, _jsonOpts);
            return new PearlDeviceStatus(
                DeviceAddress:  deviceAddress,
                State:          raw?.State     ?? "Unknown",
                IsRecording:    raw?.IsRecording ?? false,
                CurrentEventId: raw?.CurrentEventId,
                RawStatusCode:  (int)resp.StatusCode);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "[PearlControl] GetStatus response was not valid JSON for {DeviceAddress}",
                deviceAddress);
            // RawStatusCode here is the successful HTTP code, so a caller can tell a parse failure
            // apart from an HTTP failure.
            return new PearlDeviceStatus(deviceAddress, "ParseError", false, null, (int)resp.StatusCode);
        }
    }

    // ── ListEvents ────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<PearlRecorderEvent>> ListEventsAsync(
        string deviceAddress, CancellationToken ct = default)
    {
        var url =
            BuildUrl(_opts.Endpoints.ListEvents,
                     new() { ["deviceAddress"] = deviceAddress });

        _logger.LogInformation(
            "[PearlControl] ListEvents {DeviceAddress} → {Route}",
            deviceAddress, _opts.Endpoints.ListEvents.Path);

        using var req = new HttpRequestMessage(
            new HttpMethod(_opts.Endpoints.ListEvents.Method), url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        await ApplyAuthAsync(req, ct);

        using var resp = await _http.SendAsync(req, ct);

        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "[PearlControl] ListEvents returned HTTP {Code} for {DeviceAddress}",
                (int)resp.StatusCode, deviceAddress);
            return Array.Empty<PearlRecorderEvent>();
        }

        // The body is read only after the status check, so failed calls skip reading it.
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            var raw = JsonSerializer.Deserialize<PearlEventsApiResponse>(body, _jsonOpts);
            // Null Events gives an empty list, and each null string becomes "", so callers never
            // see null text. Dates are passed through unchanged.
            return (raw?.Events ?? new())
                .Select(e => new PearlRecorderEvent(
                    EventId:    e.EventId    ?? "",
                    Title:      e.Title      ?? "",
                    Status:     e.Status     ?? "",
                    StartsAtUtc: e.StartsAtUtc,
                    EndsAtUtc:  e.EndsAtUtc))
                .ToList()
                .AsReadOnly();
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex,
                "[PearlControl] ListEvents response was not valid JSON for {DeviceAddress}",
                deviceAddress);
            return Array.Empty<PearlRecorderEvent>();
        }
    }

    // ── Pause / Resume ────────────────────────────────────────────────────────

    public async Task<PearlControlResult> PauseAsync(
        string deviceAddress, string eventId, CancellationToken ct = default)
        => await SendControlCommandAsync(
            "Pause", _opts.Endpoints.Pause, deviceAddress, eventId, ct);

    public async Task<PearlControlResult> ResumeAsync(
        string deviceAddress, string eventId, CancellationToken ct = default)
        => await SendControlCommandAsync(
            "Resume", _opts.Endpoints.Resume, deviceAddress, eventId, ct);

    /// <summary>
    /// Shared by pause and resume. operationName appears only in log lines and failure messages,
    /// and endpoint supplies the method and path.
    /// </summary>
    private async Task<PearlControlResult> SendControlCommandAsync(
        string               operationName,
        PearlEndpointConfig  endpoint,
        string               deviceAddress,
        string               eventId,
        CancellationToken    ct)
    {
        var url = BuildUrl(endpoint,
            new() { ["deviceAddress"] = deviceAddress, ["eventId"] = eventId });

        _logger.LogInformation(
            "[PearlControl] {Operation} {DeviceAddress}/{EventId} → {Route}",
            operationName, deviceAddress, eventId, endpoint.Path);

        using var req = new HttpRequestMessage(new HttpMethod(endpoint.Method), url);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Send an empty body with a JSON content type.
        req.Content = new StringContent("", Encoding.UTF8, "application/json");
        // Auth sits outside the try below, so token errors are thrown to the caller rather than
        // returned as a failed result.
        await ApplyAuthAsync(req, ct);

        try
        {
            // Only HttpRequestException is caught below. Cancellation and timeout exceptions still
            // reach the caller.
            using var resp = await _http.SendAsync(req, ct);
            var body = await resp.Content.ReadAsStringAsync(ct);

            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "[PearlControl] {Operation} returned HTTP {Code} for {DeviceAddress}",
                    operationName, (int)resp.StatusCode, deviceAddress);
                // For example, a 503 gives "Pause failed (HTTP 503 Service Unavailable)." with
                // status code 503.
                return PearlControlResult.Fail(
                    deviceAddress,
                    $"{operationName} failed (HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}).",
                    (int)resp.StatusCode);
            }

            string? message = null, correlationId = null, errorCode = null;
            try
            {
                var raw = JsonSerializer.Deserialize<PearlControlApiResponse>(body, _jsonOpts);
                message       = raw?.Message;
                correlationId = raw?.CorrelationId;
                errorCode     = raw?.ErrorCode;
                // Only an explicit false marks failure. A missing Success value or an unparsable
                // body still counts as success, because the HTTP status succeeded.
                if (raw?.Success == false)
                    return new PearlControlResult(
                        false, deviceAddress, "error", message, errorCode, correlationId,
                        (int)resp.StatusCode);
            }
            catch (JsonException) { }

            // Reached when Success is true or absent, or when the body was not JSON. Any message,
            // error code and correlation ID parsed earlier are kept.
            return new PearlControlResult(
                true, deviceAddress, "ok", message, errorCode, correlationId,
                (int)resp.StatusCode);
        }
        catch (HttpRequestException ex)
        {
            // Log full exception detail; return only a sanitised message to the caller.
            _logger.LogError(ex,
                "[PearlControl] {Operation} network error for {DeviceAddress}",
                operationName, deviceAddress);
            // Status code 0 marks that no HTTP response was received.
            return PearlControlResult.Fail(
                deviceAddress,
                $"{operationName} failed: network error.",
                0);
        }
    }

    // ── URL and auth ──────────────────────────────────────────────────────────

    private string BuildUrl(
        PearlEndpointConfig endpoint,
        Dictionary<string, string> placeholders)
    {
        // Each placeholder is replaced case-insensitively with its escaped value. For example,
        // "/devices/{DeviceAddress}/status" with "a/b" becomes "/devices/a%2Fb/status".
        var path = endpoint.Path;
        foreach (var (key, value) in placeholders)
            path = path.Replace("{" + key + "}", Uri.EscapeDataString(value),
                                StringComparison.OrdinalIgnoreCase);

        // Guard: catch unresolved placeholders before sending.
        int open = path.IndexOf('{');
        // Throws only when a '{' has a '}' somewhere after it. A lone brace passes. Escaped values
        // cannot add braces, because EscapeDataString encodes them.
        if (open >= 0 && path.IndexOf('}', open) > open)
            throw new InvalidOperationException(
                $"[PearlControl] Unresolved placeholder in path template: '{path}'");

        return _opts.BaseUrl.TrimEnd('/') + path;
    }

    private async Task ApplyAuthAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var auth = _opts.Authentication;

        // Mode is trimmed and lowercased, so " ApiKey " matches "apikey". Any other mode adds no
        // auth header.
        switch (auth.Mode.Trim().ToLowerInvariant())
        {
            case "apikey":
                // The header is added without format validation. A null key is sent as an empty
                // value.
                request.Headers.TryAddWithoutValidation(
                    string.IsNullOrWhiteSpace(auth.HeaderName)
                        ? "Ocp-Apim-Subscription-Key"
                        : auth.HeaderName,
                    auth.ApiKey     ?? "");
                break;

            case "oauthclientcredentials":
                // Exceptions from the token fetch propagate out of ApplyAuthAsync unchanged.
                var token = await GetOrRefreshTokenAsync(auth, ct);
                request.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", token);
                break;
        }
    }

    private async Task<string> GetOrRefreshTokenAsync(
        PearlAuthOptions auth, CancellationToken ct)
    {
        // If ct cancels while waiting, the exception is thrown before the try, so Release is
        // correctly skipped.
        await _tokenLock.WaitAsync(ct);
        try
        {
            // The cached token is reused until the buffered expiry passes.
            if (_cachedToken is not null && DateTimeOffset.UtcNow < _tokenExpiry)
                return _cachedToken;

            // Acquire a new token using the OAuth2 client credentials grant.
            var tokenUrl = (auth.TokenUrl ?? "")
                .Replace("{tenantId}", Uri.EscapeDataString(auth.TenantId ?? ""),
                         StringComparison.OrdinalIgnoreCase);

            // Client credentials form post. Null settings are sent as empty fields.
            using var tokenReq = new HttpRequestMessage(HttpMethod.Post, tokenUrl)
            {
                Content = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("grant_type",    "client_credentials"),
                    new KeyValuePair<string, string>("client_id",     auth.ClientId     ?? ""),
                    new KeyValuePair<string, string>("client_secret", auth.ClientSecret ?? ""),
                    new KeyValuePair<string, string>("scope",         auth.Scope        ?? "")
                })
            };

            using var resp = await _http.SendAsync(tokenReq, ct);
            var json = await resp.Content.ReadAsStringAsync(ct);

            // The error carries only the status and reason phrase, never the response body.
            if (!resp.IsSuccessStatusCode)
            {
                // Report only safe metadata — never the raw response body (may contain secrets).
                throw new InvalidOperationException(
                    $"Pearl OAuth token acquisition failed (HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}).");
            }

            // Invalid JSON or a missing access_token property throws here, and the cache stays
            // unchanged.
            using var tokenDoc = JsonDocument.Parse(json);
            var accessToken = tokenDoc.RootElement
                .GetProperty("access_token").GetString()
                ?? throw new InvalidOperationException("OAuth token response contained no access_token.");

            // Defaults to 3600 seconds when expires_in is absent. A non-integer value throws.
            var expiresIn = tokenDoc.RootElement.TryGetProperty("expires_in", out var ei)
                ? ei.GetInt32() : 3600;

            _cachedToken = accessToken;
            // For example, an expires_in of 3600 makes the token stale after 3540 seconds. With 60
            // or less, it is already stale, so the next call fetches again.
            _tokenExpiry = DateTimeOffset.UtcNow.AddSeconds(expiresIn - 60); // 1-min buffer

            _logger.LogDebug(
                "[PearlControl] OAuth token acquired, expires in {ExpiresIn}s", expiresIn);

            return _cachedToken;
        }
        finally
        {
            // Released in finally, so a failed fetch cannot leave other callers blocked forever.
            _tokenLock.Release();
        }
    }
}
