namespace TheCortexMDiff.Models;

/// <summary>
/// ARM instruction set architectures for disassembly.
/// </summary>
public enum InstructionSet : byte
{
    CortexM,

    /// <summary>
    /// The instruction set is detected from the input.
    /// </summary>
    AutoDetect,

    ARM,
}
