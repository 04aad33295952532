using System.ServiceModel;
using RemoteRecorderManagement;
using Zallevia.Panopto.Service.Settings;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>Each wrapper member once, through the wrappers as the API builds them, against the Panopto stand-in.</summary>
public class PanoptoWrapperTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    private RemoteRecorderManagementService Recorders(string password = "stand-in-api-password")
        => new(standIn.Options(password), new PanoptoBindingFactory());

    private SessionManagementService Sessions() => new(standIn.Options(), new PanoptoBindingFactory());

    [Fact]
    public async Task Recorders_are_read_by_id_and_listed_across_pages()
    {
        var recorders = Recorders();

        var b202 = recorders.GetRemoteRecorderById(StandInFixture.B202)!;
        Assert.Equal(("B202", "LP:127.0.0.1;ROOM:B202", RemoteRecorderState.Idle), (b202.Name, b202.ExternalId, b202.State));
        Assert.Contains(b202.Devices!, d => d.DeviceType == RemoteRecorderDeviceType.CaptureCardHD2);
        Assert.Null(recorders.GetRemoteRecorderById(Guid.NewGuid()));

        var all = await recorders.ListAllRecordersAsync();
        Assert.Equal(5, all.Select(r => r.Id).Distinct().Count());
        Assert.Equal([Guid.Parse("d0000000-0000-4000-8000-000000000002")], recorders.GetSessionsByRecorderName("c105"));
    }

    [Fact]
    public async Task A_recording_is_booked_found_moved_and_refused_where_it_clashes()
    {
        var recorders = Recorders();
        using var sessions = Sessions();
        var start = DateTime.UtcNow.AddHours(2);
        RecorderSettings[] onF020 = [new() { RecorderId = StandInFixture.F020 }];

        var booked = await recorders.ScheduleRecordingAsync("Ad-hoc F020", StandInFixture.Catchall, true, start, start.AddHours(1), onF020, false);
        Assert.True(booked.Success, booked.LogLine);
        Assert.Equal(3600, sessions.GetSessionById(booked.SessionId).Single().Duration);

        var clash = await recorders.ScheduleRecordingAsync("Second", StandInFixture.Catchall, true, start.AddMinutes(30), start.AddHours(2), onF020, false);
        Assert.False(clash.Success);
        Assert.Contains("'Ad-hoc F020'", clash.LogLine);

        var moved = await recorders.UpdateRecordingTimeAsync(booked.SessionId, start, start.AddMinutes(20));
        Assert.True(moved.Success, moved.LogLine);
        Assert.Equal(1200, sessions.GetSessionById(booked.SessionId).Single().Duration);
        Assert.Contains(sessions.GetSessionsInDateRange(start.AddMinutes(-5), start.AddMinutes(5)), s => s.Id == booked.SessionId);

        var overwritten = await recorders.ScheduleRecordingAsync("Override", StandInFixture.Catchall, true, start, start.AddHours(1), onF020, true);
        Assert.True(overwritten.Success, overwritten.LogLine);
        Assert.Empty(sessions.GetSessionById(booked.SessionId));
        Assert.False((await recorders.UpdateRecordingTimeAsync(Guid.NewGuid(), start, start.AddMinutes(1))).Success);
    }

    [Fact]
    public void Folders_come_from_the_signed_in_account_and_the_personal_folder_from_an_sso_auth_code()
    {
        using var sessions = Sessions();
        Assert.Equal(["Recording Catchall"], sessions.GetCreatorFolders(10).Select(f => f.Name));

        var factory = new SessionManagementServiceFactory(standIn.Options(), new PanoptoBindingFactory());
        using (var jdoe = factory.CreateWithSsoUserAuth("jdoe"))
        {
            Assert.Equal("Jane Doe", jdoe.GetPersonalFolder()?.Name);
        }

        using var nobody = factory.CreateWithSsoUserAuth("nobody");
        Assert.Null(nobody.GetPersonalFolder());
    }

    [Fact]
    public async Task A_wrong_password_or_auth_code_is_a_soap_fault()
    {
        await Assert.ThrowsAsync<FaultException>(() => Recorders("wrong").ListAllRecordersAsync());

        var options = standIn.Options().Value;
        options.IdentityProviderApplicationKey = "another-key";
        using var forged = new SessionManagementService(PanoptoSoapAuth.FromSsoForUser("jdoe", options), options, new PanoptoBindingFactory(), null);
        Assert.Throws<FaultException>(() => forged.GetPersonalFolder());
    }
}
