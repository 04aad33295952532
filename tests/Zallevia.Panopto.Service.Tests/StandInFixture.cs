using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Options;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>Starts the stand-ins on ports of their own and builds Panopto options as the API's settings do.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string ApplicationKey = "capture-start-stand-in-application-key";
    public static readonly Guid B202 = Guid.Parse("a0000000-0000-4000-8000-00000000b202");
    public static readonly Guid F020 = Guid.Parse("a0000000-0000-4000-8000-00000000f020");
    public static readonly Guid Catchall = Guid.Parse("f0000000-0000-4000-8000-000000000001");

    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public IOptions<PanoptoOptions> Options(string password = "stand-in-api-password") => Microsoft.Extensions.Options.Options.Create(new PanoptoOptions
    {
        BaseUrl = BaseUrl,
        RemoteRecorderManagementPath = "Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc",
        SessionManagementPath = "Panopto/PublicAPI/4.6/SessionManagement.svc",
        Username = "capture.api",
        Password = password,
        IdentityProviderApplicationKey = ApplicationKey,
    });

    public async Task InitializeAsync()
    {
        var port = FreePort();
        _app = Zallevia.Stubs.Program.Build([$"--urls=https://localhost:{port};http://127.0.0.1:{FreePort()}"]);
        await _app.StartAsync();
        BaseUrl = $"https://localhost:{port}/";
    }

    public async Task DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
