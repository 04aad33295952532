using System.Net;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Zallevia.RecordNow.WebUI.Tests;

/// <summary>The front end in Entra mode (its Test settings).</summary>
public class EntraTests(WebApplicationFactory<Program> web) : IClassFixture<WebApplicationFactory<Program>>
{
    [Fact]
    public async Task The_token_endpoint_gives_nothing_to_a_browser_that_is_not_signed_in()
    {
        var client = web.WithWebHostBuilder(b => b.UseEnvironment("Test").UseSetting("RecordNowApi:WarmupIntervalMinutes", "0"))
            .CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

        var answer = await client.GetAsync("/auth/token");

        Assert.Equal(HttpStatusCode.Unauthorized, answer.StatusCode);
        Assert.True(answer.Headers.CacheControl!.NoStore);
    }
}
