namespace TheCortexMDiff.Models;

/// <summary>
/// Result of disassembling one firmware file with objdump.
/// </summary>
public sealed class DisassemblyResult
{
    public bool Success { get; set; }

    /// <summary>
    /// The objdump listing; empty when disassembly failed.
    /// </summary>
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// The message to show when disassembly failed.
    /// </summary>
    public string Error { get; set; } = string.Empty;

    public FileFormat DetectedFormat { get; set; } = FileFormat.Unknown;
}
