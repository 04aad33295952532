namespace Zallevia.RecordNow.Service.Domain;

/// <summary>
/// Pure helpers for recorder-state gating before RecordNow session creation.
/// </summary>
public static class RecorderReadiness
{
    /// <summary>
    /// Returns true when the recorder can safely begin a new scheduled session.
    /// Faulted, disconnected or recorder-running states are not suitable.
    /// </summary>
    /// <param name="state">
    /// The recorder's current management state.
    /// </param>
    /// <returns>
    /// True when starting a session should be attempted.
    /// </returns>
    public static bool CanStart(RemoteRecorderManagement.RemoteRecorderState state)
    {
        // Every state not listed, including any state added to the enum later, is treated as ready
        // to start.
        return state is not (RemoteRecorderManagement.RemoteRecorderState.Faulted
            or RemoteRecorderManagement.RemoteRecorderState.Disconnected
            or RemoteRecorderManagement.RemoteRecorderState.RecorderRunning);
    }
}
