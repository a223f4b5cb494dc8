namespace TheCortexMDiff.Models;

/// <summary>
/// Type of change for a single diff line.
/// </summary>
public enum DiffLineType : byte
{
    Unchanged,
    Added,
    Removed,
}

/// <summary>
/// A single line in the diff view, possibly from one or both sides.
/// </summary>
public sealed class DiffLine
{
    public required string Content { get; init; }

    public DiffLineType Type { get; init; }

    /// <summary>
    /// 1-based line in the first text; 0 when the row has no left side.
    /// </summary>
    public int LeftLine { get; init; }

    /// <summary>
    /// 1-based line in the second text; 0 when the row has no right side.
    /// </summary>
    public int RightLine { get; init; }
}
