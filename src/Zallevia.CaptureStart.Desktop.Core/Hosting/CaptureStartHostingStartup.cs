using System.Collections.Concurrent;
using System.Diagnostics;
using Zallevia.CaptureStart.Desktop.Core.Licensing;
using Zallevia.RecordNow.Service.Interfaces;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

[assembly: HostingStartup(typeof(Zallevia.CaptureStart.Desktop.Core.Hosting.CaptureStartHostingStartup))]

namespace Zallevia.CaptureStart.Desktop.Core.Hosting;

/// <summary>
/// Hosting startup loaded into the service hosts. It installs the licence
/// gate, forwards logging to the desktop app's provider, registers each
/// host's lifetime and adds the lectern lookup to the API.
/// </summary>
public sealed class CaptureStartHostingStartup : IHostingStartup
{
    public void Configure(IWebHostBuilder builder)
    {
        LicenceGate.Install();

        builder.ConfigureLogging(logging =>
        {
            // The provider is read when logging is configured, so it must be set before the host
            // starts.
            var hosted = HostedLogging.Provider;
            if (hosted is not null)
            {
                logging.AddProvider(hosted);
            }
        });

        builder.ConfigureServices((context, services) =>
        {
            services.AddHostedService(sp => new LifetimeRegistration(
                context.HostingEnvironment.ApplicationName,
                sp.GetRequiredService<IHostApplicationLifetime>()));

            if (string.Equals(context.HostingEnvironment.ApplicationName, "Zallevia.RecordNow.Api", StringComparison.Ordinal))
            {
                services.AddSingleton<IStartupFilter, LecternLookupStartupFilter>();
            }
        });
    }

    /// <summary>Records the host's lifetime under its application name once it starts.</summary>
    private sealed class LifetimeRegistration : IHostedService
    {
        private readonly string _appName;
        private readonly IHostApplicationLifetime _lifetime;

        public LifetimeRegistration(string appName, IHostApplicationLifetime lifetime)
        {
            _appName = appName;
            _lifetime = lifetime;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            // A restarted host overwrites the entry under the same name.
            HostedApps.Register(_appName, _lifetime);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}

/// <summary>The lifetimes of the hosts running in this process, by application name.</summary>
public static class HostedApps
{
    private static readonly ConcurrentDictionary<string, IHostApplicationLifetime> Lifetimes = new();

    public static void Register(string appName, IHostApplicationLifetime lifetime)
        => Lifetimes[appName] = lifetime;

    public static bool TryGet(string appName, out IHostApplicationLifetime lifetime)
        => Lifetimes.TryGetValue(appName, out lifetime!);

    public static void Forget(string appName)
        => Lifetimes.TryRemove(appName, out _);
}

/// <summary>The logger provider the hosted services log through, when one is set.</summary>
public static class HostedLogging
{
    public static ILoggerProvider? Provider { get; set; }
}

/// <summary>
/// Answers the lectern lookup with the room registered for the asking machine.
/// </summary>
internal sealed class LecternLookupStartupFilter : IStartupFilter
{
    private readonly IConfiguration _config;

    public const string Path = "/api/record-now/lectern";

    public LecternLookupStartupFilter(IConfiguration config) => _config = config;

    public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        => app =>
        {
            // The app's own pipeline is set up first, so this middleware only sees requests the
            // app passes on.
            next(app);
            app.Use(async (ctx, nxt) =>
            {
                if (!HttpMethods.IsGet(ctx.Request.Method)
                    || !string.Equals(ctx.Request.Path.Value?.TrimEnd('/'), Path, StringComparison.OrdinalIgnoreCase))
                {
                    await nxt();
                    return;
                }

                // Configuration is read on every request, so reloaded values apply. A query with
                // several machineName values becomes one comma-joined string, which never matches.
                var registration = LecternRegistration.From(_config).Lookup(ctx.Request.Query["machineName"]);
                if (registration is null)
                {
                    // A 404 means either an unknown machine or no room code configured.
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                }
                else
                {
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        code = registration.RoomCode,
                        name = registration.RoomName,
                    });
                }
            });
        };
}

/// <summary>
/// The room this machine's lectern is registered to, as held in the
/// <c>CaptureStart:Lectern</c> configuration section.
/// </summary>
public sealed record LecternRegistration(string MachineName, string RoomCode, string RoomName)
{
    /// <summary>Reads the registration from configuration, with empty values for anything missing.</summary>
    public static LecternRegistration From(IConfiguration config)
        => new(
            config["CaptureStart:Lectern:MachineName"] ?? "",
            config["CaptureStart:Lectern:RoomCode"] ?? "",
            config["CaptureStart:Lectern:RoomName"] ?? "");

    /// <summary>This registration when asked about the machine it names and a room code is set; otherwise null.</summary>
    public LecternRegistration? Lookup(string? machineName)
        => string.IsNullOrWhiteSpace(machineName)
            || string.IsNullOrWhiteSpace(RoomCode)
            || !string.Equals(machineName.Trim(), MachineName, StringComparison.OrdinalIgnoreCase)
                ? null
                : this;
}

/// <summary>
/// Wraps the recording service in the licensed decorator when the API host
/// that loads this assembly is being built.
/// </summary>
internal static class LicenceGate
{
    private const string HostingSource = "Microsoft.Extensions.Hosting";
    private const string HostBuildingEvent = "HostBuilding";

    private static int _installed;

    public static void Install()
    {
        // Each host that loads this startup calls Install, and the exchange keeps it to one
        // subscription per process.
        if (Interlocked.Exchange(ref _installed, 1) == 1)
        {
            return;
        }

        // AllListeners also reports listeners that already exist, so a hosting source created
        // before this call is still seen.
        DiagnosticListener.AllListeners.Subscribe(new SourceObserver());
    }

    /// <summary>
    /// Both checks are needed: a host named like the API that does not list this assembly among its
    /// hosting startups is left alone. The list is split on ';' with blanks dropped and case
    /// ignored.
    /// </summary>
    internal static bool IsDesktopService(HostBuilderContext ctx)
        => string.Equals(ctx.HostingEnvironment.ApplicationName, "Zallevia.RecordNow.Api", StringComparison.Ordinal)
            && (ctx.Configuration["hostingStartupAssemblies"] ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains("Zallevia.CaptureStart.Desktop.Core", StringComparer.OrdinalIgnoreCase);

    internal static void Decorate(IServiceCollection services)
    {
        for (var i = 0; i < services.Count; i++)
        {
            var d = services[i];
            // Reading the implementation members of a keyed descriptor throws, so keyed
            // registrations must be skipped before d is used.
            if (d.ServiceType != typeof(IRecordNowService) || d.IsKeyedService)
            {
                continue;
            }
            // The descriptor is replaced at the same index with the same lifetime, so registration
            // order and lifetime stay as the host set them.
            services[i] = ServiceDescriptor.Describe(
                typeof(IRecordNowService),
                sp =>
                {
                    // d is declared inside the loop, so each factory builds from its own original
                    // descriptor. The original sets exactly one of instance, factory or type.
                    var plain = (IRecordNowService)(
                        d.ImplementationInstance
                        ?? d.ImplementationFactory?.Invoke(sp)
                        ?? ActivatorUtilities.CreateInstance(sp, d.ImplementationType!));
                    // The licence is read when the service is first resolved, not when it is
                    // registered. With a singleton lifetime the choice is fixed at that point, and
                    // with no licence the plain service is returned.
                    var licence = HostedLicence.Current;
                    return licence is null
                        ? plain
                        : new LicensedRecordNowService(
                            plain,
                            licence,
                            sp.GetRequiredService<IConfiguration>(),
                            sp.GetRequiredService<ILogger<LicensedRecordNowService>>());
                },
                d.Lifetime);
        }
    }

    private sealed class SourceObserver : IObserver<DiagnosticListener>
    {
        public void OnNext(DiagnosticListener source)
        {
            if (source.Name == HostingSource)
            {
                source.Subscribe(new EventObserver());
            }
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }

    private sealed class EventObserver : IObserver<KeyValuePair<string, object?>>
    {
        public void OnNext(KeyValuePair<string, object?> e)
        {
            if (e.Key != HostBuildingEvent || e.Value is not IHostBuilder builder)
            {
                return;
            }
            // This callback is added while the builder is being built, so it runs after the host's
            // own registrations and finds IRecordNowService to wrap.
            builder.ConfigureServices((ctx, services) =>
            {
                // The hosting source reports every host in the process, including the WebUI, so
                // only the API host that loads this startup is decorated.
                if (IsDesktopService(ctx))
                {
                    Decorate(services);
                }
            });
        }

        public void OnCompleted()
        {
        }

        public void OnError(Exception error)
        {
        }
    }
}

/// <summary>
/// Runs the recording service API and its web front end in this process by
/// calling their entry points on background threads.
/// </summary>
public sealed class LocalServiceHost : IAsyncDisposable
{
    private readonly ILogger<LocalServiceHost> _log;
    private readonly List<(string App, Thread Thread)> _running = new();
    private readonly Dictionary<string, Exception?> _failures = new();
    // The thread of each app's newest start, under the _failures lock.
    private readonly Dictionary<string, Thread> _latest = new();

    public LocalServiceHost(ILogger<LocalServiceHost> log) => _log = log;

    public LaunchContext? Current { get; private set; }

    public static int FreeLoopbackPort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Starts both servers and waits for the API to answer (the WebUI polls
    /// it over HTTP at startup).
    /// </summary>
    public async Task StartAsync(LaunchContext context, TimeSpan timeout, CancellationToken ct = default)
    {
        await StopAsync();
        Current = context;

        Start(
            "Zallevia.RecordNow.Api",
            ApiAssembly,
            ServiceConfiguration.ToArgs(ServiceConfiguration.ForApi(context)));
        // Each server gets its own timeout, so a start can take up to twice the timeout.
        await WaitUntilAnsweringAsync(new Uri(context.ApiBase + "/health"), "Zallevia.RecordNow.Api", timeout, ct);

        Start(
            "Zallevia.RecordNow.WebUI",
            WebAssembly,
            ServiceConfiguration.ToArgs(ServiceConfiguration.ForWeb(context)));
        await WaitUntilAnsweringAsync(new Uri(context.WebBase + "/launch"), "Zallevia.RecordNow.WebUI", timeout, ct);

        _log.LogInformation(
            "Capture Start service on {Api} and web front end on {Web} are running.",
            context.ApiBase,
            context.WebBase);
    }

    // Typeof rather than loaded from a file name so that renaming the
    // service assemblies cannot silently leave this pointing at nothing.
    internal static System.Reflection.Assembly ApiAssembly
        => typeof(Zallevia.RecordNow.Api.Contracts.RoomScheduleResponse).Assembly;
    internal static System.Reflection.Assembly WebAssembly
        => typeof(Zallevia.RecordNow.WebUI.BrowserLaunchContext).Assembly;

    private void Start(string app, System.Reflection.Assembly assembly, string[] args)
    {
        var entry = assembly.EntryPoint
            ?? throw new HostStartException(app + " has no entry point.");
        // This clears any failure from an earlier run so it is not reported against the new start.
        lock (_failures) _failures[app] = null;

        var thread = new Thread(() =>
        {
            try
            {
                // The entry point may be Main() or Main(string[]). An async Main keeps this thread
                // blocked until the host stops.
                var takesArgs = entry.GetParameters().Length > 0;
                if (entry.Invoke(null, takesArgs ? [args] : null) is Task task)
                {
                    task.GetAwaiter().GetResult();
                }
                _log.LogInformation("{App} stopped.", app);
            }
            catch (Exception ex)
            {
                // Reflection wraps the entry point's exception, so the inner one is recorded as
                // the cause.
                var cause = ex is System.Reflection.TargetInvocationException { InnerException: { } i } ? i : ex;
                // A thread dropped by StopAsync does not report its failure against a newer start.
                lock (_failures) if (_latest[app] == Thread.CurrentThread) _failures[app] = cause;
                _log.LogError(cause, "{App} stopped with an error.", app);
            }
            finally
            {
                // The lifetime is forgotten however the thread ends, so StopAsync never stops a
                // host that has already gone; a dropped thread leaves a newer start's lifetime alone.
                lock (_failures) if (_latest[app] == Thread.CurrentThread) HostedApps.Forget(app);
            }
        })
        {
            // A background thread lets the process exit even if a host never stops.
            IsBackground = true,
            Name = app
        };
        lock (_failures) _latest[app] = thread;
        thread.Start();
        _running.Add((app, thread));
    }

    private async Task WaitUntilAnsweringAsync(Uri probe, string app, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            Exception? failed;
            // A crashed host is reported on the next round instead of after the full timeout.
            lock (_failures) _failures.TryGetValue(app, out failed);
            if (failed is not null)
            {
                throw new HostStartException(app + " could not start.", failed);
            }

            try
            {
                using var response = await http.GetAsync(probe, ct);
                // Any status below 500, such as 401 or 404, shows the server is up and routing.
                if ((int)response.StatusCode < 500)
                {
                    return;
                }
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested) { }

            await Task.Delay(250, ct);
        }
        throw new HostStartException($"{app} did not answer within {timeout.TotalSeconds:0} seconds.");
    }

    public async Task StopAsync()
    {
        // Hosts are stopped in reverse order, so the WebUI goes before the API it calls.
        foreach (var (app, thread) in _running.AsEnumerable().Reverse())
        {
            if (HostedApps.TryGet(app, out var lifetime))
            {
                lifetime.StopApplication();
            }
            // The join is bounded at 10 s and runs off the caller's thread. A thread still running
            // after that is dropped from the list.
            await Task.Run(() => thread.Join(TimeSpan.FromSeconds(10)));
        }
        _running.Clear();
        Current = null;
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}

public sealed class HostStartException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// A headless exercise of the host path. Signs in to the web front end with
/// an invented context and saves the pages a user would be shown, with their
/// visible text and status codes.
/// </summary>
public static class SelfCheck
{
    public const string Switch = "--self-check";

    public const string User = "self.check@dalmerel.example";

    public static readonly Guid Recorder = Guid.Parse("0f0e0d0c-0b0a-4908-8706-050403020100");
    public static readonly Guid Folder = Guid.Parse("a1b2c3d4-e5f6-4a7b-8c9d-0e1f2a3b4c5d");

    /// <summary>
    /// Random credentials and fresh ports on each run keep self-checks from sharing state.
    /// </summary>
    public static LaunchContext InventedContext()
        => new(
            new Settings.DesktopSettings
            {
                PanoptoBaseUrl = "https://panopto.dalmerel.example/",
                RoomCode = "B202",
                RoomName = "Lecture room B202",
                RecorderId = Recorder,
                RecorderName = "B202 Lectern",
            },
            new Panopto.PanoptoCredentials(User, Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16))),
            new Panopto.TargetFolder(Folder, "My Folder", "self-check", null),
            LocalServiceHost.FreeLoopbackPort(),
            LocalServiceHost.FreeLoopbackPort(),
            ServiceConfiguration.NewApiKey());

    public static readonly IReadOnlyList<(string Name, string Path)> Pages =
    [
        ("launch", "/launch"),
        ("recording", "/RecordNow"),
        ("error", "/Error"),
        ("not-found", "/no-such-page"),
    ];

    public static async Task SavePagesAsync(LaunchContext ctx, string outDir, CancellationToken ct = default)
    {
        Directory.CreateDirectory(outDir);
        // Cookies must be kept, so the antiforgery cookie goes with its token and the sign-in
        // session carries over to the saved pages.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseCookies = true, CookieContainer = new() })
        {
            Timeout = TimeSpan.FromSeconds(60),
        };

        var html = await http.GetStringAsync(ctx.WebBase + "/launch", ct);
        // The pattern expects the name attribute before the value attribute.
        var token = System.Text.RegularExpressions.Regex.Match(
            html,
            "name=\"__RequestVerificationToken\"[^>]*value=\"([^\"]+)\"").Groups[1].Value;
        using (var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Username"] = ctx.Credentials.Username,
            ["__RequestVerificationToken"] = token,
        }))
        {
            (await http.PostAsync(ctx.WebBase + "/launch", form, ct)).Dispose();
        }

        foreach (var (name, path) in Pages)
        {
            using var r = await http.GetAsync(ctx.WebBase + path, ct);
            var body = await r.Content.ReadAsStringAsync(ct);
            await File.WriteAllTextAsync(Path.Combine(outDir, $"page-{name}.html"), body, ct);
            await File.WriteAllTextAsync(Path.Combine(outDir, $"page-{name}.visible.txt"), VisibleText(body), ct);
            // pages.txt is appended, so reruns into the same directory add lines while the page
            // files are overwritten.
            await File.AppendAllTextAsync(
                Path.Combine(outDir, "pages.txt"),
                $"{name} {(int)r.StatusCode}{Environment.NewLine}",
                ct);
        }
    }

    /// <summary>
    /// The words a user would read, in the order they appear: the title, then
    /// the text content with scripts, styles and tags taken out, then
    /// attribute values that are themselves plain words (an alt text or
    /// placeholder) while leaving token-shaped ones out.
    /// </summary>
    public static string VisibleText(string html)
    {
        var title = System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Match(html, @"<title>(.*?)</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline)
                .Groups[1].Value.Trim());

        // A value of 20 or more token characters with no spaces, such as an antiforgery token, is
        // left out. "Search rooms" or "B202" is kept.
        var attributes = System.Text.RegularExpressions.Regex
            .Matches(html, @"\b(?:alt|placeholder|title|aria-label|value)\s*=\s*""([^""]*)""", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Select(m => System.Net.WebUtility.HtmlDecode(m.Groups[1].Value))
            .Where(v => v.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(v, @"^[A-Za-z0-9_\-+/=:.]{20,}$"));

        // Scripts and styles go before the general tag strip so their contents never reach the
        // text.
        var body = System.Text.RegularExpressions.Regex.Replace(
            html, @"<(script|style)[^>]*>.*?</\1>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        // The title is removed from the body because it is already given on the first line.
        body = System.Text.RegularExpressions.Regex.Replace(
            body, @"<title>.*?</title>", " ", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
        body = System.Text.RegularExpressions.Regex.Replace(body, @"<[^>]+>", " ");
        // Decoding comes last, so text written as &lt;b&gt; stays visible instead of being
        // stripped as a tag.
        body = System.Net.WebUtility.HtmlDecode(
            System.Text.RegularExpressions.Regex.Replace(body, @"\s+", " ")).Trim();

        return "title: " + title + Environment.NewLine
            + body + Environment.NewLine
            + string.Join(Environment.NewLine, attributes);
    }
}
