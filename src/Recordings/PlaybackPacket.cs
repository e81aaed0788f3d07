namespace Multipla.Recordings;

/// <summary>
/// Everything that crosses the network about a recording on the monitor, with the id of the play it belongs to.
/// </summary>
internal abstract record PlaybackPacket(int PlayId);

/// <summary>Which recording this is and how large its file is.</summary>
internal sealed record PlaybackPrepare(int PlayId, int Number, RecordingInfo Info, int FileBytes, int CopyId) : PlaybackPacket(PlayId);

/// <summary>How many players are ready, of how many.</summary>
internal sealed record PlaybackWaiting(int PlayId, int Ready, int Players) : PlaybackPacket(PlayId);

/// <summary>Once everything is here — play, pause and time together.</summary>
internal sealed record PlaybackState(int PlayId, bool Playing, int PositionMs) : PlaybackPacket(PlayId);

/// <summary>The playback ended.</summary>
internal sealed record PlaybackEnd(int PlayId) : PlaybackPacket(PlayId);
