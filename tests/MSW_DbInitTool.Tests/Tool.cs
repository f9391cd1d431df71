/*
 * Launches MSW_DbInitTool.exe from the test output folder under mono with each argument quoted,
 * captures its standard output and standard error, and returns them with the exit code in a
 * Result.
 */
using System.Diagnostics;
using System.IO;

namespace MSW_DbInitTool.Tests
{
    /// <summary>Runs the built MSW_DbInitTool.exe under mono, as a user does.</summary>
    internal static class Tool
    {
        /// <summary>
        /// CodeBase is a file URI, and LocalPath turns it into a path whose folder holds the tool,
        /// the connector DLLs and the tool's log.
        /// </summary>
        public static readonly string Folder = Path.GetDirectoryName(new System.Uri(typeof(Tool).Assembly.CodeBase).LocalPath);

        public static Result Run(params string[] args)
        {
            var exe = Path.Combine(Folder, "MSW_DbInitTool.exe");
            var start = new ProcessStartInfo("mono", Quote(exe) + " " + string.Join(" ", System.Array.ConvertAll(args, Quote)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(start))
            {
                // Standard error is read asynchronously while standard output is read to the end,
                // so a full error pipe cannot block the child while the test waits on output.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Result { ExitCode = process.ExitCode, Output = output, Error = error.Result };
            }
        }

        private static string Quote(string arg)
        {
            // Backslashes are escaped before quotes, so the backslash added in front of each quote
            // is not doubled again.
            return "\"" + arg.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
            public string Error;

            public override string ToString()
            {
                // Tests pass this as the assertion message, so a failure shows the exit code and
                // both streams.
                return string.Format("exit {0}\n{1}\n{2}", ExitCode, Output, Error);
            }
        }
    }
}
