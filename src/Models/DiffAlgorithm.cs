namespace TheCortexMDiff.Models;

/// <summary>
/// Diff algorithm to use for comparing disassembly output.
/// </summary>
public enum DiffAlgorithm : byte
{
    Default,

    /// <summary>
    /// Maps to diff's -d flag, which searches for a smaller set of changes.
    /// </summary>
    Minimal,

    /// <summary>
    /// Maps to diff's --speed-large-files flag for big inputs.
    /// </summary>
    SpeedLargeFiles,
}
