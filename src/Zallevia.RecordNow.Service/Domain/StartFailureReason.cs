namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Reasons why the start of a RecordNow session might fail.
/// </summary>
public enum StartFailureReason
{
    /// <summary>
    /// No failure.
    /// </summary>
    None = 0,

    /// <summary>
    /// The room is not available for the requested time.
    /// </summary>
    RoomUnavailable = 1,

    /// <summary>
    /// The recorder associated with the room was not found or could not be resolved from the caller IP.
    /// </summary>
    RecorderNotFound = 2,

    /// <summary>
    /// The target Panopto folder could not be resolved.
    /// </summary>
    FolderNotFound = 3,

    /// <summary>
    /// The recorder is not in a suitable state to begin a new session.
    /// </summary>
    RecorderNotReady = 4,

    /// <summary>
    /// Panopto returned an error while creating or updating the session.
    /// </summary>
    PanoptoError = 5,

    /// <summary>
    /// The timetabling service could not be reached.
    /// </summary>
    TimetablingError = 6,

    /// <summary>
    /// The start command was invalid (e.g. empty room code).
    /// </summary>
    InvalidCommand = 7,

    /// <summary>
    /// An unknown failure occurred.
    /// </summary>
    Unknown = 8,

    /// <summary>
    /// The start was refused before Panopto was asked, because the caller is not allowed to record
    /// here (the desktop's licence).
    /// </summary>
    AuthenticationRequired = 9,
}
