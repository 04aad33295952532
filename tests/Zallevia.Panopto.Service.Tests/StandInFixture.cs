/*
 * Starts StandIns once for a test class and builds PanoptoOptions that point at its HTTPS address.
 * xUnit runs InitializeAsync before the class's tests and DisposeAsync after them, so Options can
 * only be used in between.
 */
using Microsoft.Extensions.Options;
using Zallevia.Panopto.Service.Settings;
using Zallevia.Tests.Shared;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>Starts the stand-ins and builds Panopto options as the API's settings do.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    /// <summary>
    /// Recorder ids parsed from StandIns' string constants, so tests can compare them as Guids.
    /// </summary>
    public static readonly Guid F020 = Guid.Parse(StandIns.F020);
    public static readonly Guid Catchall = Guid.Parse(StandIns.Catchall);

    private StandIns? _standIns;

    /// <summary>
    /// Dereferences _standIns without a check, so it throws if called before InitializeAsync. Each
    /// call builds a fresh options object.
    /// </summary>
    public IOptions<PanoptoOptions> Options() => Microsoft.Extensions.Options.Options.Create(new PanoptoOptions
    {
        BaseUrl = _standIns!.Https,
        RemoteRecorderManagementPath = "Panopto/PublicAPI/4.2/RemoteRecorderManagement.svc",
        SessionManagementPath = "Panopto/PublicAPI/4.6/SessionManagement.svc",
        Username = "capture.api",
        Password = "stand-in-api-password",
    });

    public async Task InitializeAsync() => _standIns = await StandIns.StartAsync();

    public async Task DisposeAsync()
    {
        // Guarded so a failed start does not cause a second exception on teardown.
        if (_standIns is not null) await _standIns.DisposeAsync();
    }
}
