namespace Zallevia.Panopto.Service.Settings;

/// <summary>
/// Retry policy settings for SOAP calls.
/// </summary>
public sealed class PanoptoSoapRetryOptions
{
    /// <summary>
    /// With the defaults, three attempts mean at most two waits, the first being 500 ms and none
    /// over 5000 ms.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>Total attempts including the first.</summary>
    public int MaxAttempts { get; set; } = 3;

    /// <summary>Initial delay before the second attempt.</summary>
    public int InitialDelayMs { get; set; } = 500;

    public double BackoffMultiplier { get; set; } = 2.0;

    /// <summary>Cap on any single inter-attempt delay.</summary>
    public int MaxDelayMs { get; set; } = 5000;

    /// <summary>Optional random jitter added to each delay. 0 disables.</summary>
    public int JitterMs { get; set; }
}
