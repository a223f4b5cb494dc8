/*
 * Runs Disassembler.Disassemble on fixture files in the Fixtures folder under the test run's base
 * directory, then checks the success flag, detected format, error message and listing text. The
 * cases cover three formats under CortexM, the ARM instruction set on raw binary versus ELF, an
 * empty file, and a hex file that objdump rejects.
 */
using TheCortexMDiff.Models;
using TheCortexMDiff.Services;
using Xunit;

namespace TheCortexMDiff.Tests;

public sealed class DisassemblerTests
{
    private static string Fixture(string name) => Path.Combine(AppContext.BaseDirectory, "Fixtures", name);

    [Theory]
    [InlineData("v1.elf", FileFormat.ELF)]
    [InlineData("v1.hex", FileFormat.IntelHex)]
    [InlineData("v1.bin", FileFormat.RawBinary)]
    public void Disassemble_EachFormat_ListsTheThumbCode(string file, FileFormat format)
    {
        var result = Disassembler.Disassemble(Fixture(file), InstructionSet.CortexM);

        Assert.True(result.Success, result.Error);
        Assert.Equal(format, result.DetectedFormat);
        // All three formats must produce this same Thumb instruction.
        Assert.Contains("movs\tr1, #2", result.Text);
    }

    [Fact]
    public void Disassemble_ArmInstructionSet_DecodesRawBinaryAsArm_ButElfStaysThumb()
    {
        var raw = Disassembler.Disassemble(Fixture("v1.bin"), InstructionSet.ARM);
        var elf = Disassembler.Disassemble(Fixture("v1.elf"), InstructionSet.ARM);

        Assert.True(raw.Success, raw.Error);
        // Under ARM the raw binary no longer shows the Thumb instruction, while the ELF listing
        // still does.
        Assert.DoesNotContain("movs", raw.Text);
        Assert.Contains("tstcs\tr2, r1", raw.Text);
        Assert.Contains("movs\tr1, #2", elf.Text);
    }

    [Fact]
    public void Disassemble_EmptyFile_CannotDetermineFormat()
    {
        var result = Disassembler.Disassemble(Fixture("empty.bin"), InstructionSet.CortexM);

        Assert.False(result.Success);
        Assert.Equal(FileFormat.Unknown, result.DetectedFormat);
        // An empty file fails before any format is chosen.
        Assert.StartsWith("Cannot determine file format", result.Error);
    }

    [Fact]
    public void Disassemble_FileObjdumpRejects_ReturnsObjdumpMessage()
    {
        var result = Disassembler.Disassemble(Fixture("bad.hex"), InstructionSet.CortexM);

        Assert.False(result.Success);
        Assert.Equal(FileFormat.IntelHex, result.DetectedFormat);
        // Format detection succeeds here, so the failure comes from objdump's own message, and
        // Text stays empty.
        Assert.Contains("file format not recognized", result.Error);
        Assert.Empty(result.Text);
    }
}
