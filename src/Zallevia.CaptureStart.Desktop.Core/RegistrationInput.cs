using Zallevia.CaptureStart.Desktop.Core.Panopto;

namespace Zallevia.CaptureStart.Desktop.Core;

/// <summary>What the registration screen hands over: the room's recorder and how the room is named.</summary>
public sealed record RegistrationInput(
    RecorderChoice? Recorder,
    string? RoomCode,
    string? RoomName,
    string? FolderText,
    string? EmailDomain,
    bool SkipLecternPcCheck);
