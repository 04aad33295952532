// The stand-ins' state: seeded from stubdata.json at start-up, then changed only by the requests.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zallevia.Stubs;

/// <summary>
/// Everything the stand-ins know. Times in the file are minutes from start-up; <see cref="Load"/>
/// turns them into UTC times. All access goes through <see cref="Gate"/>.
/// </summary>
public sealed class StubData
{
    public object Gate { get; } = new();

    public List<StubUser> Users { get; init; } = [];
    public List<StubFolder> Folders { get; init; } = [];
    public List<StubRecorder> Recorders { get; init; } = [];
    public List<StubSession> Sessions { get; init; } = [];
    public List<StubTimetableEvent> TimetableEvents { get; init; } = [];
    public List<StubPearlDevice> PearlDevices { get; init; } = [];

    public static StubData Load(string path, DateTime startUtc)
    {
        var options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
        var data = JsonSerializer.Deserialize<StubData>(File.ReadAllText(path), options)
            ?? throw new InvalidOperationException($"{path} holds no data.");
        foreach (var e in data.Sessions.Concat<StubTimed>(data.TimetableEvents).Concat(data.PearlDevices.SelectMany(d => d.Events)))
        {
            e.StartUtc = startUtc.AddMinutes(e.StartMinutes);
            e.EndUtc = e.StartUtc.AddMinutes(e.Minutes);
        }

        return data;
    }
}

public sealed class StubUser
{
    public string UserKey { get; init; } = "";
    public string Password { get; init; } = "";
    public string Name { get; init; } = "";
    public string Email { get; init; } = "";
    public Guid UserId { get; init; }
    public Guid? PersonalFolderId { get; init; }
}

public sealed class StubFolder
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public bool Shared { get; init; }
    public Guid? ParentFolder { get; init; }
}

public sealed class StubRecorder
{
    public Guid Id { get; init; }
    public string Name { get; init; } = "";
    public string ExternalId { get; init; } = "";
    public RemoteRecorderManagement.RemoteRecorderState State { get; init; }
    public RemoteRecorderManagement.RemoteRecorderDeviceType[] Devices { get; init; } = [];
}

public sealed class StubSession : StubTimed
{
    public Guid Id { get; init; }
    public string Name { get; set; } = "";
    public string? ExternalId { get; init; }
    public Guid RecorderId { get; init; }
    public Guid FolderId { get; init; }
}

/// <summary>Something booked for a time given in the file as minutes from start-up.</summary>
public abstract class StubTimed
{
    public double StartMinutes { get; init; }
    public double Minutes { get; init; }
    public DateTime StartUtc { get; set; }
    public DateTime EndUtc { get; set; }
}

/// <summary>
/// A timetabled event in a room. RecordingProvision is the timetable's number: 2 Optional,
/// 3 Recommended, 4 Required, 5 RootVideo, 6 Lesson, 7 Both.
/// </summary>
public sealed class StubTimetableEvent : StubTimed
{
    public string RoomCode { get; init; } = "";
    public string ActivityName { get; init; } = "";
    public string ModuleCode { get; init; } = "";
    public string ModuleName { get; init; } = "";
    public string ModuleCrn { get; init; } = "";
    public string StaffName { get; init; } = "";
    public string StaffUserName { get; init; } = "";
    public string RecorderName { get; init; } = "";
    public int RecordingProvision { get; init; }
}

public sealed class StubPearlDevice
{
    public string Address { get; init; } = "";
    public string State { get; set; } = "Idle";
    public List<StubPearlEvent> Events { get; init; } = [];
}

public sealed class StubPearlEvent : StubTimed
{
    public string EventId { get; init; } = "";
    public string Title { get; init; } = "";
    public string Status { get; set; } = "";
}
