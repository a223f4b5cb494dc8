namespace TheCortexMDiff.Models;

/// <summary>
/// Supported binary firmware file formats.
/// </summary>
public enum FileFormat : byte
{
    ELF,

    IntelHex,

    RawBinary,

    /// <summary>
    /// Used when the format cannot be determined.
    /// </summary>
    Unknown,
}
