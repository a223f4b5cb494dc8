/*
 * Runs the ARM objdump tool on a firmware file and returns its output in a DisassemblyResult.
 * Disassemble first checks that the tool can be run at all. It then reads the file's first bytes
 * to decide between ELF, Intel HEX and raw binary. From that it builds the matching objdump
 * arguments, adds a Thumb or ARM decoding option, and runs the tool again. Each failing step
 * returns early with Success false and an Error message, while a zero exit code gives the tool's
 * standard output as Text.
 */
using System.Diagnostics;
using System.IO;
using TheCortexMDiff.Models;

namespace TheCortexMDiff.Services
{
    public static class Disassembler
    {
        private const string ObjdumpBinary = "arm-none-eabi-objdump";

        /// <summary>
        /// Each call starts a separate version-check process before the real run, so a successful
        /// disassembly starts two processes.
        /// </summary>
        public static DisassemblyResult Disassemble(string filepath, InstructionSet instructionSet)
        {
            if (!IsObjdumpAvailable())
            {
                return new DisassemblyResult
                {
                    Success = false,
                    Error = $"{ObjdumpBinary} not found. Install ARM toolchain and ensure it is in PATH."
                };
            }

            var format = DetectFormat(filepath);
            if (format == FileFormat.Unknown)
            {
                return new DisassemblyResult
                {
                    Success = false,
                    DetectedFormat = format,
                    Error = $"Cannot determine file format: {filepath}"
                };
            }

            var args = BuildArgumentList(filepath, format, instructionSet);
            // On failure, output holds stdout and stderr joined and trimmed, and it becomes the
            // Error text below.
            var (output, success) = RunCommand(ObjdumpBinary, args);

            if (!success)
            {
                return new DisassemblyResult
                {
                    Success = false,
                    DetectedFormat = format,
                    Error = output
                };
            }

            return new DisassemblyResult
            {
                Success = true,
                DetectedFormat = format,
                Text = output
            };
        }

        /// <summary>
        /// Any exception from starting the process, such as the executable not being found on PATH,
        /// is caught and reported as false rather than thrown to the caller.
        /// </summary>
        public static bool IsObjdumpAvailable()
        {
            try
            {
                var (_, success) = RunCommand(ObjdumpBinary, ["--version"]);
                return success;
            }
            catch
            {
                return false;
            }
        }

        public static FileFormat DetectFormat(string filepath)
        {
            try
            {
                using var fs = File.OpenRead(filepath);
                Span<byte> header = stackalloc byte[4];
                // For files shorter than four bytes, bytesRead is below four. The ELF check below
                // needs all four bytes, while the HEX check looks only at the first.
                var bytesRead = fs.Read(header);

                // An empty file gives Unknown, so Disassemble stops before invoking objdump.
                if (bytesRead == 0)
                    return FileFormat.Unknown;

                if (bytesRead >= 4 &&
                    header[0] == 0x7F &&
                    header[1] == 0x45 &&
                    header[2] == 0x4C &&
                    header[3] == 0x46)
                {
                    return FileFormat.ELF;
                }

                if (header[0] == 0x3A) // ':' Intel HEX signature
                {
                    return FileFormat.IntelHex;
                }

                // Any non-empty file that is neither ELF nor starts with a colon falls through to
                // raw binary, including a one- to three-byte file.
                return FileFormat.RawBinary;
            }
            catch
            {
                // Missing or unreadable files map to Unknown instead of letting the exception
                // escape.
                return FileFormat.Unknown;
            }
        }

        private static List<string> BuildArgumentList(string filepath, FileFormat format, InstructionSet instructionSet)
        {
            var args = new List<string>();

            // ELF input is disassembled with -d, which covers only executable sections. HEX and
            // raw images use -D over all contents, with the input format given by -b and the
            // machine set to arm by -m.
            switch (format)
            {
                case FileFormat.ELF:
                    args.Add("-d");
                    break;
                case FileFormat.IntelHex:
                    args.AddRange(["-D", "-b", "ihex", "-m", "arm"]);
                    break;
                case FileFormat.RawBinary:
                    args.AddRange(["-D", "-b", "binary", "-m", "arm"]);
                    break;
                default:
                    args.Add("-d");
                    break;
            }

            // Instruction sets other than CortexM and ARM add no -M option and leave the decoding
            // mode to objdump.
            switch (instructionSet)
            {
                case InstructionSet.CortexM:
                    args.AddRange(["-M", "force-thumb"]);
                    break;
                case InstructionSet.ARM:
                    args.AddRange(["-M", "no-force-thumb"]);
                    break;
            }

            args.Add(filepath);
            return args;
        }

        private static (string Output, bool Success) RunCommand(string command, List<string> argumentList)
        {
            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = command,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList hands each argument over separately, so a file path containing spaces
            // needs no manual quoting.
            foreach (var arg in argumentList)
                process.StartInfo.ArgumentList.Add(arg);

            process.Start();

            var stderr = string.Empty;
            // Stderr is drained on its own thread while this thread reads stdout. Reading the two
            // streams one after the other could block if the child fills the stderr pipe while
            // this thread is still waiting on stdout.
            var errReadThread = new Thread(() => stderr = process.StandardError.ReadToEnd()) { IsBackground = true };
            errReadThread.Start();

            var output = process.StandardOutput.ReadToEnd();
            errReadThread.Join();

            process.WaitForExit();
            // Only exit code zero counts as success, and in that case the collected stderr text is
            // discarded.
            var success = process.ExitCode == 0;

            return success ? (output, true) : ((output + "\n" + stderr).Trim(), false);
        }
    }
}
