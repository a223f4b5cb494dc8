using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using TheCortexMDiff.Models;

namespace TheCortexMDiff.Services;

/// <summary>
/// Computes a line-oriented diff between two text strings (e.g. disassembly output).
/// Uses the external <c>diff</c> command. Supports configurable address
/// stripping so cosmetic address shifts can be suppressed while genuine instruction
/// changes are preserved.
/// </summary>
public static partial class TextDiff
{
    /// <summary>
    /// Computes a diff between the two provided text blocks, splitting them into lines
    /// first. Returns a DiffResult with properly interleaved Context/Removed/Added lines
    /// where actual changes are highlighted rather than all lines being compared pairwise.
    /// </summary>
    public static DiffResult Compute(string textA, string textB, DiffAlgorithm algorithm = DiffAlgorithm.Default, AddressStripping stripping = AddressStripping.None)
    {
        string[] linesA = SplitLines(textA);
        string[] linesB = SplitLines(textB);

        // Both temp files carry an id of this call, so comparisons running at once in the same
        // process never share a file.
        string tmpDir = Path.GetTempPath();
        string id = Guid.NewGuid().ToString("N");
        string fileA = Path.Combine(tmpDir, $"cortexmdiff_a_{id}.txt");
        string fileB = Path.Combine(tmpDir, $"cortexmdiff_b_{id}.txt");

        try
        {
            // Write lines to temp files for the diff command
            File.WriteAllLines(fileA, linesA.Select(l => StripLine(l, stripping)));
            File.WriteAllLines(fileB, linesB.Select(l => StripLine(l, stripping)));

            string algoFlag = algorithm switch
            {
                DiffAlgorithm.Minimal => "-d",
                DiffAlgorithm.SpeedLargeFiles => "--speed-large-files",
                _ => string.Empty,
            };

            // Run the system diff command
            string diffOutput = RunDiff(fileA, fileB, algoFlag);

            // RunDiff throws when diff fails or cannot be started, so an empty result means no
            // difference.
            if (string.IsNullOrEmpty(diffOutput))
            {
                // Files are identical (diff produced no output)
                return BuildIdenticalResult(linesA);
            }

            // Parse the unified diff output and build aligned results
            var hunks = ParseUnifiedDiff(diffOutput);
            // Hunks come from the stripped files, but row content is taken from the unstripped
            // lines; this works because stripping never adds or removes a line.
            return BuildDiffResult(linesA, linesB, hunks);
        }
        finally
        {
            // Clean up temp files
            try { File.Delete(fileA); } catch { }
            try { File.Delete(fileB); } catch { }
        }
    }

    /// <summary>
    /// Splits text into lines, stripping trailing carriage returns for Windows line endings.
    /// </summary>
    public static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        // Splitting on '\n' alone keeps a final empty element when the text ends in a newline, so
        // "a\nb\n" gives three lines.
        return text.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
    }

    /// <summary>
    /// Removes leading address offset from an objdump line.
    /// Handles hex word lines ("40001414:\t069f400e") with format " HHHHHHH:" prefix,
    /// and instruction lines with an "HHHHHHHH " prefix.
    /// </summary>
    public static string StripLine(string line, AddressStripping mode)
        => mode switch
        {
            AddressStripping.None => line,
            AddressStripping.LeadingOnly => StripLineAddress(line),
            AddressStripping.All => StripInlineAddresses(StripLineAddress(line)),
            _ => line,
        };

    public static string StripLineAddress(string line)
    {
        // Pattern 1: " HHHHHHH:\txxxxxxxx" (hex word lines with Section Name .text column)
        if (line.Length >= 9 && line[0] == ' ' && line[8] == ':' && IsHexRun(line, 1, 7))
            return line[9..];

        // Pattern 2: "HHHHHHHH instruction" (objdump instruction lines)
        if (line.Length >= 9 && line[8] == ' ' && IsHexRun(line, 0, 8))
            return line[9..];

        return line;
    }

    public static string StripInlineAddresses(string line)
    {
        // Needing at least seven hex digits leaves short immediates such as 0x20 as they are, so
        // only address-sized constants are masked.
        string result = HexPrefixRegex().Replace(line, "0xADDR");
        // The space before '<' is matched and written back, so "4000240c <foo>" becomes "ADDR
        // <foo>".
        result = BranchTargetRegex().Replace(result, "ADDR <");
        // This runs after leading stripping, so the tab-prefixed word on a hex word line is masked
        // as well.
        result = WordDataRegex().Replace(result, "\tADDR");
        return result;
    }

    [GeneratedRegex("0x[0-9a-fA-F]{7,}")]
    private static partial Regex HexPrefixRegex();

    [GeneratedRegex(@"[0-9a-fA-F]{7,8}\s<")]
    private static partial Regex BranchTargetRegex();

    [GeneratedRegex(@"\t[0-9a-fA-F]{7,8}")]
    private static partial Regex WordDataRegex();

    private static bool IsHexRun(string s, int start, int count)
    {
        // The bound on s.Length lets a run that reaches past the end pass, so callers check the
        // length first.
        for (int i = start; i < start + count && i < s.Length; i++)
            if (!char.IsAsciiHexDigit(s[i])) return false;
        return true;
    }

    private static string RunDiff(string fileA, string fileB, string algoFlag)
    {
        try
        {
            // Paths are quoted because the temp directory may contain spaces.
            string arguments = string.IsNullOrEmpty(algoFlag)
                ? $"-u \"{fileA}\" \"{fileB}\""
                : $"-u {algoFlag} \"{fileA}\" \"{fileB}\"";

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "diff",
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            process.Start();

            // Read stderr concurrently to prevent pipe buffer deadlock with
            // large diff outputs that exceed the 64KB OS pipe buffer.
            string stderr = string.Empty;
            var errThread = new Thread(() => { stderr = process.StandardError.ReadToEnd(); })
                { IsBackground = true };
            errThread.Start();

            string stdout = process.StandardOutput.ReadToEnd();

            // Both streams must be read to the end before WaitForExit, or the child can stay
            // blocked on a full pipe.
            errThread.Join();
            process.WaitForExit();

            // diff exits with 1 if files differ, 2 on error
            return process.ExitCode <= 1 ? stdout : throw new InvalidOperationException(stderr.Trim());
        }
        catch (Exception ex)
        {
            // diff is missing or failed; the caller shows the error rather than identical files
            throw new InvalidOperationException($"diff failed: {ex.Message}", ex);
        }
    }

    // ---- Unified diff parser ----

    private enum HunkLineType { Context, Removed, Added }

    private sealed record Hunk(int LeftStart, int RightStart, List<HunkLineType> LineTypes);

    private static List<Hunk> ParseUnifiedDiff(string diffOutput)
    {
        var hunks = new List<Hunk>();
        string[] lines = diffOutput.Split('\n');

        Hunk? currentHunk = null;

        foreach (string rawLine in lines)
        {
            // Check for hunk header @@ -l,s +l,s @@
            if (rawLine.StartsWith("@@", StringComparison.Ordinal))
            {
                // A header without a count, such as "@@ -5 +5 @@", still matches because the
                // ",count" groups are optional.
                Match match = HunkHeaderRegex().Match(rawLine);
                if (match.Success)
                {
                    int leftStart = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                    int rightStart = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                    currentHunk = new Hunk(LeftStart: leftStart, RightStart: rightStart, LineTypes: new List<HunkLineType>());
                    hunks.Add(currentHunk);
                }
                continue;
            }

            // Skip file header lines
            if (rawLine.StartsWith("---", StringComparison.Ordinal) || rawLine.StartsWith("+++", StringComparison.Ordinal))
                continue;

            // Inside a hunk: parse prefix
            if (currentHunk != null)
            {
                if (rawLine.StartsWith('-'))
                {
                    currentHunk.LineTypes.Add(HunkLineType.Removed);
                }
                else if (rawLine.StartsWith('+'))
                {
                    currentHunk.LineTypes.Add(HunkLineType.Added);
                }
                else
                {
                    // Lines such as "\ No newline at end of file" and the empty piece after the
                    // final '\n' are also counted as context, which moves both positions by one.
                    currentHunk.LineTypes.Add(HunkLineType.Context);
                }
            }
        }

        return hunks;
    }

    [GeneratedRegex(@"@@ -(\d+)(?:,\d+)? \+(\d+)(?:,\d+)? @@")]
    private static partial Regex HunkHeaderRegex();

    // ---- Result builders ----

    private static DiffResult BuildIdenticalResult(string[] linesA)
    {
        var result = new DiffResult();
        for (int i = 0; i < linesA.Length; i++)
        {
            // Rows are 1-based; 0 is reserved for "no line on this side".
            int lineNum = i + 1;
            result.Lines.Add(new DiffLine
            {
                Content = linesA[i],
                Type = DiffLineType.Unchanged,
                LeftLine = lineNum,
                RightLine = lineNum,
            });
        }
        return result;
    }

    /// <summary>
    /// Constructs an aligned DiffResult from the original lines and diff hunks.
    /// Context lines from diff hunks appear exactly once. Changed lines (removed/added)
    /// are shown on separate rows for clear before/after comparison.
    /// </summary>
    private static DiffResult BuildDiffResult(string[] linesA, string[] linesB, List<Hunk> hunks)
    {
        var result = new DiffResult();

        // Track position in each file
        int posLeft = 1; // 1-based line in linesA
        int posRight = 1; // 1-based line in linesB

        foreach (Hunk hunk in hunks)
        {
            // Emit unchanged lines from file A that appear BEFORE this hunk
            while (posLeft < hunk.LeftStart && posLeft <= linesA.Length)
            {
                result.Lines.Add(new DiffLine
                {
                    Content = linesA[posLeft - 1],
                    Type = DiffLineType.Unchanged,
                    LeftLine = posLeft,
                    RightLine = posRight,
                });
                posLeft++;
                posRight++;
            }

            // Process lines inside the hunk
            int hi = 0; // index into hunk.LineTypes
            while (hi < hunk.LineTypes.Count)
            {
                HunkLineType t = hunk.LineTypes[hi];

                if (t == HunkLineType.Context)
                {
                    // Positions still advance when the index is past the end, keeping both sides
                    // in step with the hunk.
                    if (posLeft <= linesA.Length)
                    {
                        result.Lines.Add(new DiffLine
                        {
                            Content = linesA[posLeft - 1],
                            Type = DiffLineType.Unchanged,
                            LeftLine = posLeft,
                            RightLine = posRight,
                        });
                    }
                    posLeft++;
                    posRight++;
                    hi++;
                    continue;
                }

                // Collect a contiguous block of removals followed by additions.
                // Pattern: -, -, -, +, +  (from diff)
                int rmCount = 0;
                while (hi < hunk.LineTypes.Count && hunk.LineTypes[hi] == HunkLineType.Removed)
                {
                    rmCount++;
                    hi++;
                }

                int adCount = 0;
                while (hi < hunk.LineTypes.Count && hunk.LineTypes[hi] == HunkLineType.Added)
                {
                    adCount++;
                    hi++;
                }

                // Pair up removals and additions: each removal is followed directly by
                // the corresponding addition. Any extra lines on either side appear
                // alone (one-sided changes).
                int pairs = Math.Min(rmCount, adCount);

                // Paired removal/addition rows
                int leftOff = 0;
                int rightOff = 0;
                for (int p = 0; p < pairs; p++)
                {
                    // Removed line (left side has content, right side empty)
                    if (posLeft + leftOff <= linesA.Length)
                    {
                        result.Lines.Add(new DiffLine
                        {
                            Content = linesA[posLeft + leftOff - 1],
                            Type = DiffLineType.Removed,
                            LeftLine = posLeft + leftOff,
                            RightLine = 0,
                        });
                    }
                    result.RemovedCount++;
                    leftOff++;

                    // Added line (right side has content, left side empty)
                    if (posRight + rightOff <= linesB.Length)
                    {
                        result.Lines.Add(new DiffLine
                        {
                            Content = linesB[posRight + rightOff - 1],
                            Type = DiffLineType.Added,
                            LeftLine = 0,
                            RightLine = posRight + rightOff,
                        });
                    }
                    result.AddedCount++;
                    rightOff++;
                }

                // Extra removals (one-sided, after pairing)
                for (int p = pairs; p < rmCount; p++)
                {
                    if (posLeft + leftOff <= linesA.Length)
                    {
                        result.Lines.Add(new DiffLine
                        {
                            Content = linesA[posLeft + leftOff - 1],
                            Type = DiffLineType.Removed,
                            LeftLine = posLeft + leftOff,
                            RightLine = 0,
                        });
                    }
                    result.RemovedCount++;
                    leftOff++;
                }

                // Extra additions (one-sided, after pairing)
                for (int p = pairs; p < adCount; p++)
                {
                    if (posRight + rightOff <= linesB.Length)
                    {
                        result.Lines.Add(new DiffLine
                        {
                            Content = linesB[posRight + rightOff - 1],
                            Type = DiffLineType.Added,
                            LeftLine = 0,
                            RightLine = posRight + rightOff,
                        });
                    }
                    result.AddedCount++;
                    rightOff++;
                }

                // The offsets were only used for output; the positions move forward by the full
                // block sizes here, so the two files stay aligned.
                posLeft += rmCount;
                posRight += adCount;
            }
        }

        // Emit remaining unchanged lines after all hunks
        while (posLeft <= linesA.Length)
        {
            result.Lines.Add(new DiffLine
            {
                Content = linesA[posLeft - 1],
                Type = DiffLineType.Unchanged,
                LeftLine = posLeft,
                RightLine = posRight,
            });
            posLeft++;
            posRight++;
        }

        // This is set only here; the identical-file path leaves it false and both counts at zero.
        result.HasChanges = result.AddedCount > 0 || result.RemovedCount > 0;
        return result;
    }
}
