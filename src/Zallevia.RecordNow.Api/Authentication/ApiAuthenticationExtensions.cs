using Zallevia.RecordNow.Abstractions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using System.Security.Claims;
using Microsoft.Extensions.Options;
using System.Text.Encodings.Web;
using Microsoft.Extensions.Logging;
using Microsoft.Identity.Web;
using System.Security.Cryptography;
using System.Text;
using Zallevia.RecordNow.Api.Middleware;

// Pluggable authentication for the RecordNow API. One mode is
// registered per environment, selected by configuration. ApiKey is the default
// (X-Api-Key header); Entra validates bearer JWTs and requires this app's own
// scope.

namespace Zallevia.RecordNow.Api.Authentication;

/// <summary>
/// Wires the API's inbound authentication scheme based on configuration:
/// <c>Authentication:Mode = ApiKey</c> (default) registers a custom
/// <c>X-Api-Key</c> scheme as the fallback; <c>Authentication:Mode = Entra</c>
/// registers JWT bearer validation plus the <c>RequiredScope</c>
/// authorization requirement (token must carry this app's own scope — the
/// S2S consumer's impersonated token carries it).
/// </summary>
public static class ApiAuthenticationExtensions
{
    /// <summary>
    /// Adds and configures the RecordNow API authentication.
    /// </summary>
    /// <returns>The effective <see cref="ApiAuthenticationMode"/>.</returns>
    public static ApiAuthenticationMode AddRecordNowAuthentication(
        this WebApplicationBuilder builder)
    {
        // Mode is read straight from configuration here, before options binding, because the
        // choice of scheme has to be made while services are still being registered; a missing
        // value yields ApiKey, the enum's zero.
        var authSection = builder.Configuration.GetSection(ApiAuthenticationOptions.SectionName);
        var mode = authSection.GetValue<ApiAuthenticationMode>(nameof(ApiAuthenticationOptions.Mode));

        // ValidateOnStart makes an incomplete Entra section stop the host at startup instead of
        // failing on the first request.
        builder.Services.AddOptions<ApiAuthenticationOptions>()
            .Bind(authSection)
            .Validate(
                o => o.Mode != ApiAuthenticationMode.Entra ||
                     (!string.IsNullOrWhiteSpace(o.Entra.Instance) &&
                      !string.IsNullOrWhiteSpace(o.Entra.TenantId) &&
                      !string.IsNullOrWhiteSpace(o.Entra.ClientId) &&
                      !string.IsNullOrWhiteSpace(o.Entra.RequiredScope)),
                $"{ApiAuthenticationOptions.SectionName}:Entra requires Instance, TenantId, ClientId and RequiredScope when Authentication:Mode is '{ApiAuthenticationMode.Entra}'. Configure them (App Service form: Authentication__Entra__TenantId, etc.).")
            .ValidateOnStart();

        // The X-Api-Key configuration section is registered in BOTH modes —
        // catches a blank key at startup rather than on the first
        // unauthenticated request.
        builder.Services.AddOptions<ApiKeyOptions>()
            .Bind(builder.Configuration.GetSection("Auth"))
            .Validate(
                o => mode != ApiAuthenticationMode.ApiKey || !string.IsNullOrWhiteSpace(o.ApiKey),
                "Auth:ApiKey must be configured when Authentication:Mode is 'ApiKey'. Set it in the host's application settings (Auth__ApiKey).")
            .ValidateOnStart();

        if (mode == ApiAuthenticationMode.Entra)
        {
            // Only one scheme is ever registered, so a running instance accepts either bearer
            // tokens or API keys, never both.
            AddEntra(builder, authSection);
        }
        else
        {
            AddApiKey(builder);
        }

        return mode;
    }

    /// <summary>
    /// The API key scheme is both the default scheme and the fallback policy's scheme, so every
    /// endpoint without its own policy needs a valid key.
    /// </summary>
    private static void AddApiKey(WebApplicationBuilder builder)
    {
        builder.Services
            .AddAuthentication(ApiKeyAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(
                ApiKeyAuthenticationHandler.SchemeName,
                _ => { });

        builder.Services.AddAuthorization(options =>
        {
            options.FallbackPolicy = new AuthorizationPolicyBuilder(
                    ApiKeyAuthenticationHandler.SchemeName)
                .RequireAuthenticatedUser()
                .Build();
        });
    }

    private static void AddEntra(
        WebApplicationBuilder builder,
        IConfigurationSection authSection)
    {
        // The Entra section is passed to Microsoft.Identity.Web under the scheme name "Bearer",
        // which the fallback policy below must match.
        builder.Services
            .AddAuthentication("Bearer")
            .AddMicrosoftIdentityWebApi(authSection.GetSection("Entra"), "Bearer");

        // The consuming app's S2S token (impersonated) must carry the
        // recordnow scope — a token without it is authenticated but NOT
        // authorized.
        var requiredScope = authSection.GetValue<string>("Entra:RequiredScope") ?? string.Empty;
        // Scope requirement handlers must be registered or the ScopeAuthorizationRequirement below
        // would never be satisfied.
        builder.Services.AddRequiredScopeAuthorization();
        builder.Services.AddAuthorization(options =>
        {
            // A token that authenticates but lacks the required scope is rejected by this
            // requirement, giving 403 rather than 401.
            options.FallbackPolicy = new AuthorizationPolicyBuilder("Bearer")
                .RequireAuthenticatedUser()
                .AddRequirements(new Microsoft.Identity.Web.ScopeAuthorizationRequirement(new[] { requiredScope }))
                .Build();
        });
    }
}

/// <summary>
/// Configuration for the RecordNow API's inbound authentication. The
/// <c>Authentication</c> section is inspected during startup to decide whether
/// to register the ApiKey validator or the Entra JWT and authorization setup.
/// </summary>
public sealed class ApiAuthenticationOptions
{
    public const string SectionName = "Authentication";

    /// <summary><c>ApiKey</c> (default) = X-Api-Key; <c>Entra</c> = JWT bearer.</summary>
    public ApiAuthenticationMode Mode { get; set; } = ApiAuthenticationMode.ApiKey;

    /// <summary>
    /// Entra mode only — the <c>AzureAd</c>-shaped settings the API is
    /// configured with.
    /// </summary>
    public EntraApiOptions Entra { get; set; } = new();
}

/// <summary>
/// Entra-mode settings. Bound from the bare <c>Authentication:Entra</c>
/// section passed to <c>AddMicrosoftIdentityWebApi</c>; the extra
/// <see cref="RequiredScope"/> property is unknown to that binder and ignored.
/// </summary>
public sealed class EntraApiOptions
{
    public string Instance { get; set; } = "https://login.microsoftonline.com/";
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string Audience { get; set; } = string.Empty;

    /// <summary>
    /// The Entra scope value tokens must carry.
    /// </summary>
    public string RequiredScope { get; set; } = string.Empty;
}

/// <summary>
/// Custom authentication handler that validates the X-Api-Key header against
/// the configured key. Returns 401 when the header is missing or the key is wrong.
///
/// Timing-safe: the incoming key bytes run through
/// <see cref="CryptographicOperations.FixedTimeEquals"/> rather than short-circuiting
/// on the first mismatched byte, so a caller cannot use response time to brute-force
/// the key one character at a time. <see cref="String.Equals(string?, StringComparison)"/>
/// is intentionally avoided.
/// </summary>
public sealed class ApiKeyAuthenticationHandler(
    IOptionsMonitor<AuthenticationSchemeOptions> options,
    ILoggerFactory logger,
    UrlEncoder encoder,
    IOptions<ApiKeyOptions> apiKeyOptions,
    IAuditLog? audit)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "ApiKey";
    public const string HeaderName = "X-Api-Key";

    /// <summary>
    /// The expected key is encoded once per handler instance; it is compared as UTF-8 bytes,
    /// matching how the header value is encoded below.
    /// </summary>
    private readonly byte[] _expectedBytes = Encoding.UTF8.GetBytes(
        apiKeyOptions?.Value?.ApiKey ?? string.Empty);

    /// <summary>
    /// A null audit log is replaced by a no-op instance so AuditRejected never needs a null check.
    /// </summary>
    private readonly IAuditLog _audit = audit ?? NullAuditLog.Instance;

    /// <summary>
    /// Records a rejected-request decision on the audit trail as a
    /// request decision. Deliberately records the outcome and requester address
    /// only — NEVER the presented X-Api-Key value, so the audit trail cannot
    /// become a secondary store of credentials.
    /// </summary>
    private void AuditRejected(string outcome, string ip)
    {
        _audit.Record(new AuditEvent
        {
            Name = "Auth.Rejected",
            Class = TelemetryClass.RequestDecision,
            Actor = ip,
            Target = Request.Path.Value,
            Outcome = outcome,
            CorrelationId = Context.TraceIdentifier
        }.With("Method", Request.Method));
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        // Allow anonymous when the endpoint has [AllowAnonymous] (e.g. /health)
        // AND the caller did NOT supply X-Api-Key. A caller that does supply a
        // key is still validated, so an authenticated probe fails when its key
        // is wrong even on an anonymous endpoint.
        var endpoint = Context.GetEndpoint();
        // Both conditions are needed: an anonymous endpoint with a key header still goes through
        // full validation below.
        if (endpoint?.Metadata.GetMetadata<IAllowAnonymous>() is not null
            && !Request.Headers.ContainsKey(HeaderName))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        // The address feeds only logging and audit; "unknown" covers connections with no remote
        // address.
        var ip = Context.Connection.RemoteIpAddress?.ToString() ?? "unknown";

        // A header that is present but blank or whitespace counts as missing, not invalid.
        if (!Request.Headers.TryGetValue(HeaderName, out StringValues providedKey)
            || string.IsNullOrWhiteSpace(providedKey))
        {
            Logger.LogWarning(
                "Auth:Missing X-Api-Key — {Method} {Path} — IP: {Ip} — TraceId: {TraceId}",
                Request.Method, Request.Path.Value, ip, Context.TraceIdentifier);
            AuditRejected("MissingApiKey", ip);
            // The reason is stored on the request so the challenge, which runs later without the
            // failure message, can report missing versus invalid.
            Context.Items[DetailItemKey] = MissingDetail;
            return Task.FromResult(AuthenticateResult.Fail(MissingDetail));
        }

        // FixedTimeEquals returns false at once when lengths differ, so only keys of the right
        // byte length are compared in constant time.
        var providedBytes = Encoding.UTF8.GetBytes(providedKey.ToString());
        if (!CryptographicOperations.FixedTimeEquals(providedBytes, _expectedBytes))
        {
            Logger.LogWarning(
                "Auth:Invalid X-Api-Key — {Method} {Path} — IP: {Ip} — TraceId: {TraceId}",
                Request.Method, Request.Path.Value, ip, Context.TraceIdentifier);
            AuditRejected("InvalidApiKey", ip);
            Context.Items[DetailItemKey] = InvalidDetail;
            return Task.FromResult(AuthenticateResult.Fail(InvalidDetail));
        }

        // The principal carries no claims; it only has to be authenticated under this scheme to
        // meet the fallback policy.
        var claims = new List<Claim>();
        var identity = new ClaimsIdentity(claims, SchemeName);
        var principal = new ClaimsPrincipal(identity);
        var ticket = new AuthenticationTicket(principal, SchemeName);
        return Task.FromResult(AuthenticateResult.Success(ticket));
    }

    /// <summary>
    /// Item key used by <see cref="HandleAuthenticateAsync"/> to surface the
    /// distinct outcome (missing vs. invalid) to the 401 ProblemDetails body.
    /// </summary>
    private const string DetailItemKey = "__recordnow_apikey_challenge_detail";

    private const string MissingDetail = "API key is required. Include the X-Api-Key header.";
    private const string InvalidDetail = "API key is invalid.";

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        // When no reason was stored, for example a challenge without a failed key check, the body
        // defaults to the missing-key message.
        var detail = Context.Items.TryGetValue(DetailItemKey, out var raw) && raw is string s
            ? s
            : MissingDetail;

        Response.StatusCode = StatusCodes.Status401Unauthorized;
        // The body follows the problem details shape, with the trace identifier as the instance so
        // a 401 can be matched to the logged warning.
        return Response.WriteAsJsonAsync(new
        {
            type = "https://httpstatuses.io/401",
            title = "Unauthorized",
            status = StatusCodes.Status401Unauthorized,
            detail,
            instance = Context.TraceIdentifier
        }, options: null, contentType: "application/problem+json");
    }
}

public enum ApiAuthenticationMode
{
    /// <summary>
    /// ApiKey is zero, so an absent or default Mode setting always selects API key authentication.
    /// </summary>
    ApiKey = 0,
    Entra = 1,
}
