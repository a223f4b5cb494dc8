namespace TheCortexMDiff.Models;

/// <summary>
/// Result of a diff comparison between two text blocks or files.
/// </summary>
public sealed class DiffResult
{
    /// <summary>
    /// True when at least one line was added or removed.
    /// </summary>
    public bool HasChanges { get; set; }

    public int AddedCount { get; set; }

    public int RemovedCount { get; set; }

    /// <summary>
    /// Rows in display order: unchanged, removed and added.
    /// </summary>
    public List<DiffLine> Lines { get; init; } = new();
}
