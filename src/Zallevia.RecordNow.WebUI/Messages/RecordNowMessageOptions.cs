namespace Zallevia.RecordNow.WebUI.Messages;

/// <summary>
/// The words the pages show staff, bound from the RecordNowMessages section so an institution can
/// use its own. Public, never secret; a blank setting takes the default.
/// </summary>
public sealed class RecordNowMessageOptions
{
    public const string DefaultNoRecorderMapping =
        "This PC is not set up for Capture Start in this room. Please contact IT support.";

    /// <summary>Shown on the launch page when no recorder is mapped to this device.</summary>
    public string NoRecorderMapping { get; set; } = DefaultNoRecorderMapping;

    /// <summary>Puts the default back wherever configuration left a message blank.</summary>
    public void ApplyDefaultsForBlanks()
    {
        if (string.IsNullOrWhiteSpace(NoRecorderMapping)) NoRecorderMapping = DefaultNoRecorderMapping;
    }
}
