namespace Multipla.Recordings.Web
{
    /// <summary>
    /// Where one of the recordings is sitting.
    /// </summary>
    internal readonly record struct RecordingSource(SourceKind Kind, string Name);
}
