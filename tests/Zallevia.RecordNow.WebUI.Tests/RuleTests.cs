/*
 * Calls the front end's rule classes directly, without a host: the start-up authentication checks,
 * reading a launch context from the session, and the device validation service against FakeApi.
 * MemorySession supplies an in-memory ISession so session-backed code can run outside a request.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Zallevia.RecordNow.WebUI.Auth;

namespace Zallevia.RecordNow.WebUI.Tests;

/// <summary>The rules the pages rest on: start-up auth checks, a damaged launch context in session, device validation.</summary>
public class RuleTests
{
    [Fact]
    public void Manual_sign_in_is_refused_in_production_and_an_entra_api_needs_entra_sign_in_with_a_scope()
    {
        var manual = new AuthenticationSettings { Mode = AuthenticationMode.Manual };
        // A lowercase "production" is still refused, while Development is allowed, as is
        // Production with the allow flag set.
        Assert.Throws<InvalidOperationException>(() => AuthenticationValidator.AssertEnvironmentSafety("production", manual));
        AuthenticationValidator.AssertEnvironmentSafety("Development", manual);
        AuthenticationValidator.AssertEnvironmentSafety("Production", new AuthenticationSettings { AllowManualLoginInProduction = true });

        // A scope list holding only whitespace is rejected alongside manual sign-in and alongside
        // Entra sign-in. Only a real scope makes Entra consistent, and default API settings with
        // manual sign-in yield ApiKey.
        var entraApi = new RecordNowApiSettings { AuthenticationMode = RecordNowApiAuthenticationMode.Entra, Scopes = [" "] };
        Assert.Throws<InvalidOperationException>(() => AuthenticationValidator.AssertApiAuthenticationConsistency(manual, entraApi));
        var entra = new AuthenticationSettings { Mode = AuthenticationMode.Entra };
        Assert.Throws<InvalidOperationException>(() => AuthenticationValidator.AssertApiAuthenticationConsistency(entra, entraApi));
        entraApi.Scopes = ["api://capture/access_as_user"];
        Assert.Equal(RecordNowApiAuthenticationMode.Entra, AuthenticationValidator.AssertApiAuthenticationConsistency(entra, entraApi));
        Assert.Equal(RecordNowApiAuthenticationMode.ApiKey, AuthenticationValidator.AssertApiAuthenticationConsistency(manual, new RecordNowApiSettings()));
    }

    [Fact]
    public void A_damaged_launch_context_in_the_session_reads_as_signed_out()
    {
        var session = new MemorySession();
        // Malformed JSON is stored under the launch context key.
        session.SetString("ec_rn_browser_ctx", "{not json");

        var user = new CurrentUserContext(new HttpContextAccessor { HttpContext = new DefaultHttpContext { Session = session } },
            Options.Create(new AuthenticationSettings()));

        Assert.Null(BrowserLaunchContextSession.Load(session));
        Assert.False(user.IsAuthenticated);
    }

    [Fact]
    public async Task Device_validation_reads_each_answer_of_the_api()
    {
        var api = new FakeApi();
        var service = new DeviceValidationService(new HttpClient(api) { BaseAddress = new Uri("http://api.test") },
            Options.Create(new DeviceValidationSettings()), NullLogger<DeviceValidationService>.Instance);

        Assert.Equal("127.0.0.1", await service.GetExpectedIpAsync(Guid.Parse("a0000000-0000-4000-8000-00000000b202")));
        Assert.Null(await service.GetExpectedIpAsync(Guid.Parse("a0000000-0000-4000-8000-00000000f020")));
        Assert.Null(await service.GetExpectedIpAsync(Guid.NewGuid()));

        // The zone-scoped IPv6 address is URL-encoded whole, so ":" becomes %3A and "%" becomes
        // %25. The fake's general resolver arm then answers NotMapped.
        Assert.Equal(RecorderResolutionOutcome.NotMapped, (await service.ResolveRecorderAsync("fe80::1%eth0", forceIpCompliance: true)).Outcome);
        Assert.Contains("sourceIp=fe80%3A%3A1%25eth0", api.Asked[^1]);
        // An outcome name the service doesn't know and a 500 response both read as Error.
        Assert.Equal(RecorderResolutionOutcome.Error, (await service.ResolveRecorderAsync("192.0.2.98", true)).Outcome);
        Assert.Equal(RecorderResolutionOutcome.Error, (await service.ResolveRecorderAsync("192.0.2.97", true)).Outcome);
    }

    /// <summary>
    /// Keeps values in a dictionary by key. Commit and load do nothing, and a missing key makes
    /// TryGetValue return false.
    /// </summary>
    private sealed class MemorySession : ISession
    {
        private readonly Dictionary<string, byte[]> _values = new();
        public bool IsAvailable => true;
        public string Id => "test";
        public IEnumerable<string> Keys => _values.Keys;
        public void Clear() => _values.Clear();
        public Task CommitAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task LoadAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;
        public void Remove(string key) => _values.Remove(key);
        public void Set(string key, byte[] value) => _values[key] = value;
        public bool TryGetValue(string key, [NotNullWhen(true)] out byte[]? value) => _values.TryGetValue(key, out value);
    }
}
