namespace Multipla.Recordings.Web
{
    /// <summary>
    /// About the recording itself: its info, duration, frames, picture size
    /// and thumbnail.
    /// </summary>
    internal sealed record RecordingFacts(
        RecordingInfo Info,
        int DurationMs,
        int Frames,
        int FramesPerSecond,
        int Width,
        int Height,
        byte[] Thumbnail);
}
