/*
 * Tests IL pattern matching and in-place replacement: IlPattern.FindAll scans a list of IlOp
 * records for runs of steps, and TryReplace rewrites a list of Harmony CodeInstruction only when
 * the pattern is found exactly the expected number of times. Body holds two identical field-load
 * and constant runs, so the shared Threshold pattern, which expects two, finds them at 1 and 4.
 * The static field, Field and Marker give the instructions real reflection operands. Mark's calls
 * are then found by comparing operands with Marker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using Multipla.Il;
using Xunit;

namespace Multipla.Tests;

// TryReplace logs a mismatch through Plugin.Log, so the plugin must be loaded.
[Collection(GameCollection.Name)]
public class IlTests
{
    public static float field;
    /// <summary>
    /// Gives the ldfld instructions a real FieldInfo whose name equals the step member
    /// nameof(field), so member comparison by name succeeds.
    /// </summary>
    static readonly System.Reflection.FieldInfo Field = typeof(IlTests).GetField(nameof(field));
    static readonly System.Reflection.MethodInfo Marker = AccessTools.Method(typeof(IlTests), nameof(Mark));
    internal static void Mark() { }

    /// <summary>
    /// Shorthand for an IlOp with an opcode name and an optional member name and float operand.
    /// </summary>
    static IlOp Op(string code, string member = null, float? number = null) => new(code, member, number);

    // Overlapping runs count separately; members compare by name only; floats within 1e-5.
    [Fact]
    public void FindAllMatchesOverlapsNamesAndNearFloats()
    {
        var twice = new IlPattern("two loads", 1, new IlStep("ldarg.0"), new IlStep("ldarg.0"));
        // Three loads give two overlapping pairs, starting at 0 and 1; a pair starting at 2 would
        // need the ret at 3 to be a load.
        Assert.Equal(new[] { 0, 1 }, twice.FindAll([Op("ldarg.0"), Op("ldarg.0"), Op("ldarg.0"), Op("ret")]));
        Assert.Empty(twice.FindAll([Op("ldarg.0")]));

        var load = new IlPattern("load 0.3", 1, new IlStep("ldfld", "sprintMeter"), new IlStep("ldc.r4", Number: 0.3f));
        // 0.300001 is 1e-6 from 0.3, inside the tolerance; 0.31 is 0.01 away, and an op with no
        // number never matches a step that sets one.
        Assert.Equal(new[] { 0 }, load.FindAll([Op("ldfld", "sprintMeter"), Op("ldc.r4", null, 0.300001f)]));
        Assert.Empty(load.FindAll([Op("ldfld", "sprintMeter"), Op("ldc.r4", null, 0.31f)]));
        Assert.Empty(load.FindAll([Op("ldfld", "sprintMeter"), Op("ldc.r4")]));
        Assert.Empty(load.FindAll([Op("ldfld", "sprintTime"), Op("ldc.r4", null, 0.3f)]));
        // A step without a member matches any member.
        Assert.Single(new IlPattern("any", 1, new IlStep("ldfld")).FindAll([Op("ldfld", "x")]));
    }

    /// <summary>
    /// Seven instructions with ldfld at 1 and 4 and ldc.r4 at 2 and 5, so Threshold matches at 1
    /// and 4.
    /// </summary>
    static List<CodeInstruction> Body() =>
    [
        new(OpCodes.Ldarg_0),
        new(OpCodes.Ldfld, Field),
        new(OpCodes.Ldc_R4, 0.3f),
        new(OpCodes.Ldarg_0),
        new(OpCodes.Ldfld, Field),
        new(OpCodes.Ldc_R4, 0.3f),
        new(OpCodes.Ret),
    ];

    static readonly IlPattern Threshold = new("threshold", 2,
        new IlStep("ldfld", nameof(field)), new IlStep("ldc.r4", Number: 0.3f));

    // A count other than expected (none, or too many) leaves the method as compiled.
    [Fact]
    public void WrongCountLeavesCodeAsCompiled()
    {
        // Reuses Threshold's steps with expected counts 1 and 3; Body has two matches, so both
        // must fail.
        foreach (var pattern in new[] { new IlPattern("once", 1, Threshold.Steps.ToArray()), new IlPattern("thrice", 3, Threshold.Steps.ToArray()) })
        {
            var code = Body();
            // TryReplace edits the list in place, so a string snapshot is the only way to show
            // nothing changed.
            var before = code.Select(c => c.ToString()).ToList();
            Assert.False(code.TryReplace(pattern, 1, () => [CodeInstruction.Call(typeof(IlTests), nameof(Mark))]));
            Assert.Equal(before, code.Select(c => c.ToString()));
        }
    }

    // Every location is replaced at match + offset, each with fresh instructions, and the
    // removed instruction's labels and blocks move to the replacement's head.
    [Fact]
    public void ReplacementKeepsLabelsAndBlocks()
    {
        var il = new System.Reflection.Emit.DynamicMethod("labels", null, null).GetILGenerator();
        var first = il.DefineLabel();
        var second = il.DefineLabel();
        var code = Body();
        code[2].labels.Add(first);
        code[5].labels.Add(second);
        code[5].blocks.Add(new ExceptionBlock(ExceptionBlockType.BeginExceptionBlock));

        // Offset 1 from matches at 1 and 4 targets the ldc.r4 at 2 and 5; each becomes two
        // instructions, so 7 grows to 9 and the second site shifts from 5 to 6.
        Assert.True(code.TryReplace(Threshold, 1, () => [new CodeInstruction(OpCodes.Call, Marker), new CodeInstruction(OpCodes.Nop)]));

        Assert.Equal(9, code.Count);
        Assert.Equal(new[] { 2, 6 }, code.Select((c, i) => (c, i)).Where(x => Equals(x.c.operand, Marker)).Select(x => x.i));
        // The factory runs once per location, so the two calls are distinct objects.
        Assert.NotSame(code[2], code[6]);
        Assert.Equal(new[] { first }, code[2].labels);
        Assert.Equal(new[] { second }, code[6].labels);
        Assert.Single(code[6].blocks);
        // Only the head of each replacement receives labels; the trailing nop gets none.
        Assert.Empty(code[3].labels);
        Assert.Equal(OpCodes.Ret, code[8].opcode);
    }
}
