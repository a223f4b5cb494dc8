namespace TheCortexMDiff.Models;

/// <summary>
/// Controls how addresses are stripped from objdump output before diffing.
/// </summary>
public enum AddressStripping : byte
{
    /// <summary>No stripping - full objdump output preserved (shows every address shift).</summary>
    None,

    /// <summary>Strip leading address offsets only (e.g. "40001414:\tinstruction" &rarr; "instruction") so that
    /// pure address shifts from inserted code don't cascade as differences.</summary>
    LeadingOnly,

    /// <summary>Strip leading addresses AND inline target addresses in branch instructions
    /// (e.g. "40001414:\tb 4000240c &lt;foo&gt;" &rarr; "b ADDR &lt;foo&gt;") and data return values.</summary>
    All,
}
