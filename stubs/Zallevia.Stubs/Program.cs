// The stand-ins for the outside servers, in one small program; each part's file says what it stands in for.
using Microsoft.Extensions.Configuration.Memory;

namespace Zallevia.Stubs;

public class Program
{
    /// <summary>Settings the stand-ins run with unless configuration says otherwise.</summary>
    private static readonly Dictionary<string, string?> Defaults = new()
    {
        ["Urls"] = "https://localhost:5443;http://127.0.0.1:5080",
        ["Stub:ApplicationKey"] = "capture-start-stand-in-application-key",
        ["Stub:MaxPageSize"] = "2",
        ["Stub:PearlApiKey"] = "stand-in-pearl-key",
        ["Stub:TenantId"] = "7e4a0000-0000-4000-8000-000000000001",
        ["Stub:SignInUser"] = "jdoe",
    };

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the stand-ins' host, its state seeded from stubdata.json beside the program.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = Defaults });
        var app = builder.Build();

        var data = StubData.Load(Path.Combine(AppContext.BaseDirectory, "stubdata.json"), DateTime.UtcNow);
        app.MapPanoptoSoap(data, app.Configuration["Stub:ApplicationKey"]!, app.Configuration.GetValue<int>("Stub:MaxPageSize"));
        app.MapTimetable(data);
        app.MapPearl(data, app.Configuration["Stub:PearlApiKey"]!);
        app.MapLicence();
        app.MapSignIn(data, app.Configuration["Stub:TenantId"]!, app.Configuration["Stub:SignInUser"]!);
        return app;
    }
}
