namespace Zallevia.CaptureStart.Desktop.Core.Panopto;

/// <summary>
/// Every <see cref="PanoptoDirectory"/> call shape: a value, or a plain-English problem and its
/// reference code.
/// </summary>
public sealed record DirectoryResult<T>(T? Value, string? Error, string? Code)
{
    /// <summary>True when <see cref="Value"/> is good and <see cref="Error"/> is null.</summary>
    public bool Ok => Error == null;

    /// <summary>A good answer.</summary>
    public static DirectoryResult<T> Success(T value) => new(value, null, null);

    /// <summary>A failure, already phrased for the consultant and carrying its reference.</summary>
    public static DirectoryResult<T> Fail(string error, string code) => new(default, error, code);
}
