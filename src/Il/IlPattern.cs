using System.Collections.Generic;

namespace Multipla.Il;

/// <summary>One instruction as the patcher declares it.</summary>
internal readonly record struct IlStep(string OpCode, string Member = null, float? Number = null)
{
    /// <summary>
    /// A null Member or Number matches anything. Only the member name is compared, so a same-named
    /// member on another type also matches. Floats match within 1e-5.
    /// </summary>
    public bool Matches(IlOp op) =>
        op.OpCode == OpCode
        && (Member == null || op.Member == Member)
        && (Number == null || (op.Number != null && System.Math.Abs(op.Number.Value - Number.Value) < 1e-5f));
}

/// <summary>One instruction as the runtime sees it.</summary>
internal readonly record struct IlOp(string OpCode, string Member, float? Number);

/// <summary>
/// A contiguous run of IL a patcher intends to rewrite.
/// <para>
/// <c>expectedCount</c> is how many times that run appears in the patched method.
/// </para>
/// </summary>
internal sealed class IlPattern
{
    public IlPattern(string name, int expectedCount, params IlStep[] steps)
    {
        Name = name;
        ExpectedCount = expectedCount;
        Steps = steps;
    }

    public string Name { get; }
    public int ExpectedCount { get; }
    public IReadOnlyList<IlStep> Steps { get; }

    /// <summary>Start index of every match, in instruction order.</summary>
    public List<int> FindAll(IReadOnlyList<IlOp> ops)
    {
        var found = new List<int>();
        // A pattern longer than ops yields no matches. An empty pattern matches at every index,
        // ops.Count + 1 times.
        for (int i = 0; i + Steps.Count <= ops.Count; i++)
        {
            bool all = true;
            for (int j = 0; j < Steps.Count && all; j++) all = Steps[j].Matches(ops[i + j]);
            // Overlapping matches are each counted.
            if (all) found.Add(i);
        }
        return found;
    }
}
