/*
 * Exercises three rules on their own. CallerIpAccessPolicy.Evaluate compares the caller's address
 * with the lectern address enrolled for a recorder. RecorderReadiness.CanStart decides from a
 * recorder state. RecordingFolderResolver turns a user id into a personal folder through a
 * session-management factory. Folders and User feed the resolver, calling a lookup supplied by the
 * test only when the personal folder is asked for.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using RemoteRecorderManagement;
using SessionManagement;
using Zallevia.Panopto.Service.Interfaces;
using Zallevia.Panopto.Service.Interfaces.ApiWrappers;
using Zallevia.Panopto.Service.Settings;
using Zallevia.RecordNow.Service.Domain;

namespace Zallevia.RecordNow.Service.Tests;

/// <summary>The lectern address check, recorder readiness and the personal folder resolver.</summary>
public class RecorderRulesTests
{
    [Theory]
    [InlineData(false, "10.0.0.5", "10.0.0.5", null, true, CallerIpAccessResult.RecorderNotFound)]
    [InlineData(true, " ", "10.0.0.5", null, true, CallerIpAccessResult.NotEnrolled)]
    [InlineData(true, "10.0.0.5", "10.0.0.9", null, false, CallerIpAccessResult.Denied)]
    [InlineData(true, "10.0.0.5", "10.0.0.9", "10.0.0.5", true, CallerIpAccessResult.Allowed)]
    [InlineData(true, " 10.0.0.5 ", "10.0.0.5", "10.0.0.9", false, CallerIpAccessResult.Allowed)]
    public void The_caller_address_must_be_the_enrolled_lectern(bool exists, string lp, string physical, string? simulated,
        bool allowSimulated, CallerIpAccessResult expected)
        => Assert.Equal(expected, CallerIpAccessPolicy.Evaluate(exists, lp, physical, simulated, allowSimulated, out _, out _));

    [Fact]
    public void A_loopback_caller_counts_as_this_machine_only_when_asked()
    {
        Assert.Equal(CallerIpAccessResult.Allowed, CallerIpAccessPolicy.Evaluate(true, "10.0.0.5", "::ffff:127.0.0.1", null, false,
            loopbackIsThisMachine: true, thisMachineIps: ["192.168.1.2", "10.0.0.5"], out var effective, out _));
        Assert.Equal("10.0.0.5", effective);
        Assert.Equal(CallerIpAccessResult.Denied, CallerIpAccessPolicy.Evaluate(true, "10.0.0.5", "127.0.0.1", null, false,
            loopbackIsThisMachine: false, thisMachineIps: ["10.0.0.5"], out _, out _));
    }

    /// <summary>
    /// Idle may start; Faulted may not.
    /// </summary>
    [Theory]
    [InlineData(RemoteRecorderState.Idle, true)]
    [InlineData(RemoteRecorderState.Faulted, false)]
    public void Only_a_recorder_that_is_free_and_connected_can_start(RemoteRecorderState state, bool ready)
        => Assert.Equal(ready, RecorderReadiness.CanStart(state));

    [Fact]
    public async Task The_folder_resolver_reports_each_way_a_personal_folder_lookup_ends()
    {
        // Builds a new resolver on each call, with personal folders on by default, the key
        // template corp\{0} and a random default folder. The lookup receives the formatted user
        // key.
        Task<FolderResolutionResult> Resolve(string? user, Func<string, Folder?> lookup, bool personal = true, string template = "corp\\{0}")
            => new RecordingFolderResolver(new Folders(lookup),
                Options.Create(new RecordNowOptions { UsePersonalFolder = personal, PersonalFolderUserKeyTemplate = template, DefaultFolderId = Guid.NewGuid() }),
                NullLogger<RecordingFolderResolver>.Instance).ResolveTargetFolderAsync(user);

        // Only the key corp\jdoe finds a folder, so a Resolved result shows the template was
        // filled with the user id.
        var found = await Resolve("jdoe", key => key == @"corp\jdoe" ? new Folder { Id = Guid.NewGuid(), Name = "Jane" } : null);
        Assert.Equal((FolderResolutionOutcome.Resolved, "Jane"), (found.Outcome, found.FolderName));
        // With personal folders off, the outcome is DefaultFallbackUsed even though the lookup
        // would find nothing.
        Assert.Equal(FolderResolutionOutcome.DefaultFallbackUsed, (await Resolve("jdoe", _ => null, personal: false)).Outcome);
        Assert.Equal(FolderResolutionOutcome.UserIdentityMissing, (await Resolve(" ", _ => null)).Outcome);
        Assert.Equal(FolderResolutionOutcome.PersonalFolderNotFound, (await Resolve("jdoe", _ => null)).Outcome);
        // The template {1} has no argument for the single user id, so formatting the key fails and
        // is reported as ConfigurationError. An InvalidOperationException from the lookup is
        // treated the same way, while a TimeoutException counts as a failed lookup.
        Assert.Equal(FolderResolutionOutcome.ConfigurationError, (await Resolve("jdoe", _ => null, template: "{1}")).Outcome);
        Assert.Equal(FolderResolutionOutcome.ConfigurationError, (await Resolve("jdoe", _ => throw new InvalidOperationException("no key"))).Outcome);
        Assert.Equal(FolderResolutionOutcome.PanoptoLookupFailed, (await Resolve("jdoe", _ => throw new TimeoutException())).Outcome);
    }

    private sealed class Folders(Func<string, Folder?> lookup) : ISessionManagementServiceFactory
    {
        /// <summary>
        /// The lookup runs only when GetPersonalFolder is called, so its exceptions come from that
        /// call and not from creating the service.
        /// </summary>
        public ISessionManagementService CreateWithSsoUserAuth(string userKey) => new User(() => lookup(userKey));
        public ISessionManagementService CreateWithCredentials(string userKey, string password) => throw new NotSupportedException();
    }

    private sealed class User(Func<Folder?> personal) : ISessionManagementService
    {
        /// <summary>
        /// Only GetPersonalFolder is implemented; the other members throw, and Dispose does
        /// nothing.
        /// </summary>
        public Folder? GetPersonalFolder() => personal();
        public Session[] GetSessionById(Guid sessionId) => throw new NotSupportedException();
        public Session[] GetSessionsInDateRange(DateTime fromUtc, DateTime toUtc) => throw new NotSupportedException();
        public bool IsOverlap(DateTime a, DateTime b, DateTime c, DateTime d) => throw new NotSupportedException();
        public Folder[] GetCreatorFolders(int maxResults) => throw new NotSupportedException();
        public void Dispose() { }
    }
}
