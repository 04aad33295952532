namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Sources captured by a RecordNow recording.
/// </summary>
public enum RecordingMode
{
    /// <summary>
    /// Screen capture only.
    /// </summary>
    ScreenOnly = 0,

    /// <summary>
    /// Camera capture only.
    /// </summary>
    CameraOnly = 1,

    /// <summary>
    /// Screen and camera capture.
    /// </summary>
    ScreenAndCamera = 2,
}
