using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;

namespace Multipla.Il;

internal static class HarmonyIl
{
    /// <summary>
    /// Reduce a Harmony instruction to the fields <see cref="IlOp"/> compares.
    /// </summary>
    public static IlOp ToOp(CodeInstruction instruction) => new(
        instruction.opcode.Name,
        (instruction.operand as System.Reflection.MemberInfo)?.Name,
        instruction.operand is float number ? number : null);

    /// <summary>
    /// Replace every location <paramref name="pattern"/> describes with
    /// <paramref name="replacement"/>, at <c>match + offset</c>, moving the matched
    /// instruction's labels and exception blocks onto the replacement's head.
    /// <para>
    /// Returns false when the count differs from what the pattern documents, i.e.
    /// when the vanilla or dependency IL has changed shape; the caller leaves the
    /// method as compiled. Locations are replaced last to first so earlier
    /// replacements do not shift them.
    /// </para>
    /// </summary>
    public static bool TryReplace(this List<CodeInstruction> code, IlPattern pattern, int offset, Func<CodeInstruction[]> replacement)
    {
        // The op list maps index-for-index onto code, so match indices address code directly.
        var matches = pattern.FindAll(code.Select(ToOp).ToList());

        // Zero matches also fails, leaving the method as compiled.
        if (matches.Count != pattern.ExpectedCount)
        {
            Plugin.Log.LogError($"IL pattern \"{pattern.Name}\" found {matches.Count} times, expected {pattern.ExpectedCount}. This rule stays vanilla.");
            return false;
        }

        // A replacement can be longer than the one instruction it removes. Going last to first
        // keeps earlier indices valid.
        foreach (var start in matches.AsEnumerable().Reverse())
        {
            int at = start + offset;
            var removed = code[at];
            // Called per location so each insertion gets its own instruction objects.
            var lines = replacement();

            // Branches that targeted the removed instruction now land on the replacement's first
            // instruction.
            lines[0].MoveLabelsFrom(removed);
            lines[0].MoveBlocksFrom(removed);
            code.RemoveAt(at);
            code.InsertRange(at, lines);
        }
        return true;
    }
}
