using System.Text.Json;

using Microsoft.Extensions.Logging;

namespace Zallevia.CaptureStart.Desktop.Core.Licensing;

/// <summary>
/// What the service keeps between runs: when the trial began, the last answer
/// from the server, the recordings still open and the calls still owed. Saved
/// as JSON. A state file that will not load is started again.
/// </summary>
public sealed class LicenceStateData
{
    /// <summary>When the trial began.</summary>
    public DateTime? TrialStartedUtc { get; set; }

    /// <summary>The last status brought back, for when there is no answer.</summary>
    public ServerStatus? LastStatus { get; set; }
    /// <summary>
    /// When LastStatus was brought back, so its age can be judged.
    /// </summary>
    public DateTime? LastAnsweredUtc { get; set; }

    /// <summary>Whether the last call found no reply, so that coming back can
    /// be noticed.</summary>
    public bool LastCallUnreachable { get; set; }

    /// <summary>The server refused the site's Key.</summary>
    public bool KeyRefused { get; set; }

    /// <summary>Until when recording is allowed without a check-in.</summary>
    public DateTime? OfflineAllowedUntilUtc { get; set; }

    /// <summary>Recordings the service started that the server has not heard
    /// stop.</summary>
    public List<OpenRecording> Open { get; set; } = new();

    /// <summary>Calls to the server not yet confirmed, kept until they
    /// succeed.</summary>
    public List<OwedCall> Owed { get; set; } = new();
}

/// <summary>One recording the service started and has not yet seen stop.</summary>
public sealed class OpenRecording
{
    /// <summary>
    /// The service's own handle for the recording, fixed before any slot or session exists.
    /// </summary>
    public Guid Ticket { get; set; }

    /// <summary>The allowance the server granted for it; null when it started
    /// without an answer from the server.</summary>
    public Guid? SlotId { get; set; }

    /// <summary>
    /// The kind decides how the recording is accounted for when the server is told of it.
    /// </summary>
    public OpenKind Kind { get; set; }

    /// <summary>The recording's session, once it is known.</summary>
    public Guid? SessionId { get; set; }
    public string SiteHost { get; set; } = "";
    public string RecorderId { get; set; } = "";
    public string RecorderName { get; set; } = "";
    public string? PanoptoUserId { get; set; }
    public DateTime StartedUtc { get; set; }
    public DateTime PlannedEndUtc { get; set; }
}

/// <summary>A call to the server not yet confirmed.</summary>
public sealed class OwedCall
{
    /// <summary>
    /// Only the fields Kind uses are set; the rest stay null or empty.
    /// </summary>
    public OwedKind Kind { get; set; }
    public Guid SlotId { get; set; }
    public string? Reason { get; set; }
    public Guid? SessionId { get; set; }
    public DateTime? PlannedEndUtc { get; set; }
    public OfflineReport? Report { get; set; }
    /// <summary>
    /// When the call was first owed, kept across retries.
    /// </summary>
    public DateTime QueuedUtc { get; set; }
}

/// <summary>Loads and saves <see cref="LicenceStateData"/>.</summary>
public sealed class LicenceStateStore
{
    /// <summary>
    /// Same names and enum form as the wire format, indented for reading by hand.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(LicenceClient.Json)
    {
        WriteIndented = true
    };

    private readonly ILogger _log;

    public LicenceStateStore(string path, ILogger log)
    {
        _log = log;
        Path = path;
    }

    public string Path { get; }

    /// <summary>What the file holds; an empty state when there is no file and
    /// when the file cannot be read, with a log saying why.</summary>
    public LicenceStateData Load()
    {
        try
        {
            if (!File.Exists(Path))
            {
                return new LicenceStateData();
            }
            // A file holding "null" deserialises to null, which also gives an empty state.
            return JsonSerializer.Deserialize<LicenceStateData>(File.ReadAllText(Path), Json)
                   ?? new LicenceStateData();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            _log.LogWarning(ex,
                "The licence state file could not be read; starting it again.");
            return new LicenceStateData();
        }
    }

    public void Save(LicenceStateData data)
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            // Written beside the file and then moved over it, so a failure mid-write leaves the
            // old file whole rather than a half-written one that Load would discard.
            var tmp = Path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json));
            File.Move(tmp, Path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and the service goes on.
            _log.LogWarning(ex, "The licence state file could not be saved.");
        }
    }
}
