/*
 * Builds and runs the web host: authentication config is validated first, then the sign-in wiring
 * is picked from two flags, the WebUI auth mode and the API auth mode returned by the consistency
 * check. When both are Entra, Microsoft.Identity.Web signs users in and acquires API tokens. When
 * only the WebUI is Entra, a hand-built cookie plus OpenID Connect pair is used. Otherwise only a
 * cookie scheme exists. The same API mode decides whether the device-validation HTTP client sends
 * an X-Api-Key header or gets the token handler, and whether the /auth/token endpoint is mapped at
 * all.
 */
using Zallevia.RecordNow.WebUI;
using Zallevia.RecordNow.WebUI.Auth;
using Zallevia.RecordNow.WebUI.FolderResolution;
using Zallevia.RecordNow.WebUI.Messages;
using Microsoft.AspNetCore.Authentication.OpenIdConnect;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.Extensions.Options;
using Microsoft.Identity.Web;
using Zallevia.RecordNow.Telemetry.ApplicationInsights;

public class Program {
    private static void Main(string[] args) {
        var builder = WebApplication.CreateBuilder(args);

        // AuthN preflight. Fail fast on unsafe auth config.
        var authSettings = builder.Configuration.GetSection("Authentication").Get<AuthenticationSettings>() ?? new();
        AuthenticationValidator.AssertEnvironmentSafety(builder.Environment.EnvironmentName, authSettings);

        builder.Services.Configure<AuthenticationSettings>(builder.Configuration.GetSection("Authentication"));

        var apiSettings = builder.Configuration.GetSection("RecordNowApi").Get<RecordNowApiSettings>() ?? new();
        // The returned mode, not apiSettings alone, drives every later Entra-versus-key branch in
        // this method.
        var apiMode = AuthenticationValidator.AssertApiAuthenticationConsistency(authSettings, apiSettings);

        builder.Services.Configure<RecordNowApiSettings>(builder.Configuration.GetSection("RecordNowApi"));

        var isEntra = authSettings.Mode == AuthenticationMode.Entra;
        // --- AuthN (Microsoft Entra) ---------------------
        // WebUI signs users in via OIDC; the API is called with Entra access tokens.
        var apiUsesEntra = apiMode == RecordNowApiAuthenticationMode.Entra;
        
        if (isEntra && apiUsesEntra) {
            builder.Services
                .AddMicrosoftIdentityWebAppAuthentication(builder.Configuration, "Authentication:Entra")
                .EnableTokenAcquisitionToCallDownstreamApi(apiSettings.Scopes)
                .AddInMemoryTokenCaches();

            // Turning off inbound claim mapping keeps claim types as issued instead of renamed to
            // the long URI forms. The email scope is added only if absent, so it is never
            // duplicated.
            builder.Services.Configure<OpenIdConnectOptions>("OpenIdConnect", options => {
                options.MapInboundClaims = false;
                if (!options.Scope.Contains("email")) options.Scope.Add("email");
            });
        } else if (isEntra) {
            // Sign-in only, with no downstream token acquisition. SaveTokens is false, so tokens
            // are not kept in the auth cookie.
            var entra = authSettings.Entra;
            builder.Services.AddAuthentication(options => {
                options.DefaultScheme = "Cookies";
                options.DefaultChallengeScheme = "OpenIdConnect";
            }).AddCookie().AddOpenIdConnect(options => {
                // Trimming the trailing slash means Instance works with or without one: exactly
                // one slash separates it from TenantId, and "/v2.0" is appended.
                options.Authority = entra.Instance.TrimEnd('/') + "/" + entra.TenantId + "/v2.0";
                options.ClientId = entra.ClientId;
                options.ClientSecret = entra.ClientSecret;
                options.CallbackPath = entra.CallbackPath;
                options.ResponseType = "code";
                options.MapInboundClaims = false;
                options.SaveTokens = false;
                options.Scope.Clear();
                options.Scope.Add("openid");
                options.Scope.Add("profile");
                options.Scope.Add("email");
                // The same public redirect is set on the authorize request and on the code
                // redemption, because the token endpoint rejects a redirect URI that differs from
                // the one used to obtain the code.
                if (!string.IsNullOrWhiteSpace(entra.PublicOrigin)) {
                    var publicRedirect = entra.PublicOrigin.TrimEnd('/') + entra.CallbackPath;
                    options.Events = new OpenIdConnectEvents {
                        OnRedirectToIdentityProvider = ctx => {
                            ctx.ProtocolMessage.RedirectUri = publicRedirect;
                            return Task.CompletedTask;
                        },
                        OnAuthorizationCodeReceived = ctx => {
                            if (ctx.TokenEndpointRequest is not null) ctx.TokenEndpointRequest.RedirectUri = publicRedirect;
                            return Task.CompletedTask;
                        }
                    };
                }
            });
        } else {
            // With no Entra, only a cookie scheme is registered and no challenge handler exists.
            builder.Services.AddAuthentication("Cookies").AddCookie();
        }

        // --- User-facing messages (public, non-secret; bound from configuration) ---
        builder.Services.AddOptions<RecordNowMessageOptions>()
            .Bind(builder.Configuration.GetSection("RecordNowMessages"))
            .PostConfigure(o => o.ApplyDefaultsForBlanks());

        // Makes HttpContext available to CurrentUserContext / the API auth
        // handler below.
        builder.Services.AddHttpContextAccessor();

        // --- Shared current-user context -------------
        builder.Services.AddScoped<ICurrentUserContext, CurrentUserContext>();
        builder.Services.AddScoped<IRecordingDestinationFolderResolver, RecordingDestinationFolderResolver>();

        // The Launch page also answers at the site root.
        builder.Services.AddRazorPages(options => options.Conventions.AddPageRoute("/Launch", "/"));
        // With adaptive sampling off, telemetry items are not dropped by the SDK under load.
        builder.Services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
        builder.Services.AddRecordNowTelemetry();

        // Server-side device validation against the API (Entra token or X-Api-Key from the WebUI host).
        builder.Services.Configure<DeviceValidationSettings>(builder.Configuration.GetSection("RecordNow:DeviceValidation"));
        var deviceValidationClient = builder.Services.AddHttpClient<IDeviceValidationService, DeviceValidationService>(client => {
            // If BaseUrl is unset, calls go to localhost port 7071.
            var baseUrl = string.IsNullOrWhiteSpace(apiSettings.BaseUrl) ? "https://localhost:7071" : apiSettings.BaseUrl;
            client.BaseAddress = new Uri(baseUrl);
            client.Timeout = TimeSpan.FromSeconds(60);
            if (!apiUsesEntra) {
                // A null ApiKey still sends the header, with an empty value.
                client.DefaultRequestHeaders.Add("X-Api-Key", apiSettings.ApiKey ?? string.Empty);
            }
        });
        if (apiUsesEntra) {
            // AddHttpMessageHandler resolves the handler from DI, so it must be registered;
            // transient gives each handler pipeline its own instance.
            builder.Services.AddTransient<RecordNowApiTokenHandler>();
            deviceValidationClient.AddHttpMessageHandler<RecordNowApiTokenHandler>();
        }
        // The named client that ApiWarmupService asks the factory for.
        builder.Services.AddHttpClient(ApiWarmupService.HttpClientName);
        builder.Services.AddHostedService<ApiWarmupService>();

        builder.Services.Configure<ForwardedHeadersOptions>(options => {
            options.ForwardedHeaders = ForwardedHeaders.XForwardedFor | ForwardedHeaders.XForwardedHost | ForwardedHeaders.XForwardedProto;
            // Forwarded headers are accepted only from the known proxies (the loopback addresses by default).
        });

        // Session state needs an IDistributedCache. The in-memory one is per process, so sessions
        // do not survive restarts or span instances.
        builder.Services.AddDistributedMemoryCache();
        builder.Services.AddSession(options => {
            // After 15 idle minutes the session, and any launch context stored in it, is dropped.
            options.IdleTimeout = TimeSpan.FromMinutes(15);
            options.Cookie.HttpOnly = true;
            options.Cookie.IsEssential = true;
            options.Cookie.SameSite = SameSiteMode.Strict;
        });

        var app = builder.Build();
        // Runs first so later middleware, such as HTTPS redirection and authentication redirects,
        // sees the client's scheme and host rather than the proxy's.
        app.UseForwardedHeaders();
        if (!app.Environment.IsDevelopment()) {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }
        // Error status codes without a body re-run /Error; a 404 becomes /Error?code=404.
        app.UseStatusCodePagesWithReExecute("/Error", "?code={0}");

        // Redirection stays on unless the setting is explicitly false.
        if (app.Configuration.GetValue<bool>("RecordNow:HttpsRedirection", true)) {
            app.UseHttpsRedirection();
        }

        app.UseStaticFiles();
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        // Session comes before endpoint mapping so pages and the endpoints below can read
        // ctx.Session.
        app.UseSession();
        app.MapRazorPages();

        // POST only, so a plain link or GET cannot wipe the session; the redirect is a temporary
        // 302.
        app.MapPost("/session/clear", (HttpContext ctx) => {
            ctx.Session.Clear();
            return Results.Redirect("/launch", permanent: false);
        });

        if (apiUsesEntra) {
            app.MapGet("/auth/token", async (HttpContext ctx, ITokenAcquisition tokenAcquisition, IOptions<RecordNowApiSettings> apiOpts) => {
                // no-store keeps the access token out of browser and proxy caches.
                ctx.Response.Headers.CacheControl = "no-store";
                if (ctx.User is not { Identity.IsAuthenticated: true }) {
                    return Results.Unauthorized();
                }

                try {
                    var accessToken = await tokenAcquisition.GetAccessTokenForUserAsync(apiOpts.Value.Scopes, user: ctx.User);
                    return Results.Json(new { accessToken });
                } catch (MicrosoftIdentityWebChallengeUserException) {
                    return Results.Unauthorized();
                }
            });
        }

        app.Run();
    }
}
