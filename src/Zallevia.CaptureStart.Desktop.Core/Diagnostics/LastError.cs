namespace Zallevia.CaptureStart.Desktop.Core.Diagnostics;

/// <summary>The last thing that went wrong: what the person was told, its reference code and when.</summary>
public sealed record LastError(string Message, string? Code, DateTime AtUtc);
