/*
 * Starts the whole stub web application in the test process on two free ports, https on localhost
 * and http on 127.0.0.1. It gives tests the two base addresses and the seeded ids, and disposing
 * it stops and releases the application.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;

namespace Zallevia.Tests.Shared;

/// <summary>The stand-ins started in the test process on free ports, with the ids of what stubdata.json seeds.</summary>
public sealed class StandIns : IAsyncDisposable
{
    public const string B202 = "a0000000-0000-4000-8000-00000000b202";
    public const string C105 = "a0000000-0000-4000-8000-00000000c105";
    public const string D001 = "a0000000-0000-4000-8000-00000000d001";
    public const string E310 = "a0000000-0000-4000-8000-00000000e310";
    public const string F020 = "a0000000-0000-4000-8000-00000000f020";
    public const string Catchall = "f0000000-0000-4000-8000-000000000001";
    public const string Tenant = "7e4a0000-0000-4000-8000-000000000001";

    private readonly WebApplication _app;

    private StandIns(WebApplication app, string https, string http) => (_app, Https, Http) = (app, https, http);

    /// <summary>https://localhost:port/ — the Panopto SOAP stand-in.</summary>
    public string Https { get; }

    /// <summary>http://127.0.0.1:port — the timetable, Pearl and licence stand-ins.</summary>
    public string Http { get; }

    public static async Task<StandIns> StartAsync()
    {
        var (https, http) = (FreePort(), FreePort());
        var app = Zallevia.Stubs.Program.Build([$"--urls=https://localhost:{https};http://127.0.0.1:{http}"]);
        await app.StartAsync();
        // Https keeps a trailing slash and Http has none, so tests add paths such as "/timetable/"
        // to Http but compare Https as it stands.
        return new StandIns(app, $"https://localhost:{https}/", $"http://127.0.0.1:{http}");
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system choose an unused port; the listener is stopped at once
        // so the stub application can bind that number.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}
