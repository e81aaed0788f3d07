namespace Multipla.Recordings;

/// <summary>
/// What a player asks the host about recordings. One byte on the wire and the order gives the
/// values, so new kinds go at the end.
/// </summary>
internal enum RecordingRequest : byte
{
    List,
    Play,
    Stop,
    KeepCopies,
    Missing,
    MissingNow,
    CopyReceived,
    Ready,
    Failed,
    TogglePause,
    Seek,
}
