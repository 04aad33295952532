using System.Text.Json.Serialization;

namespace Zallevia.CaptureStart.Desktop.Core.Settings;

/// <summary>
/// What the desktop keeps between runs: the Panopto site (saved only once it was confirmed), the
/// last account, and this PC's room registration. The stage is worked out from it, never saved in it.
/// </summary>
public sealed class DesktopSettings
{
    /// <summary>The site's base address, with a trailing slash so a sub-folder is kept.</summary>
    public string? PanoptoBaseUrl { get; set; }

    public string? Username { get; set; }

    public bool RememberPassword { get; set; }

    public Guid? RecorderId { get; set; }

    public string? RecorderName { get; set; }

    public string? RoomCode { get; set; }

    public string? RoomName { get; set; }

    /// <summary>A folder to record into instead of the account's own personal folder.</summary>
    public Guid? FolderOverrideId { get; set; }

    public string? EmailDomain { get; set; }

    public bool SkipLecternPcCheck { get; set; }

    [JsonIgnore]
    public bool IsRegistered => RecorderId is { } id && id != Guid.Empty && !string.IsNullOrWhiteSpace(RoomName);
}
