/*
 * Each test disassembles ELF fixtures for Cortex-M with Disassembler, diffs the two listings with
 * TextDiff.Compute and checks the added and removed counts and the row sequence encoded by Rows.
 * Other tests run Compute concurrently, make diff impossible to start by changing PATH, and check
 * StripLine's masking directly. Both objdump and diff must be reachable on PATH.
 */
using TheCortexMDiff.Models;
using TheCortexMDiff.Services;
using Xunit;

// One test points PATH at a folder without diff for a moment, which would hide objdump and diff
// from tests running beside it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TheCortexMDiff.Tests;

public sealed class TextDiffTests
{
    /// <summary>
    /// Fixtures are read from a Fixtures folder beside the test binaries; Fixture("") gives that
    /// folder itself, which the PATH test uses.
    /// </summary>
    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Fixtures", name);

    /// <summary>Disassembles both files and diffs the listings, as MainWindow.RunDiffAsync does.</summary>
    private static DiffResult DiffFixtures(string fileA, string fileB,
        DiffAlgorithm algorithm = DiffAlgorithm.Default, AddressStripping stripping = AddressStripping.None)
    {
        var resultA = Disassembler.Disassemble(Fixture(fileA), InstructionSet.CortexM);
        var resultB = Disassembler.Disassemble(Fixture(fileB), InstructionSet.CortexM);
        // Both Error texts form the failure message, so a failed disassembly shows objdump's own
        // message.
        Assert.True(resultA.Success && resultB.Success, resultA.Error + resultB.Error);
        return TextDiff.Compute(resultA.Text, resultB.Text, algorithm, stripping);
    }

    /// <summary>One token a row: type initial, left line, right line.</summary>
    private static string Rows(DiffResult diff)
        => string.Join(" ", diff.Lines.Select(l => $"{l.Type.ToString()[0]}{l.LeftLine}/{l.RightLine}"));

    [Fact]
    public void Compute_TwoVersions_GivesRowsInOrder()
    {
        var diff = DiffFixtures("v1.elf", "v2.elf");

        // Counting the tokens below gives six A rows (2, 9, 10, 12, 13, 14) and five R rows (2, 9,
        // 11, 12, 13).
        Assert.True(diff.HasChanges);
        Assert.Equal(6, diff.AddedCount);
        Assert.Equal(5, diff.RemovedCount);
        // The header names each file; the changed immediate is removed then added, the inserted
        // instruction added, and every line after it moved to a new address.
        Assert.Equal("U1/1 R2/0 A0/2 U3/3 U4/4 U5/5 U6/6 U7/7 U8/8 R9/0 A0/9 A0/10 U10/11 "
            + "R11/0 A0/12 R12/0 A0/13 R13/0 A0/14 U14/15", Rows(diff));
        // Index 9 is the tenth token R9/0, so rows 9 to 11 are the removed immediate, its
        // replacement and the inserted instruction.
        Assert.EndsWith("movs\tr1, #2", diff.Lines[9].Content);
        Assert.EndsWith("movs\tr1, #3", diff.Lines[10].Content);
        Assert.EndsWith("movs\tr2, #4", diff.Lines[11].Content);
    }

    [Fact]
    public void Compute_IdenticalInputs_HasNoChanges()
    {
        var diff = DiffFixtures("v1.elf", "v1.elf");

        Assert.False(diff.HasChanges);
        Assert.NotEmpty(diff.Lines);
        Assert.All(diff.Lines, l => Assert.Equal(DiffLineType.Unchanged, l.Type));
        // With every row unchanged, the right line numbers run 1, 2, 3… with no gaps.
        Assert.Equal(Enumerable.Range(1, diff.Lines.Count), diff.Lines.Select(l => l.RightLine));
    }

    [Theory]
    [InlineData(AddressStripping.LeadingOnly, 4, 3, "U11/12 U12/13 R13/0 A0/14 U14/15")]
    [InlineData(AddressStripping.All, 3, 2, "U11/12 U12/13 U13/14 U14/15")]
    public void Compute_AddressStripping_HidesAddressShifts_KeepsRealChanges(
        AddressStripping stripping, int added, int removed, string tail)
    {
        var diff = DiffFixtures("v1.elf", "v2.elf", stripping: stripping);

        Assert.Equal(added, diff.AddedCount);
        Assert.Equal(removed, diff.RemovedCount);
        // The first changes survive stripping; only the address-shift rows at the end change.
        Assert.StartsWith("U1/1 R2/0 A0/2 U3/3 U4/4 U5/5 U6/6 U7/7 U8/8 R9/0 A0/9 A0/10 U10/11 ", Rows(diff));
        // LeadingOnly makes right rows 12 and 13 unchanged but keeps R13/A14, giving 4 added and 3
        // removed; All also clears that pair, leaving 3 and 2.
        Assert.EndsWith(tail, Rows(diff));
    }

    [Theory]
    [InlineData(DiffAlgorithm.Minimal)]
    [InlineData(DiffAlgorithm.SpeedLargeFiles)]
    public void Compute_OtherAlgorithms_RunDiffWithTheirFlag(DiffAlgorithm algorithm)
    {
        var diff = DiffFixtures("v1.elf", "v2.elf", algorithm);

        // A flag diff rejects makes it fail, and Compute would throw.
        Assert.True(diff.HasChanges);
        // These fixtures give the same counts as the default algorithm.
        Assert.Equal(6, diff.AddedCount);
        Assert.Equal(5, diff.RemovedCount);
    }

    [Fact]
    public void Compute_RunningConcurrently_EachDiffsItsOwnTexts()
    {
        string v1 = Disassembler.Disassemble(Fixture("v1.elf"), InstructionSet.CortexM).Text;
        string v2 = Disassembler.Disassemble(Fixture("v2.elf"), InstructionSet.CortexM).Text;

        // Odd runs compare two versions, even runs a file with itself, all at the same time.
        Parallel.For(0, 32, i =>
        {
            // Odd i compares v1 with v2 and expects 6 added; even i compares v1 with itself and
            // expects 0, so mixed-up inputs between runs would show as a wrong count.
            var diff = TextDiff.Compute(v1, i % 2 == 1 ? v2 : v1);
            Assert.Equal(i % 2 == 1 ? 6 : 0, diff.AddedCount);
        });
    }

    [Fact]
    public void Compute_DiffCannotStart_ThrowsRatherThanShowingNoChanges()
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Fixture(""));
        try
        {
            Assert.Throws<InvalidOperationException>(() => TextDiff.Compute("movs\tr1, #2", "movs\tr1, #3"));
        }
        finally
        {
            // Restored in finally, so later tests can find objdump and diff even when the
            // assertion fails.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Theory]
    [InlineData("   4:\t1840      \tadds\tr0, r0, r1", AddressStripping.LeadingOnly, "   4:\t1840      \tadds\tr0, r0, r1")]
    [InlineData(" 8000006:\te7fd      \tb.n\t0x8000004", AddressStripping.All, "\te7fd      \tb.n\t0xADDR")]
    [InlineData(" 8000002:\tb108      \tcbz\tr0, 8000008 <done>", AddressStripping.All, "\tb108      \tcbz\tr0, ADDR <done>")]
    [InlineData(" 8000008:\t2020      \tmovs\tr0, #0x20", AddressStripping.All, "\t2020      \tmovs\tr0, #0x20")]
    [InlineData(" 800000c:\t20001000 \t.word\t0x20001000", AddressStripping.All, "\tADDR \t.word\t0xADDR")]
    public void StripLine_MasksOnlyAddresses(string line, AddressStripping stripping, string expected)
    {
        // All drops the leading address and colon and masks hex targets and the .word value as
        // ADDR, but keeps the immediate #0x20; LeadingOnly leaves its line unchanged.
        Assert.Equal(expected, TextDiff.StripLine(line, stripping));
    }
}
