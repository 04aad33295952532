/*
 * Mutable settings holder in which every property has an initializer, so any value left unset
 * keeps the default shown here.
 */
namespace Zallevia.Panopto.Service.Settings;

public sealed class RecordNowOptions
{
    public TimeSpan AvailabilityHorizon { get; set; } = TimeSpan.FromHours(4);
    public TimeSpan StartOffset { get; set; } = TimeSpan.FromSeconds(8);
    public TimeSpan MinimumPartialSlot { get; set; } = TimeSpan.FromMinutes(5);
    public TimeSpan PreBookingBuffer { get; set; } = TimeSpan.FromMinutes(5);
    public Guid DefaultFolderId { get; set; } = Guid.Empty;
    public string DefaultFolderName { get; set; } = "Recording Catchall";
    /// <summary>
    /// When IdentityProviderApplicationKey is missing, the error from
    /// PanoptoSoapAuth.FromSsoForUser says to set this to false, so turning it on relies on that
    /// key being configured.
    /// </summary>
    public bool UsePersonalFolder { get; set; } = false;
    public string? PersonalFolderUserKeyTemplate { get; set; } = "{0}";
    public Guid DefaultRecorderId { get; set; } = Guid.Empty;
    public bool EnablePauseResume { get; set; } = false;
    public string? TrackerFile { get; set; }
}
