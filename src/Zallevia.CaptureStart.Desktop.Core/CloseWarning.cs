using System.Text.Json;

namespace Zallevia.CaptureStart.Desktop.Core;

/// <summary>
/// Whether closing the window would leave a recording running, read from the web message the
/// RecordNow page posts: <c>{ "type": "recording-state", "recording": true }</c>.
/// </summary>
public static class CloseWarning
{
    public const string MessageType = "recording-state";

    /// <summary>The recording flag of a recording-state message; any other message leaves <paramref name="previous"/>.</summary>
    public static bool RecordingInProgress(bool previous, string? webMessageAsJson)
    {
        try
        {
            using var message = JsonDocument.Parse(webMessageAsJson ?? "");
            var root = message.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("type", out var type) && type.ValueKind == JsonValueKind.String && type.GetString() == MessageType
                && root.TryGetProperty("recording", out var recording) && recording.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? recording.GetBoolean()
                    : previous;
        }
        catch (JsonException)
        {
            return previous;
        }
    }
}
