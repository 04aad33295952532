namespace Zallevia.RecordNow.WebUI.Messages;

/// <summary>
/// The words the pages show staff, bound from the RecordNowMessages section so an institution can
/// use its own. Public, never secret; a blank setting takes the default.
/// </summary>
public sealed class RecordNowMessageOptions
{
    public const string DefaultNoRecorderMapping =
        "This PC is not set up for Capture Start in this room. Please contact IT support.";
    public const string DefaultStartHelp =
        "The recording starts within a few seconds and ends after the length you choose, or when you press Stop.";
    public const string DefaultServiceUnreachable =
        "The Capture Start service could not be reached. Please try again, or contact IT support.";
    public const string DefaultRecordingStopped =
        "Recording stopped. It will appear in Panopto once it has been processed.";

    /// <summary>Shown on the launch page when no recorder is mapped to this device.</summary>
    public string NoRecorderMapping { get; set; } = DefaultNoRecorderMapping;

    /// <summary>Shown under the Start button.</summary>
    public string StartHelp { get; set; } = DefaultStartHelp;

    /// <summary>Shown when a call from the recording page to the service fails.</summary>
    public string ServiceUnreachable { get; set; } = DefaultServiceUnreachable;

    /// <summary>Shown when Stop has been accepted.</summary>
    public string RecordingStopped { get; set; } = DefaultRecordingStopped;

    /// <summary>Puts the default back wherever configuration left a message blank.</summary>
    public void ApplyDefaultsForBlanks()
    {
        if (string.IsNullOrWhiteSpace(NoRecorderMapping)) NoRecorderMapping = DefaultNoRecorderMapping;
        if (string.IsNullOrWhiteSpace(StartHelp)) StartHelp = DefaultStartHelp;
        if (string.IsNullOrWhiteSpace(ServiceUnreachable)) ServiceUnreachable = DefaultServiceUnreachable;
        if (string.IsNullOrWhiteSpace(RecordingStopped)) RecordingStopped = DefaultRecordingStopped;
    }
}
