namespace Multipla.Recordings;

/// <summary>
/// The fragments that go out per second, counted over the elapsed frame time. The remainder that is
/// still owed carries over to the next frame, so the rate does not depend on the frame rate.
///
/// The deficit of a pause along the way is owed only a little while — a longer one would mean many
/// fragments in the one frame there is.
/// </summary>
internal sealed class PieceRate
{
    /// <summary>
    /// After a stall, at most a quarter second is owed, which is 15 pieces at 60 a second.
    /// </summary>
    private const float MaxBacklogSeconds = 0.25f;
    private float since;

    /// <summary>The fragments owed by the given time, for so many of the given rate in a second.</summary>
    public int Due(float deltaTime, int perSecond)
    {
        since = System.Math.Min(since + deltaTime, MaxBacklogSeconds);
        int due = (int)(since * perSecond);
        // The fraction carries over: 0.016 s at 100 a second gives 1 piece and keeps 0.006 s.
        since -= (float)due / perSecond;
        return due;
    }

    public void Reset() => since = 0f;
}
