using Zallevia.RecordNow.WebUI.Auth;
using Microsoft.Extensions.Options;

namespace Zallevia.RecordNow.WebUI;

/// <summary>
/// Low impact periodic GET to the RecordNow.Api <c>/health</c> endpoint so the API
/// layer stays warm between real validations (avoids cold-start latency for users).
/// Stops when <see cref="RecordNowApiSettings.BaseUrl"/> is unset or interval is 0.
/// </summary>
public sealed class ApiWarmupService : BackgroundService {
    public const string HttpClientName = "api-warmup";

    private readonly IHttpClientFactory _httpFactory;
    private readonly RecordNowApiSettings _api;
    private readonly ILogger<ApiWarmupService> _log;

    public ApiWarmupService(IHttpClientFactory httpFactory, IOptions<RecordNowApiSettings> api, ILogger<ApiWarmupService> log) {
        _httpFactory = httpFactory;
        _api = api.Value;
        _log = log;
    }

    /// <summary>
    /// Pings once at startup, then once per interval until shutdown. When disabled it returns at
    /// once, which ends only this service.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        if (string.IsNullOrWhiteSpace(_api.BaseUrl) || _api.WarmupIntervalMinutes <= 0) {
            _log.LogInformation("[ApiWarmup] Disabled (no API BaseUrl or interval <= 0).");
            return;
        }

        var healthUrl = _api.BaseUrl.TrimEnd('/') + "/health";
        // For example, WarmupIntervalMinutes 5 gives a ping every five minutes after the first
        // one.
        var interval = TimeSpan.FromMinutes(_api.WarmupIntervalMinutes);
        _log.LogInformation("[ApiWarmup] Warming {Url} every {Minutes} min.", healthUrl, _api.WarmupIntervalMinutes);

        // Task.Delay throws on cancellation; the break turns that into a normal exit.
        while (!stoppingToken.IsCancellationRequested) {
            await PingAsync(healthUrl, stoppingToken);
            try {
                await Task.Delay(interval, stoppingToken);
            } catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>
    /// Never throws. Cancellation from the stopping token is swallowed silently, and any other
    /// failure, including a timeout, is logged only at Debug.
    /// </summary>
    private async Task PingAsync(string healthUrl, CancellationToken ct) {
        try {
            var client = _httpFactory.CreateClient(HttpClientName);
            client.Timeout = TimeSpan.FromSeconds(60);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            using var response = await client.GetAsync(healthUrl, ct);
            sw.Stop();
            _log.LogDebug("[ApiWarmup] {Url} -> {Status} in {Ms} ms", healthUrl, (int)response.StatusCode, sw.ElapsedMilliseconds);
        } catch (OperationCanceledException) when (ct.IsCancellationRequested) {
            // shutdown - do not log as error
        } catch (Exception ex) {
            // Best-effort warmup: do not fail the app.
            _log.LogDebug(ex, "[ApiWarmup] Ping failed (ignored).");
        }
    }
}
