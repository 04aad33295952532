/*
 * Builds and runs the recording API as one minimal-API web host. The setup runs in two phases.
 * Before `Build`, it registers validated options, the authentication mode, the Panopto SOAP
 * wrappers, a Pearl client (real or null), the timetable provider, CORS and the Swagger document.
 * After `Build`, it lays out the middleware in a fixed order and maps the record-now, timetable,
 * Panopto, health and Pearl endpoints. Flags read once at start-up (lectern check, loopback
 * mapping, simulated IPs) are captured by the local `EnforceRecorderAccessPolicy`, which the start
 * and stop endpoints call before they touch the recording service. Nothing is read from
 * configuration again after start-up except through options and the per-scope timetable choice.
 */
using Zallevia.RecordNow.Api.Authentication;
using Zallevia.RecordNow.Api.Contracts;
using Zallevia.RecordNow.Api.HealthChecks;
using Zallevia.RecordNow.Api.Middleware;
using Zallevia.RecordNow.Api.Pearl;
using Zallevia.RecordNow.Api.Telemetry;
using Zallevia.RecordNow.Abstractions;
using Zallevia.RecordNow.Telemetry.ApplicationInsights;
using Zallevia.Timetable.Service.Domain;
using Zallevia.Timetable.Service.Interfaces;
using Zallevia.Timetable.Service.TimetableProviders;
using Zallevia.Panopto.Service;
using Zallevia.Panopto.Service.Domain;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Service;
using Zallevia.RecordNow.Service.Domain;
using Zallevia.RecordNow.Service.Interfaces;
using Zallevia.Pearl.Apim.Rest;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Options;
using RemoteRecorderManagement;

/// <summary>
/// Besides holding `Main`, this type is the category for every `ILogger&lt;Program&gt;` the
/// endpoints and the exception handler use. Its log lines therefore share one category name.
/// </summary>
public class Program
{
    /// <summary>
    /// All service registrations must happen before `builder.Build()`. After that call the
    /// collection is fixed and only middleware and endpoints can be added. Configuration includes
    /// command-line arguments, so values passed as `--Key=Value` (as `ServiceConfiguration.ToArgs`
    /// produces) override file settings.
    /// </summary>
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // With adaptive sampling switched off, Application Insights keeps every telemetry item
        // instead of thinning it under load. Volume then grows with traffic.
        builder.Services.AddApplicationInsightsTelemetry(o => o.EnableAdaptiveSampling = false);

        // The processor is added to the Application Insights telemetry pipeline, so every item
        // passes through it before it is sent. The next call adds the RecordNow telemetry
        // services, including the `IAuditLog` resolved further down.
        builder.Services.AddApplicationInsightsTelemetryProcessor<HealthCheckTelemetryFilter>();
        builder.Services.AddRecordNowTelemetry();

        // `ValidateOnStart` makes an empty `BaseUrl` or SOAP path stop the host while it starts,
        // rather than at the first request that reads `IOptions<PanoptoOptions>`. Each `Validate`
        // message becomes part of the start-up failure.
        builder.Services
            .AddOptions<PanoptoOptions>()
            .Bind(builder.Configuration.GetSection("Panopto"))
            .Validate(o => !string.IsNullOrWhiteSpace(o.BaseUrl), "Panopto:BaseUrl must be configured.")
            .Validate(o => !string.IsNullOrWhiteSpace(o.RemoteRecorderManagementPath), "Panopto:RemoteRecorderManagementPath must be configured.")
            .Validate(o => !string.IsNullOrWhiteSpace(o.SessionManagementPath), "Panopto:SessionManagementPath must be configured.")
            .ValidateOnStart();

        // Only one folder rule is enforced inline. If `UsePersonalFolder` is false,
        // `DefaultFolderId` must be a real id. For example, a missing `RecordNow:DefaultFolderId`
        // binds as `Guid.Empty` and fails start-up unless `UsePersonalFolder` is true.
        builder.Services
            .AddOptions<RecordNowOptions>()
            .Bind(builder.Configuration.GetSection("RecordNow"))
            .Validate(o => o.UsePersonalFolder || o.DefaultFolderId != Guid.Empty,
                "RecordNow:DefaultFolderId must be configured with a valid Panopto folder GUID when RecordNow:UsePersonalFolder is false.")
            .ValidateOnStart();

        // Registered as an extra validator beside the inline Validate above. Both run at start-up
        // because of ValidateOnStart.
        builder.Services.AddSingleton<IValidateOptions<RecordNowOptions>, PersonalFolderOptionsValidator>();

        // The extension both registers authentication and returns the chosen mode. The mode is
        // kept in a local because the Swagger setup below needs it to pick which security scheme
        // to describe.
        var apiAuthMode = builder.AddRecordNowAuthentication();

        // Swagger options are bound without validation. Whether Swagger is served at all is
        // decided later from the environment and `Swagger:EnableInProduction`.
        builder.Services.Configure<SwaggerOptions>(builder.Configuration.GetSection("Swagger"));

        // The gateway address is only required while the gateway is on. For example,
        // `Enabled=true` with a blank `BaseUrl` fails start-up, while `Enabled=false` accepts any
        // `BaseUrl`, including none.
        builder.Services
            .AddOptions<PearlGatewayOptions>()
            .Bind(builder.Configuration.GetSection("PearlControlGateway"))
            .Validate(o => !o.Enabled || !string.IsNullOrWhiteSpace(o.BaseUrl),
                "PearlControlGateway:BaseUrl must be set when Enabled=true.")
            .ValidateOnStart();

        // The flag is read straight from configuration because the client has to be chosen at
        // registration, before options exist. When it is off, the null client takes its place, so
        // consumers always resolve IApimPearlClient.
        if (builder.Configuration.GetValue<bool>("PearlControlGateway:Enabled"))
        {
            // A typed client is registered, so each resolved `HttpApimPearlClient` gets an
            // `HttpClient` from the factory with the settings below applied.
            builder.Services.AddHttpClient<IApimPearlClient, HttpApimPearlClient>(client =>
            {
                // The address is read from configuration directly, the same key the options check
                // above validates. When the gateway is enabled, start-up validation has already
                // rejected a blank value.
                var baseUrl = builder.Configuration["PearlControlGateway:BaseUrl"] ?? "";
                // The base address is only set when the value is not blank, so a blank value
                // leaves the client with no base address rather than throwing in the `Uri`
                // constructor.
                if (!string.IsNullOrWhiteSpace(baseUrl))
                    client.BaseAddress = new Uri(baseUrl);
                // A slow gateway is cut off after 10 s, so it cannot hold a request open for the
                // default 100 s.
                client.Timeout = TimeSpan.FromSeconds(10);
            });
        }
        else
        {
            // The null client is transient, and every consumer, including the Pearl endpoints
            // mapped near the end, resolves it in place of the HTTP one.
            builder.Services.AddTransient<IApimPearlClient, NullApimPearlClient>();
        }

        // The binding factory is a singleton because it only builds bindings. The SOAP wrappers
        // below are scoped, so each request gets its own instances.
        builder.Services.AddSingleton<IPanoptoBindingFactory, PanoptoBindingFactory>();
        // The recorder wrapper is scoped. The access policy, the availability handler and the
        // probe all receive the request's own instance as a handler parameter.
        builder.Services.AddScoped<IRemoteRecorderManagementService, RemoteRecorderManagementService>();
        // `ISessionManagementService` is `IDisposable`, and a scoped registration means the
        // container disposes the request's instance when the request ends.
        builder.Services.AddScoped<ISessionManagementService, SessionManagementService>();
        // Availability and the services after it are scoped too, so within one request they share
        // the same Panopto wrapper instances.
        builder.Services.AddScoped<IRoomAvailabilityService, RoomAvailabilityService>();
        builder.Services.AddScoped<IRecordingFolderResolver, RecordingFolderResolver>();
        builder.Services.AddScoped<IRecordNowService, RecordNowService>();
        builder.Services.AddScoped<IRecorderContextResolver, RecorderContextResolver>();
        // The factory is a singleton and builds separate SessionManagement wrappers for a given
        // user. These are created and owned by whoever calls it, not by the request scope.
        builder.Services.AddSingleton<ISessionManagementServiceFactory, SessionManagementServiceFactory>();

        // The check carries a "readiness" tag, but `/health` below is mapped without a predicate,
        // so it runs every registered check.
        builder.Services.AddHealthChecks()
            .AddCheck<PanoptoConfigHealthCheck>("panopto-config", tags: new[] { "readiness" });

        // Blank entries are dropped and the rest trimmed. With no configured origins the policy
        // allows none, so cross-origin browser calls fail.
        var corsOrigins = builder.Configuration.GetSection("Cors:AllowedOrigins").Get<string[]>()?
            .Where(o => !string.IsNullOrWhiteSpace(o))
            .Select(o => o.Trim())
            .ToArray() ?? Array.Empty<string>();

        // The policy name must match the `UseCors("RecordNowCors")` call in the pipeline. With an
        // empty origins list, as the code above allows, no cross-origin request is allowed.
        builder.Services.AddCors(options =>
        {
            // `AllowAnyHeader` lets a browser page send custom headers such as `X-Api-Key` to the
            // API from an allowed origin. The desktop passes its web front end's loopback address
            // as `Cors:AllowedOrigins:0`.
            options.AddPolicy("RecordNowCors", policy =>
            {
                policy.WithOrigins(corsOrigins)
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
        });

        // Custom timetable settings are bound whether or not `Custom` is the selected provider.
        // They are only read when that provider is resolved.
        builder.Services.Configure<Zallevia.Timetable.Service.Settings.CustomApiOptions>(
            builder.Configuration.GetSection("Timetable:CustomApi"));
        // Both timetable implementations are always registered. The factory below picks one, so
        // the unused one is never constructed.
        builder.Services.AddHttpClient<CustomApiTimetableService>();
        builder.Services.AddScoped<PanoptoSyntheticTimetableProvider>();
        // The provider is picked per scope from Timetable:Provider, which defaults to "Custom". An
        // unknown value only throws when the first request resolves ITimetableService, not at
        // start-up.
        builder.Services.AddScoped<ITimetableService>(sp =>
        {
            // Configuration is read on each resolution, once per scope. For example, the desktop
            // starts the API with `Timetable:Provider=Panopto`, which resolves
            // `PanoptoSyntheticTimetableProvider`. Any value other than `Custom` or `Panopto`
            // throws at resolution, which the exception handler turns into a 500.
            var provider = sp.GetRequiredService<IConfiguration>()["Timetable:Provider"] ?? "Custom";
            return provider switch
            {
                "Custom"  => sp.GetRequiredService<CustomApiTimetableService>(),
                "Panopto" => sp.GetRequiredService<PanoptoSyntheticTimetableProvider>(),
                _         => throw new InvalidOperationException($"Unknown timetable provider '{provider}'.")
            };
        });

        // The endpoints explorer exposes the minimal-API routes to Swagger generation. Without it,
        // the `Map*` endpoints below would be missing from the document.
        builder.Services.AddEndpointsApiExplorer();
        // Everything in this block only shapes the generated OpenAPI document and the UI. It does
        // not enforce any authentication itself.
        builder.Services.AddSwaggerGen(options =>
        {
            // The document name "v1" must match the `/swagger/v1/swagger.json` path that
            // `UseSwaggerUI` points to further down.
            options.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo
            {
                Title       = "Zallevia Capture Start service",
                Version     = "v1",
                Description =
                    "## Overview\r\n\r\n" +
                    "The **Zallevia Capture Start service** is the backend that powers ad-hoc lecture-capture recording\r\n" +
                    "in a teaching room. It connects the browser-first WebUI with Panopto's SOAP scheduling\r\n" +
                    "API and the institution timetable system.\r\n\r\n" +
                    "Use this portal to explore the available endpoints, understand the request/response contracts,\r\n" +
                    "and test calls against the connected Panopto instance.\r\n\r\n" +
                    "---\r\n\r\n" +
                    "## Typical workflow\r\n\r\n" +
                    "1. Staff scan a room QR code or visit a room sign-in link containing `?recorderId=<guid>`.\r\n" +
                    "2. The UI calls `GET /api/record-now/recorder/{recorderId}` to resolve the room display name.\r\n" +
                    "3. The UI calls `GET /api/panopto/availability?recorderId=<guid>` to confirm the recorder is free.\r\n" +
                    "4. Staff confirm and the UI calls `POST /api/record-now/start`.\r\n" +
                    "5. The UI polls `GET /api/record-now/status/{sessionId}` until `state` reaches `Recording`.\r\n" +
                    "6. Staff stop the recording via `POST /api/record-now/stop/{sessionId}`.\r\n\r\n" +
                    "---\r\n\r\n" +
                    "## Notes\r\n\r\n" +
                    "- All timestamps are **UTC**. Clients are responsible for converting to local time for display.\r\n" +
                    "- The Panopto SOAP API is called over SOAP/WCF; most endpoints complete within 1–3 seconds under\r\n" +
                    "  normal network conditions.",
                Contact = new Microsoft.OpenApi.Models.OpenApiContact
                {
                    Name = "Your institution's support team"
                }
            });

            // The described scheme follows the mode returned by `AddRecordNowAuthentication`.
            // Entra gets a bearer-token scheme, and every other mode falls through to the
            // `X-Api-Key` header scheme.
            if (apiAuthMode == ApiAuthenticationMode.Entra)
            {
                // An HTTP "bearer" scheme makes Swagger UI add the `Bearer ` prefix itself, which
                // is why the description asks for the bare token.
                options.AddSecurityDefinition("Bearer", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Type = Microsoft.OpenApi.Models.SecuritySchemeType.Http,
                    Scheme = "bearer",
                    BearerFormat = "JWT",
                    In = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Description = "Microsoft Entra access token required for all endpoints. Paste the token value only (no 'Bearer ' prefix)."
                });

                // A global requirement with an empty scope list applies the scheme to every
                // operation in the document.
                options.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            // The reference id must equal the name given to
                            // `AddSecurityDefinition` ("Bearer"), or the requirement points at no
                            // scheme.
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id   = "Bearer"
                            }
                        },
                        Array.Empty<string>()
                    }
                });
            }
            else
            {
                // An API-key scheme in a header named `X-Api-Key` makes Swagger UI send the pasted
                // key on each trial call.
                options.AddSecurityDefinition("X-Api-Key", new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                {
                    Type        = Microsoft.OpenApi.Models.SecuritySchemeType.ApiKey,
                    In          = Microsoft.OpenApi.Models.ParameterLocation.Header,
                    Name        = "X-Api-Key",
                    Description = "API key required for all endpoints. Obtain from your institution's support team."
                });

                // This is the same global requirement as the Entra branch, but bound to the
                // API-key scheme.
                options.AddSecurityRequirement(new Microsoft.OpenApi.Models.OpenApiSecurityRequirement
                {
                    {
                        new Microsoft.OpenApi.Models.OpenApiSecurityScheme
                        {
                            // The id must match the "X-Api-Key" definition name above.
                            Reference = new Microsoft.OpenApi.Models.OpenApiReference
                            {
                                Type = Microsoft.OpenApi.Models.ReferenceType.SecurityScheme,
                                Id   = "X-Api-Key"
                            }
                        },
                        Array.Empty<string>()
                    }
                });
            }

            // Include XML documentation from all contributing assemblies
            foreach (var assemblyName in new[]
            {
                "Zallevia.RecordNow.Api",
                "Zallevia.RecordNow.Service",
                "Zallevia.Panopto.Service",
                "Zallevia.Timetable.Service"
            })
            {
                // XML docs are optional. A missing file just leaves its summaries out of the
                // Swagger document.
                var xmlFile = Path.Combine(AppContext.BaseDirectory, $"{assemblyName}.xml");
                // Only the files that exist next to the running assembly are included. Summaries
                // from assemblies without a file are left out.
                if (File.Exists(xmlFile))
                    options.IncludeXmlComments(xmlFile);
            }
        });

        // The options checks marked `ValidateOnStart` run when the host starts in `app.Run()`, not
        // here. Configuration problems therefore show up at that call.
        var app = builder.Build();

        // In production Swagger stays off unless Swagger:EnableInProduction is true.
        var swaggerEnabled = app.Environment.IsDevelopment()
            || app.Configuration.GetValue<bool>("Swagger:EnableInProduction");

        // The start-up log records both inputs and the effective result, so a missing Swagger UI
        // can be traced to the environment or the flag.
        app.Logger.LogInformation(
            "Swagger: environment={Environment} enabledInProduction={Flag} effective={Effective}",
            app.Environment.EnvironmentName,
            app.Configuration.GetValue<bool>("Swagger:EnableInProduction"),
            swaggerEnabled);

        // This line is a fixed text and does not inspect the registered checks.
        app.Logger.LogInformation(
            "HealthChecks: registered [panopto-config] at /health.");

        // Every unhandled exception becomes a generic problem+json 500 that carries only the trace
        // id, so the exception detail stays in the logs.
        app.UseExceptionHandler(errorApp =>
        {
            errorApp.Run(async context =>
            {
                // The logger is resolved from the failing request's services, so it exists even
                // when the failure happened before the endpoint ran.
                var logger  = context.RequestServices.GetRequiredService<ILogger<Program>>();
                var feature = context.Features.Get<IExceptionHandlerFeature>();
                // `feature` can be null when the handler is reached without a recorded exception.
                // `ex` is then null and the entry is logged without exception detail.
                var ex      = feature?.Error;

                logger.LogError(
                    ex,
                    "Unhandled exception on {Method} {Path} — TraceId: {TraceId}",
                    context.Request.Method,
                    context.Request.Path,
                    context.TraceIdentifier);

                // The status and content type must be set before the body is written. Once
                // `WriteAsJsonAsync` starts the response, headers can no longer change.
                context.Response.StatusCode  = StatusCodes.Status500InternalServerError;
                context.Response.ContentType = "application/problem+json";

                // The body carries only fixed texts and the trace id. The same trace id appears in
                // the log line above, which links the client's error to the logged exception.
                await context.Response.WriteAsJsonAsync(new
                {
                    type   = "https://httpstatuses.io/500",
                    title  = "An unexpected error occurred.",
                    status = 500,
                    traceId = context.TraceIdentifier
                });
            });
        });

        // HTTPS redirection defaults to on outside Development. RecordNow:HttpsRedirection=false
        // switches it off.
        if (!app.Environment.IsDevelopment()
            && app.Configuration.GetValue<bool>("RecordNow:HttpsRedirection", true))
        {
            // The desktop starts this API on a plain-HTTP loopback address with the `Production`
            // environment, so it passes `RecordNow:HttpsRedirection=false`. Otherwise callers
            // would be redirected to an HTTPS port that is not listening.
            app.UseHttpsRedirection();
        }
        // CORS runs before authentication, so a browser preflight (OPTIONS) request from an
        // allowed origin is answered without needing credentials.
        app.UseCors("RecordNowCors");
        // Static files are served ahead of authentication and authorisation, so any file under the
        // web root is returned without credentials.
        app.UseStaticFiles();
        // The Swagger middleware, like static files, sits before authentication in the pipeline,
        // so when Swagger is enabled its UI and JSON are answered without credentials.
        if (swaggerEnabled)
        {
            // Registered before UseSwagger so that every /swagger request is logged before the
            // Swagger middleware answers it.
            app.Use(async (context, next) =>
            {
                // `StartsWithSegments` matches `/swagger` and any path below it, such as
                // `/swagger/v1/swagger.json`, but not `/swaggerui`.
                if (context.Request.Path.StartsWithSegments("/swagger"))
                {
                    // The source IP is taken from the connection as-is. No forwarded-header
                    // handling is set up in this pipeline.
                    var logger = context.RequestServices.GetRequiredService<ILogger<Program>>();
                    logger.LogInformation(
                        "Swagger:Access — {Method} {Path} — IP: {Ip} — TraceId: {TraceId}",
                        context.Request.Method,
                        context.Request.Path.Value,
                        context.Connection.RemoteIpAddress?.ToString() ?? "unknown",
                        context.TraceIdentifier);
                }
                // `next()` is always awaited, so this middleware only logs and never blocks or
                // answers a request.
                await next();
            });

            // `UseSwagger` serves the generated JSON, and `UseSwaggerUI` serves the browser page
            // that reads it from the path named below.
            app.UseSwagger();
            app.UseSwaggerUI(ui =>
            {
                // The path must follow the document name given to `SwaggerDoc` ("v1").
                ui.SwaggerEndpoint("/swagger/v1/swagger.json", "Zallevia Capture Start service v1");
                ui.DocumentTitle = "Zallevia Capture Start service";
                // The text is injected into the Swagger UI page's head as-is, adding a banner
                // above the standard page.
                ui.HeadContent = "<style>\r\n" +
                    "#zallevia-banner {\r\n" +
                    "    background: #1c1c28;\r\n" +
                    "    color: #fff;\r\n" +
                    "    padding: 10px 24px;\r\n" +
                    "    font-family: \"Helvetica Neue\", Arial, sans-serif;\r\n" +
                    "    font-size: 13px;\r\n" +
                    "    letter-spacing: 0.03em;\r\n" +
                    "    display: flex;\r\n" +
                    "    align-items: center;\r\n" +
                    "    gap: 16px;\r\n" +
                    "    border-bottom: 3px solid #007f7c;\r\n" +
                    "}\r\n" +
                    "#zallevia-banner .institution { font-weight: 700; font-size: 14px; letter-spacing: 0.04em; }\r\n" +
                    "#zallevia-banner .sep         { opacity: 0.35; }\r\n" +
                    "#zallevia-banner .subtitle    { opacity: 0.75; font-size: 12px; }\r\n" +
                    "</style>\r\n" +
                    "<div id=\"zallevia-banner\">\r\n" +
                    "    <span class=\"institution\">Zallevia Capture Start</span>\r\n" +
                    "    <span class=\"sep\">|</span>\r\n" +
                    "    <span class=\"subtitle\">Service &ndash; Operational Recording Services Portal</span>\r\n" +
                    "</div>";
            });
        }

        // Authentication must run before authorisation, and both before the mapped endpoints.
        app.UseAuthentication();
        // Authorisation placed here applies to the endpoints mapped below. `/health` opts out with
        // `AllowAnonymous`.
        app.UseAuthorization();

        // ── Caller-PC access control ──
        // Recording start/stop on an enrolled recorder is bound to the lectern IP held in
        // the recorder's `LP=<ip>` ExternalId key. The `/recorder/{recorderId}` details
        // lookup stays unrestricted.

        var ipCheckLog = app.Services.GetRequiredService<ILoggerFactory>()
            .CreateLogger("RecordNow.IpCheck");

        // A simulated source IP is only honoured in Development and Test. In every other
        // environment the connection's own address is used.
        var allowSimulatedSourceIp = app.Environment.IsDevelopment()
            || app.Environment.IsEnvironment("Test");
        // Off by default. When on, a loopback caller is matched against this machine's IPv4
        // addresses, so a service running on the lectern PC itself can pass the LP= check.
        var loopbackIsThisMachine = app.Configuration.GetValue<bool>(
            "RecordNow:LoopbackCallerIsThisMachine", false);
        // On by default. It has to be set to false explicitly to switch off lectern binding.
        var lecternPcCheck = app.Configuration.GetValue<bool>(
            "RecordNow:LecternPcCheck", true);
        // The audit log is resolved once from the root provider and shared by every policy check,
        // like the flags above. These values are all fixed for the life of the process.
        var ipCheckAudit = app.Services.GetRequiredService<IAuditLog>();

        // Decides whether the caller may start or stop on this recorder; null means go on,
        // anything else is the 403 to return. When the LecternPcCheck setting is false, every call
        // passes and only a warning is logged.
        IResult? EnforceRecorderAccessPolicy(
            string endpoint, Guid recorderId, string physicalSourceIp, string? simulatedSourceIp,
            IRemoteRecorderManagementService recorders, string traceId)
        {
            // The desktop sets `RecordNow:LecternPcCheck` to the opposite of its
            // `SkipLecternPcCheck` setting. A skipped check arrives here as false, and every start
            // and stop passes.
            if (!lecternPcCheck)
            {
                ipCheckLog.LogWarning(
                    "IpCheck:Off — {Endpoint} — recorderId={RecorderId} sourceIp={SourceIp} traceId={TraceId} (switched off in settings)",
                    endpoint, recorderId, physicalSourceIp, traceId);
                return null;
            }

            // The recorder is looked up through the request's scoped SOAP wrapper, which costs one
            // Panopto call per checked start or stop.
            var recorder = recorders.GetRemoteRecorderById(recorderId);
            // `authorisedIp` stays null both for an unknown recorder and for a recorder whose
            // ExternalId has no `LP` key. `CallerIpAccessPolicy` tells these apart through the
            // recorder-found flag.
            string? authorisedIp = null;
            if (recorder is not null)
            {
                // `TryGet` writes its out value directly into `authorisedIp`. A bag without `LP`
                // leaves it unassigned by this code, as null.
                PanoptoExternalIdBag.Parse(recorder.ExternalId).TryGet("LP", out authorisedIp);
            }

            // Which source IP is used, physical or simulated, and how loopback is mapped onto this
            // machine's own IPv4 addresses, is settled by CallerIpAccessPolicy. This code only
            // acts on the result and logs the effective IP.
            var result = CallerIpAccessPolicy.Evaluate(
                recorder is not null, authorisedIp,
                physicalSourceIp, simulatedSourceIp, allowSimulatedSourceIp, loopbackIsThisMachine,
                loopbackIsThisMachine ? LocalMachineIpv4s() : null,
                out var effectiveIp, out var simulated);

            // `effectiveIp` and `simulated` come from `CallerIpAccessPolicy`. They record which
            // address was actually compared, so logs and audit events show that address rather
            // than the raw connection IP.
            switch (result)
            {
                // An unknown recorder is denied, not passed. `recorder` is null in this case, so
                // it is the only case that does not read `recorder.Name`.
                case CallerIpAccessResult.RecorderNotFound:
                    ipCheckLog.LogWarning(
                        "IpCheck:NoRecorder — {Endpoint} — recorderId={RecorderId} sourceIp={SourceIp} simulated={Simulated} traceId={TraceId}",
                        endpoint, recorderId, effectiveIp, simulated, traceId);
                    // `Access.Denied` audit events are written only for the two refusals.
                    // Enrolment-free recorders and allowed calls stay in the plain log.
                    ipCheckAudit.Record(new AuditEvent
                    {
                        Name        = "Access.Denied",
                        Class       = TelemetryClass.Security,
                        Actor       = effectiveIp,
                        Target      = recorderId.ToString(),
                        Outcome     = "RecorderNotFound",
                        CorrelationId = traceId
                    }.With("Endpoint", endpoint).With("Simulated", simulated.ToString()));
                    // The `reason` extension lets a client tell an unknown recorder from a wrong
                    // PC, while the title stays the same generic "Access denied." for both.
                    return Results.Problem(
                        "Access denied.",
                        statusCode: StatusCodes.Status403Forbidden,
                        extensions: new Dictionary<string, object?> { ["reason"] = "recorder-not-found" });

                // The recorder is known here, so recorder! is non-null.
                case CallerIpAccessResult.NotEnrolled:
                    // Not a lectern — no `LP=` enrolment key on this recorder.
                    // Logged but not an audit event.
                    ipCheckLog.LogWarning(
                        "IpCheck:NotEnrolled — {Endpoint} — recorderId={RecorderId} recorderName={RecorderName} sourceIp={SourceIp} simulated={Simulated} traceId={TraceId} — no LP= key, skipping IP check",
                        endpoint, recorderId, recorder!.Name, effectiveIp, simulated, traceId);
                    // A recorder without an `LP` key is not bound to any PC, so any caller may
                    // start or stop on it.
                    return null;

                case CallerIpAccessResult.Denied:
                    ipCheckLog.LogWarning(
                        "IpCheck:Denied — {Endpoint} — recorderId={RecorderId} recorderName={RecorderName} sourceIp={SourceIp} simulated={Simulated} traceId={TraceId}",
                        endpoint, recorderId, recorder!.Name, effectiveIp, simulated, traceId);
                    // This audit event carries the recorder name in addition to what the not-found
                    // event records, because the recorder is known here.
                    ipCheckAudit.Record(new AuditEvent
                    {
                        Name        = "Access.Denied",
                        Class       = TelemetryClass.Security,
                        Actor       = effectiveIp,
                        Target      = recorderId.ToString(),
                        Outcome     = "Denied",
                        CorrelationId = traceId
                    }.With("Endpoint", endpoint).With("RecorderName", recorder!.Name!).With("Simulated", simulated.ToString()));
                    // A 403 with reason "lectern-pc" is returned before the recording service is
                    // called, so nothing is booked in Panopto.
                    return Results.Problem(
                        "Access denied.",
                        statusCode: StatusCodes.Status403Forbidden,
                        extensions: new Dictionary<string, object?> { ["reason"] = "lectern-pc" });

                // Allowed and any later result values land here, so the request goes on. Adding a
                // new deny result means adding a case, or it will be allowed.
                default:
                    // An allowed call is logged at Information level, unlike the Warning level
                    // used for denials and skipped checks.
                    ipCheckLog.LogInformation(
                        "IpCheck:Allowed — {Endpoint} — recorderId={RecorderId} recorderName={RecorderName} sourceIp={SourceIp} simulated={Simulated} traceId={TraceId}",
                        endpoint, recorderId, recorder!.Name, effectiveIp, simulated, traceId);
                    // Null tells the calling endpoint to go on to the recording service.
                    return null;
            }
        }

        // The command is bound from the JSON body. `SimulatedSourceIp` travels in the same body
        // and is only honoured where `allowSimulatedSourceIp` is true.
        app.MapPost("/api/record-now/start", async (
            [Microsoft.AspNetCore.Mvc.FromBody] StartCommand command,
            IRecordNowService service,
            IRemoteRecorderManagementService recorders,
            HttpContext context,
            CancellationToken ct) =>
        {
            // With no recorderId, or an empty one, the IP check is skipped and StartAsync is left
            // to reject the command.
            if (command.RecorderId is { } recorderId && recorderId != Guid.Empty)
            {
                // A connection without a remote address, as with some in-process test hosts, is
                // passed to the policy as an empty string.
                var src = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
                // The endpoint text is a fixed label used in log lines and audit events, not the
                // request path.
                var denied = EnforceRecorderAccessPolicy(
                    "POST /api/record-now/start", recorderId, src, command.SimulatedSourceIp,
                    recorders, context.TraceIdentifier);
                // A refusal is returned as the endpoint's result, so the 403 problem body reaches
                // the caller unchanged.
                if (denied is not null)
                {
                    return denied;
                }
            }

            // Start failures such as a busy room come back inside the result, not as exceptions.
            // This endpoint therefore answers 200 for them too, and the body says whether the
            // start happened.
            var result = await service.StartAsync(command, ct);

            // Unlike the other record-now endpoints, the correlation header here carries the id
            // from the start result rather than the request's trace id.
            context.Response.Headers.Append("X-Correlation-Id", result.CorrelationId);
            return Results.Ok(result);
        })
        .WithTags("RecordNow")
        .WithSummary("Start a recording")
        .WithDescription(
            "Schedules and starts a Panopto recording session for the specified room/recorder.\r\n\r\n" +
            "The service validates availability (checking existing Panopto bookings and, optionally,\r\n" +
            "the timetable system), creates the session in Panopto, and returns the session details\r\n" +
            "immediately. The recorder itself may take a few seconds to begin capturing — poll\r\n" +
            "`GET /api/record-now/status/{sessionId}` until `state` reaches `Recording`.\r\n\r\n" +
            "**Required field:** `recorderId` — the Panopto recorder GUID from the room QR code or sign-in link.\r\n\r\n" +
            "**On failure:** `canStart` will be `false` and `failureReason` will indicate whether the\r\n" +
            "room is unavailable, the recorder was not found, or another condition prevented the start.")
        .Produces<StartResult>(StatusCodes.Status200OK);

        // The simulated IP comes from the query string here, because the stop request has no body.
        app.MapPost("/api/record-now/stop/{sessionId:guid}", async (
            Guid sessionId,
            [Microsoft.AspNetCore.Mvc.FromQuery] string? simulatedSourceIp,
            IRecordNowService service,
            IRemoteRecorderManagementService recorders,
            HttpContext context,
            CancellationToken ct) =>
        {
            // The stop request carries only a session id, so the recorder comes from the in-memory
            // tracker. A session this instance does not track, for example after a restart, has no
            // recorder to check and goes straight to StopAsync.
            var recorderId = service.GetTrackedRecorderId(sessionId);
            // The tracker only knows sessions started through this running instance, so the check
            // depends on in-process state.
            if (recorderId is { } rid)
            {
                // The same connection-address rule as the start endpoint applies.
                var src = context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
                var denied = EnforceRecorderAccessPolicy(
                    "POST /api/record-now/stop/{sessionId}", rid, src, simulatedSourceIp,
                    recorders, context.TraceIdentifier);
                if (denied is not null)
                {
                    return denied;
                }
            }

            // Stopping runs only after the policy allowed the call, or after it was skipped for an
            // untracked session.
            var result = await service.StopAsync(sessionId, ct);
            // Unlike start, the correlation header here is the request's trace id.
            context.Response.Headers.Append("X-Correlation-Id", context.TraceIdentifier);
            return Results.Ok(result);
        })
        .WithTags("RecordNow")
        .WithSummary("Stop a recording")
        .WithDescription(
            "Sends a stop command to the Panopto session identified by `sessionId`.\r\n\r\n" +
            "The command is forwarded to the Panopto SOAP API which instructs the recorder to finish\r\n" +
            "capturing and begin processing. The response confirms whether the stop was accepted.\r\n\r\n" +
            "After stopping, the session transitions through `Stopping` → `Completed` in Panopto.\r\n" +
            "Poll `GET /api/record-now/status/{sessionId}` if you need to confirm the final state.")
        .Produces<StopResult>(StatusCodes.Status200OK);

        // Status reads have no lectern check, so any authenticated caller can poll any session id.
        app.MapGet("/api/record-now/status/{sessionId:guid}", async (
            Guid sessionId,
            IRecordNowService service,
            HttpContext context,
            CancellationToken ct) =>
        {
            // The result is always returned with 200. Unknown or failed lookups are expressed in
            // the body's state.
            var result = await service.GetStatusAsync(sessionId, ct);
            context.Response.Headers.Append("X-Correlation-Id", context.TraceIdentifier);
            return Results.Ok(result);
        })
        .WithTags("RecordNow")
        .WithName("RecordNow_Status")
        .WithSummary("Get recording status")
        .WithDescription(
            "Returns the current state and timing details for a Panopto recording session.\r\n\r\n" +
            "Poll this endpoint after `POST /api/record-now/start` to track the session lifecycle.\r\n" +
            "The expected sequence is: `Scheduled` → `Starting` → `Recording` → `Stopping` → `Completed`.\r\n\r\n" +
            "**Recommended polling interval:** every 3–5 seconds. Transition from `Starting` to\r\n" +
            "`Recording` typically takes 5–30 seconds depending on recorder hardware.\r\n\r\n" +
            "Returns `Unknown` if the session state cannot be determined — treat as transient and retry once.")
        .Produces<StatusResult>(StatusCodes.Status200OK);

        // Only the query's recorder id is used. There is no empty-id or IP check here, so an empty
        // id is passed to the service as-is.
        app.MapGet("/api/record-now/active", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] Guid recorderId,
            IRecordNowService service,
            HttpContext context,
            CancellationToken ct) =>
        {
            // The service matches against its in-memory tracker, so after a restart this reports
            // no active recording even if Panopto is still recording.
            var result = await service.GetActiveForRecorderAsync(recorderId, ct);
            context.Response.Headers.Append("X-Correlation-Id", context.TraceIdentifier);
            return Results.Ok(result);
        })
        .WithTags("RecordNow")
        .WithName("RecordNow_Active")
        .WithSummary("Find an active recording to restore")
        .WithDescription(
            "Returns the Capture Start recording currently active on the given `recorderId`, if any, so the\r\n" +
            "WebUI can restore its control surface after the browser was closed and reopened.\r\n\r\n" +
            "A match is returned only when this API instance is tracking an in-window session for that\r\n" +
            "recorder AND Panopto reports the recorder is `Recording`. It never attaches to arbitrary or\r\n" +
            "timetabled Panopto sessions. Returns `hasActiveRecording: false` otherwise.\r\n\r\n" +
            "Note: the tracker is in-memory, so this does not survive an API restart (the recording\r\n" +
            "itself continues in Panopto regardless).")
        .Produces<ActiveRecordingResult>(StatusCodes.Status200OK);

        // The details lookup is read-only and has no lectern check.
        app.MapGet("/api/record-now/recorder/{recorderId:guid}", (
            Guid recorderId,
            IRemoteRecorderManagementService recorders) =>
        {
            // The :guid route constraint still accepts the all-zero GUID, so it is rejected here.
            if (recorderId == Guid.Empty)
                return Results.BadRequest("recorderId must not be empty.");

            // One SOAP call resolves the recorder. A null answer means Panopto does not know the
            // id and becomes a 404.
            var rec = recorders.GetRemoteRecorderById(recorderId);
            if (rec is null)
                return Results.NotFound($"Recorder '{recorderId}' not found in Panopto.");

            // The lectern IP is parsed from the same `LP` key that the access policy checks.
            string? authorisedLecternIp = null;
            PanoptoExternalIdBag.Parse(rec.ExternalId)
                .TryGet("LP", out authorisedLecternIp);

            // Devices may be null, which counts as no devices. A recorder then reports neither
            // camera nor audio.
            var devices = rec.Devices ?? Array.Empty<RemoteRecorderDevice>();
            // Three capture-card and USB device types count as a camera. For example, a recorder
            // with only an `Audio` device reports `HasCamera=false` and `HasAudio=true`.
            var hasCamera = devices.Any(d =>
                d.DeviceType is RemoteRecorderDeviceType.CaptureCardHD2
                    or RemoteRecorderDeviceType.UsbFrontFacing
                    or RemoteRecorderDeviceType.UsbRearFacing);
            // Audio is detected only from the `Audio` device type.
            var hasAudio = devices.Any(d =>
                d.DeviceType is RemoteRecorderDeviceType.Audio);

            // The room display name is the recorder's name, so renaming the recorder in Panopto
            // renames the room shown by the web front end. A blank or whitespace lectern IP is
            // reported as null.
            return Results.Ok(new RecorderDetailResponse
            {
                RecorderId           = rec.Id,
                RecorderName         = rec.Name ?? string.Empty,
                RoomDisplayName      = rec.Name ?? string.Empty,
                AuthorisedLecternIp  = string.IsNullOrWhiteSpace(authorisedLecternIp) ? null : authorisedLecternIp,
                HasCamera            = hasCamera,
                HasAudio             = hasAudio
            });
        })
        .WithName("GetRecorderById")
        .WithTags("RecordNow")
        .WithSummary("Get recorder details by GUID")
        .WithDescription(
            "Looks up a Panopto remote recorder by its GUID and returns a lightweight summary\r\n" +
            "containing the recorder name, room display name, and (if configured) the authorised\r\n" +
            "lectern IP address.\r\n\r\n" +
            "Used by the **browser-first WebUI launch path**: when a lecturer scans the room QR code,\r\n" +
            "the URL contains a `?recorderId=<guid>` parameter. The UI calls this endpoint first to\r\n" +
            "resolve a human-friendly room name to display before the staff member starts recording.\r\n\r\n" +
            "The authorised lectern IP (`authorisedLecternIp`) is read from the `LP=<ip>` key stored\r\n" +
            "in the Panopto recorder's ExternalId field. It is used by the device validation feature\r\n" +
            "to confirm the recording request came from the correct lectern machine. Returns `null`\r\n" +
            "when no IP has been configured.\r\n\r\n" +
            "Returns **404** if the GUID does not match any recorder registered in the connected\r\n" +
            "Panopto instance.")
        .Produces<RecorderDetailResponse>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status404NotFound);

        // The source IP is taken from the query, not from the connection, so the calling server is
        // responsible for passing the browser's address.
        app.MapGet("/api/record-now/resolver", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] string sourceIp,
            [Microsoft.AspNetCore.Mvc.FromQuery] bool enforce,
            IRecorderContextResolver resolver,
            ILoggerFactory loggerFactory,
            CancellationToken ct) =>
        {
            // The logger is created per request from the factory, with a fixed category name.
            var log = loggerFactory.CreateLogger("RecordNow.Api.Resolver");
            // The entry log trims the IP the same way as the value actually passed on below.
            log.LogInformation("Resolver:Entry sourceIp={SourceIp} enforce={Enforce}",
                sourceIp?.Trim(), enforce);

            // A null or padded sourceIp becomes a trimmed string, with an empty string when
            // nothing was supplied.
            var ip     = sourceIp?.Trim() ?? string.Empty;
            // How `enforce` changes the search is settled inside the resolver. This endpoint only
            // passes the flag through.
            var result = await resolver.ResolveAsync(ip, enforce, ct);

            // Only the outcome and recorder id are logged on exit, not the name or the ambiguous
            // count.
            log.LogInformation("Resolver:Exit outcome={Outcome} recorderId={RecorderId}",
                result.Outcome, result.RecorderId);

            // The outcome enum is returned by name, so renaming an enum value changes the API's
            // wire format.
            return Results.Ok(new RecorderResolverResponse
            {
                Outcome        = result.Outcome.ToString(),
                RecorderId     = result.RecorderId,
                RecorderName   = result.RecorderName,
                AmbiguousCount = result.AmbiguousCount
            });
        })
        .WithName("ResolveRecorderForDevice")
        .WithTags("RecordNow")
        .WithSummary("Resolve recorder for the requesting device")
        .WithDescription(
            "Resolves the Panopto remote recorder that should handle the current request.\r\n\r\n" +
            "**Enforcement ON (`enforce=true`):** Searches all Panopto recorders for one whose\r\n" +
            "ExternalId contains `LP=<sourceIp>`.  Returns `Resolved` (exactly one match),\r\n" +
            "`NotMapped` (none), or `AmbiguousMapping` (multiple — configuration error).\r\n" +
            "The `sourceIp` parameter must be the browser's real IP as observed by the WebUI\r\n" +
            "server (i.e. after forwarded-header processing).\r\n\r\n" +
            "**Enforcement OFF (`enforce=false`):** Returns the recorder identified by\r\n" +
            "`RecordNow:DefaultRecorderId` in configuration.  Intended for development and\r\n" +
            "demonstration use only; do not rely on this in production.\r\n\r\n" +
            "The URL `?recorderId=` parameter carries no authority in either mode — the recorder\r\n" +
            "is determined solely by IP or by configuration.")
        .Produces<RecorderResolverResponse>(StatusCodes.Status200OK);

        // Timetable events are not tied to a recorder, so this endpoint has no lectern check and
        // no Panopto recorder lookup.
        app.MapGet("/api/timetable/events", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] string roomCode,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? fromUtc,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? toUtc,
            ITimetableService timetable,
            CancellationToken ct) =>
        {
            // A blank or whitespace room code is rejected before any provider is called. A padded
            // one is trimmed further down.
            if (string.IsNullOrWhiteSpace(roomCode))
                return Results.BadRequest("roomCode is required.");

            // Each bound is defaulted separately. For example, `fromUtc=10:00Z` with no `toUtc`
            // gives the window 10:00Z to 18:00Z.
            var from = fromUtc ?? DateTime.UtcNow;
            // The window defaults to the 8 hours from now. For example, a call with no times at
            // 09:00Z asks for 09:00Z to 17:00Z.
            var to   = toUtc   ?? from.AddHours(8);

            // An empty window is rejected too. For example, from 10:00Z to 10:00Z returns 400.
            if (to <= from)
                return Results.BadRequest("toUtc must be after fromUtc.");

            // The provider chosen by `Timetable:Provider` for this request's scope answers. An
            // unknown provider name throws when this handler's `ITimetableService` is resolved.
            var events = await timetable.GetEventsForRoomAsync(roomCode.Trim(), from, to, ct);
            // Whatever list the provider returns, including an empty one, is returned with 200.
            return Results.Ok(events);
        })
        .WithTags("Timetable")
        .WithName("GetRoomTimetableEvents")
        .WithSummary("Get timetable events for a room")
        .WithDescription(
            "Returns the timetabled teaching events scheduled for a given room within the specified\r\n" +
            "time window. Used by the Capture Start WebUI to populate the availability calendar and to\r\n" +
            "pre-fill session metadata (module name, staff name) when a matching event is found.\r\n\r\n" +
            "**Parameters:**\r\n" +
            "- `roomCode` — the institutional room identifier, e.g. `B202`. Required.\r\n" +
            "- `fromUtc` — start of the query window (UTC). Defaults to now if omitted.\r\n" +
            "- `toUtc` — end of the query window (UTC). Defaults to 8 hours after `fromUtc` if omitted.\r\n\r\n" +
            "The active timetable **provider** is controlled by the `Timetable:Provider` application\r\n" +
            "setting. Valid values are `Custom` (an institution-hosted REST API) and `Panopto`\r\n" +
            "(a synthetic timetable generated from Panopto's own schedule — useful when no external\r\n" +
            "timetable feed is available).\r\n\r\n" +
            "Returns an empty array `[]` when no events are found; never returns 404 for a valid room.")
        .Produces<TimetableEvent[]>(StatusCodes.Status200OK);

        // The handler is kept in a variable and mapped separately, which keeps the route's
        // metadata chain apart from the handler's body.
        var availabilityHandler = async (
            [Microsoft.AspNetCore.Mvc.FromQuery] Guid? recorderId,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? fromUtc,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? toUtc,
            IRemoteRecorderManagementService recorders,
            IRoomAvailabilityService availability,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // A missing `recorderId` binds as null, so both it and the all-zero GUID give the same
            // 400.
            if (recorderId is null || recorderId == Guid.Empty)
                return Results.BadRequest("recorderId is required.");

            // A recorder unknown to Panopto is a 404 here, unlike the room-schedule endpoint
            // below.
            var rec = recorders.GetRemoteRecorderById(recorderId.Value);
            if (rec is null)
                return Results.NotFound($"Recorder '{recorderId}' not found in Panopto.");

            // From here on the recorder is identified by its name, because the availability
            // service looks up bookings by recorder name.
            var recorderName = rec.Name;

            // Only a start-ready recorder is presented as available for an ad-hoc recording.
            if (!RecorderReadiness.CanStart(rec.State))
            {
                // A recorder that is not start-ready never reaches the schedule check. Its state
                // is only logged here.
                logger.LogInformation(
                    "Panopto availability: recorder='{RecorderName}' ({RecorderId}) is not start-ready (state={State})",
                    recorderName, recorderId, rec.State);
                // This answer has no `SlotEndUtc` and no `NextBooking`. It uses the same
                // "Unavailable" status as a failed check but a different sub text.
                return Results.Ok(new PanoptoAvailabilityResponse
                {
                    Status = "Unavailable",
                    Sub    = "Recorder not ready",
                });
            }

            // The window start defaults to now, when both times are omitted.
            var from = fromUtc ?? DateTime.UtcNow;
            // The window defaults to 2 hours, and the service receives it as a duration (to -
            // from) rather than an end time.
            var to   = toUtc   ?? from.AddHours(2);
            // As in the timetable endpoint, an empty or reversed window is a 400.
            if (to <= from)
                return Results.BadRequest("toUtc must be after fromUtc.");

            logger.LogInformation(
                "Panopto availability: recorder='{RecorderName}' ({RecorderId}) window=[{From:O} → {To:O}]",
                recorderName, recorderId, from, to);

            try
            {
                // The service receives a start and a length. For example, `fromUtc=09:00Z` with no
                // `toUtc` asks for 2 hours from 09:00Z.
                var result = await availability.GetAvailabilityAsync(recorderName!, from, to - from, ct);

                // The raw decision and slot end are logged before they are mapped to the
                // response's texts.
                logger.LogInformation(
                    "Panopto availability result: recorder='{RecorderName}' decision={Decision} slotEnd={SlotEnd:O}",
                    recorderName, result.Decision, result.SlotEndUtc);

                // A default SlotEndUtc means no cut-off. It is shown as a null label and a null
                // SlotEndUtc, and Partial then falls back to the generic text.
                var slotEndLabel = result.SlotEndUtc == default
                    ? null
                    : result.SlotEndUtc.ToString("HH:mm'Z'");

                // Each decision maps to a fixed status and sub text. For example,
                // `AvailableForPartialTime` with a slot end of 10:30 gives status "Partial" and
                // sub "Available until 10:30Z". The `Z` is a literal suffix added by the format
                // string.
                return Results.Ok(new PanoptoAvailabilityResponse
                {
                    Status = result.Decision switch
                    {
                        AvailabilityDecision.Available     => "OK",
                        AvailabilityDecision.AvailableForPartialTime => "Partial",
                        AvailabilityDecision.NotAvailable  => "Busy",
                        _                                  => "Unavailable"
                    },
                    Sub = result.Decision switch
                    {
                        AvailabilityDecision.Available     => "Recorder schedule clear",
                        AvailabilityDecision.AvailableForPartialTime => slotEndLabel is not null
                                                                ? $"Available until {slotEndLabel}"
                                                                : "Partial slot available",
                        AvailabilityDecision.NotAvailable  => "Recorder schedule blocked",
                        _                                  => "Recorder schedule unavailable"
                    },
                    SlotEndUtc  = result.SlotEndUtc == default ? null : result.SlotEndUtc,
                    NextBooking = result.NextBooking is null ? null : new NextBookingInfo
                    {
                        StartUtc    = result.NextBooking.StartUtc,
                        EndUtc      = result.NextBooking.EndUtc,
                        Description = result.NextBooking.Description
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception from the availability service is logged with its detail and
                // downgraded to a 200, including a cancellation through `ct`.
                logger.LogWarning(ex,
                    "Panopto availability check failed for recorder {RecorderId} — returning Unavailable",
                    recorderId);
                // A failed check reaches the caller only as status "Unavailable". The exception
                // stays in the log.
                return Results.Ok(new PanoptoAvailabilityResponse
                {
                    Status = "Unavailable",
                    Sub    = "Recorder schedule unavailable"
                });
            }
        };

        // The route and its OpenAPI metadata are attached to the handler defined above.
        app.MapGet("/api/panopto/availability", availabilityHandler)
        .WithTags("Panopto")
        .WithName("GetPanoptoAvailability")
        .WithSummary("Check Panopto recorder availability")
        .WithDescription(
            "Queries the Panopto schedule to determine whether a recorder is available for recording\r\n" +
            "during the specified time window. Supply `recorderId` (the Panopto recorder GUID from\r\n" +
            "the room QR code or sign-in link).\r\n\r\n" +
            "**Response status values:**\r\n" +
            "| Status | Meaning |\r\n|---|---|\r\n" +
            "| `OK` | Recorder is free for the full requested window. |\r\n" +
            "| `Partial` | Recorder is free but a booking starts before the requested end time. See `slotEndUtc` for the cut-off. |\r\n" +
            "| `Busy` | Recorder has an active or immediately upcoming booking. |\r\n" +
            "| `Unavailable` | Panopto schedule could not be queried — recording may still proceed. |\r\n\r\n" +
            "All times in the response are **UTC**.")
        .Produces<PanoptoAvailabilityResponse>(StatusCodes.Status200OK)
        .Produces(StatusCodes.Status404NotFound);

        // The probe reports success and failure as 200 bodies with a `status` field, so a
        // monitoring call has to read the body, not the status code.
        app.MapGet("/api/panopto/probe", async (
            IRemoteRecorderManagementService recorders,
            IOptions<PanoptoOptions> panoptoOptions,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // Only the host is reported, never the full configured URL. If BaseUrl does not parse,
            // the raw value is used as it stands.
            var host = "(unconfigured)";
            try
            {
                // Reading `Value` runs the `PanoptoOptions` checks and can throw when they fail.
                // The surrounding catch keeps the "(unconfigured)" label in that case.
                var baseUrl = panoptoOptions.Value.BaseUrl;
                // An absolute address is reduced to its host name. A value that is not an absolute
                // URI, null included, is reported as it stands.
                host = Uri.TryCreate(baseUrl, UriKind.Absolute, out var parsedUri)
                    ? parsedUri.Host
                    : baseUrl;
            }
            catch { /* configuration access must never suppress the probe response */ }

            // The stopwatch times only the SOAP call. Each branch stops it before logging, so the
            // logged and returned durations are equal.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // Listing every recorder page by page proves the address, the credentials and the
                // transport in one call. Its duration grows with the number of recorders.
                var allRecorders = await recorders.ListAllRecordersAsync(ct);
                sw.Stop();
                logger.LogInformation("Panopto probe: OK host={Host} recorder_count={Count} duration_ms={Ms}",
                    host, allRecorders.Count, sw.ElapsedMilliseconds);
                // Only the count of recorders is returned, never their names or ids.
                return Results.Ok(new { status = "ok", host, recorder_count = allRecorders.Count, duration_ms = sw.ElapsedMilliseconds });
            }
            catch (System.ServiceModel.FaultException soapFault)
            {
                // `FaultException` derives from WCF's `CommunicationException`, so this catch must
                // stay ahead of the transport catch. Otherwise SOAP faults would be reported as
                // "unreachable".
                sw.Stop();
                // Only the fault code name is logged, not the fault message.
                logger.LogError("Panopto probe: SOAP fault — host={Host} faultCode={FaultCode} duration_ms={Ms}",
                    host, soapFault.Code?.Name, sw.ElapsedMilliseconds);
                return Results.Ok(new
                {
                    status      = "fault",
                    host,
                    error_type  = "FaultException",
                    detail      = "SOAP authentication or permission fault — verify Panopto:Username and Password in application settings",
                    duration_ms = sw.ElapsedMilliseconds
                });
            }
            catch (Exception transportEx) when (
                transportEx is System.ServiceModel.CommunicationException ||
                transportEx is TimeoutException ||
                transportEx is OperationCanceledException)
            {
                // Exceptions other than these three families are not caught here. They reach the
                // global exception handler and become a 500.
                sw.Stop();
                logger.LogError("Panopto probe: transport failure — host={Host} exceptionType={Type} duration_ms={Ms}",
                    host, transportEx.GetType().Name, sw.ElapsedMilliseconds);
                // The detail text splits timeouts, including cancellation, from other transport
                // failures. The exception type name is returned as it stands.
                return Results.Ok(new
                {
                    status      = "unreachable",
                    host,
                    error_type  = transportEx.GetType().Name,
                    detail      = transportEx is TimeoutException or OperationCanceledException
                        ? "SOAP call timed out — check Panopto server load and network latency"
                        : "Network or TLS transport failure — check Panopto:BaseUrl and connectivity",
                    duration_ms = sw.ElapsedMilliseconds
                });
            }
        })
        .WithTags("Panopto")
        .WithName("PanoptoProbe")
        .WithSummary("Live Panopto SOAP connectivity probe")
        .WithDescription(
            "Attempts a live SOAP recorder-list call to the configured Panopto endpoint and reports the result.\r\n" +
            "Use this in Test or Development to distinguish authentication failures from network/TLS failures.\r\n\r\n" +
            "**Response `status` values:**\r\n" +
            "| Status | Meaning |\r\n|---|---|\r\n" +
            "| `ok` | SOAP call succeeded. `recorder_count` shows how many recorders were returned. |\r\n" +
            "| `fault` | SOAP fault received — typically an authentication or permissions failure. Check Panopto credentials. |\r\n" +
            "| `unreachable` | Transport-level failure — DNS, TLS handshake, or connection refused. Check `Panopto:BaseUrl`. |\r\n\r\n" +
            "Credentials are **never** included in the response body or logged.\r\n" +
            "This endpoint is protected by the API key middleware — supply the `X-Api-Key` header.")
        .Produces(StatusCodes.Status200OK);

        // Unlike availability, this endpoint needs the session wrapper as well, because finding
        // the sessions involves both SOAP services.
        app.MapGet("/api/panopto/room-schedule", async (
            [Microsoft.AspNetCore.Mvc.FromQuery] Guid? recorderId,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? fromUtc,
            [Microsoft.AspNetCore.Mvc.FromQuery] DateTime? toUtc,
            IRemoteRecorderManagementService recorders,
            ISessionManagementService sessions,
            IWebHostEnvironment env,
            ILogger<Program> logger,
            CancellationToken ct) =>
        {
            // The same 400 rule for a missing or all-zero recorder id as the availability endpoint
            // applies.
            if (recorderId is null || recorderId == Guid.Empty)
                return Results.BadRequest("recorderId is required.");

            // Here, unlike availability, a missing recorder is not a 404; the name just comes out
            // null and the schedule lookup still runs.
            var rec = recorders.GetRemoteRecorderById(recorderId.Value);

            // The window start defaults to now. Each bound is defaulted separately, as in the
            // other windowed endpoints.
            var from = fromUtc ?? DateTime.UtcNow;
            // The timeline window defaults to the 24 hours from now.
            var to   = toUtc   ?? from.AddHours(24);
            // An empty or reversed window is a 400 before any Panopto call.
            if (to <= from)
                return Results.BadRequest("toUtc must be after fromUtc.");

            try
            {
                // The finder receives the nullable id and both SOAP wrappers. The request's logger
                // is passed in too, so its own lines share this endpoint's category.
                var found = await RecorderScheduleFinder
                    .FindScheduleInWindowAsync(recorders, sessions, recorderId, from, to, logger, ct);

                // Dev-only trace: the recorder, the window and every found session, so the
                // "No sessions scheduled" case can be told apart (session genuinely absent
                // from this discovery path vs. lost in UI filtering/timezone conversion).
                // Gated on the Development environment.
                if (env.IsDevelopment())
                {
                    logger.LogInformation(
                        "[RoomSchedule diag] recorderId={RecorderId} resolvedName='{RecorderName}' found={Found} window=[{From:O} → {To:O}]",
                        recorderId, rec?.Name ?? "(unresolved)", found.Count, from, to);
                    foreach (var s in found)
                        logger.LogInformation(
                            "[RoomSchedule diag] '{Title}' [{Start:O} → {End:O}]",
                            s.Name, s.StartUtc, s.EndUtc);
                }

                // Sessions are sorted by start and reduced to start, end and title. Session ids
                // and recorder ids are not returned.
                var sessionList = found
                    .OrderBy(s => s.StartUtc)
                    .Select(s => new RoomScheduleSession
                    {
                        StartUtc = s.StartUtc,
                        EndUtc   = s.EndUtc,
                        Title    = s.Name
                    })
                    .ToList();

                // The count logged is the number of sessions returned. `rec?.Name` is null for an
                // unresolved recorder.
                logger.LogInformation(
                    "Room schedule: recorder='{RecorderName}' ({RecorderId}) window=[{From:O} → {To:O}] sessions={Count}",
                    rec?.Name, recorderId, from, to, sessionList.Count);

                // The recorder name is null when the id did not resolve, while the sessions may
                // still be listed.
                return Results.Ok(new RoomScheduleResponse { RecorderName = rec?.Name, Sessions = sessionList });
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and answered with 200 and an empty list, so the
                // timeline shows no sessions rather than an error.
                logger.LogWarning(ex,
                    "Room schedule lookup failed for recorder {RecorderId} — returning empty schedule", recorderId);
                // The recorder name is still filled in when it resolved before the failure.
                return Results.Ok(new RoomScheduleResponse { RecorderName = rec?.Name, Sessions = new() });
            }
        })
        .WithTags("Panopto")
        .WithName("GetPanoptoRoomSchedule")
        .WithSummary("Get the recorder's scheduled sessions for the room-schedule timeline")
        .WithDescription(
            "Returns the sessions scheduled on a recorder within the requested display window, for the\r\n" +
            "Capture Start \"Room Schedule Today\" timeline. Discovery is device-scoped: the recorder's own\r\n" +
            "scheduled recordings, at their stored times. Supply `recorderId` (the Panopto recorder GUID).\r\n" +
            "All times are UTC; clients format to local time.")
        .Produces<RoomScheduleResponse>(StatusCodes.Status200OK);

        // Health is anonymous, so probes need no credentials. The body lists each check's name,
        // status and description.
        app.MapHealthChecks("/health", new HealthCheckOptions
        {
            ResponseWriter = async (context, report) =>
            {
                // The default health writer is replaced, so the body is JSON with each entry's
                // name, status and description rather than plain text.
                context.Response.ContentType = "application/json";
                // The top-level status is the report's combined status over all entries.
                // `duration` is the total time taken to run every check.
                await context.Response.WriteAsJsonAsync(new
                {
                    status = report.Status.ToString(),
                    checks = report.Entries.Select(e => new
                    {
                        name        = e.Key,
                        status      = e.Value.Status.ToString(),
                        description = e.Value.Description
                    }),
                    duration = report.TotalDuration
                });
            }
        }).AllowAnonymous();

        // The Pearl endpoints are mapped whether or not the gateway is enabled. With the gateway
        // off, they are served by the null client registered above.
        app.MapPearlEndpoints();

        // `Run` blocks until the host shuts down. This is where the `ValidateOnStart` options
        // checks run, so bad configuration stops the process here.
        app.Run();
    }

    /// <summary>
    /// Returns the distinct IPv4 addresses of the interfaces that are up, leaving out loopback
    /// interfaces. Any failure while enumerating gives an empty list, so no loopback caller can
    /// match.
    /// </summary>
    internal static IReadOnlyCollection<string> LocalMachineIpv4s()
    {
        // Enumeration can throw on some platforms or interfaces. A single failure drops the whole
        // list rather than returning part of it.
        try
        {
            return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up
                    && n.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .Distinct()
                .ToArray();
        }
        catch
        {
            // An empty list gives the access policy nothing to compare a loopback caller's address
            // against.
            return Array.Empty<string>();
        }
    }
}
