using RemoteRecorderManagement;

namespace Zallevia.Panopto.Service.Tests;

/// <summary>
/// The wrapper paths no job test reaches, through the wrappers as the API builds them, against the
/// Panopto stand-in: a clashing booking, the explicit overwrite and moving an unknown session.
/// </summary>
public class PanoptoWrapperTests(StandInFixture standIn) : IClassFixture<StandInFixture>
{
    [Fact]
    public async Task A_clashing_booking_is_refused_unless_overwriting_is_asked_for()
    {
        var recorders = new RemoteRecorderManagementService(standIn.Options(), new PanoptoBindingFactory());
        using var sessions = new SessionManagementService(standIn.Options(), new PanoptoBindingFactory());
        var start = DateTime.UtcNow.AddHours(2);
        RecorderSettings[] onF020 = [new() { RecorderId = StandInFixture.F020 }];
        var booked = await recorders.ScheduleRecordingAsync("Ad-hoc F020", StandInFixture.Catchall, true, start, start.AddHours(1), onF020, false);

        var clash = await recorders.ScheduleRecordingAsync("Second", StandInFixture.Catchall, true, start.AddMinutes(30), start.AddHours(2), onF020, false);
        Assert.False(clash.Success);
        Assert.Contains("'Ad-hoc F020'", clash.LogLine);

        var overwritten = await recorders.ScheduleRecordingAsync("Override", StandInFixture.Catchall, true, start, start.AddHours(1), onF020, true);
        Assert.True(overwritten.Success, overwritten.LogLine);
        Assert.Empty(sessions.GetSessionById(booked.SessionId));
        Assert.False((await recorders.UpdateRecordingTimeAsync(Guid.NewGuid(), start, start.AddMinutes(1))).Success);
    }
}
