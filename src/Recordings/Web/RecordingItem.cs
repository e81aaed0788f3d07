using System.Collections.Generic;
using System.IO;

namespace Multipla.Recordings.Web
{
    /// <summary>
    /// One recording with its file path, size, facts and the sources it was seen in.
    /// </summary>
    internal sealed record RecordingItem(
        string Id,
        string Path,
        long Bytes,
        RecordingFacts Facts,
        IReadOnlyList<RecordingSource> Sources)
    {
        /// <summary>
        /// Fully qualified because the Path property hides the System.IO.Path class here.
        /// </summary>
        public string FileName => System.IO.Path.GetFileName(Path);
    }
}
