namespace Multipla.Recordings.Web
{
    /// <summary>
    /// Which kind of folder under the recordings root a recording sits in.
    /// </summary>
    internal enum SourceKind
    {
        /// <summary>A save's folder; the source's Name is the save file name.</summary>
        Save,

        /// <summary>The folder of the player's own deaths, "Moje".</summary>
        Own,

        /// <summary>The folder of recordings received from other players, "Od innych".</summary>
        Others,
    }
}
