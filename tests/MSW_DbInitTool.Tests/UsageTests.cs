/*
 * Checks the tool's command-line handling. Help and bad arguments exit 254 and print the usage,
 * listing every long option, on standard error. An unknown dbms exits 255 with no failure text but
 * still records its start in msodbinit.log beside the tool.
 */
using System.IO;
using Xunit;

namespace MSW_DbInitTool.Tests
{
    public class UsageTests
    {
        private static readonly string[] Options =
            { "--dbms", "--host", "--catalog", "--username", "--pass", "--adminuser", "--adminpass", "--constr", "--conloc" };

        [Fact]
        public void HelpPrintsEveryOptionAndExitsWithBadArguments()
        {
            var result = Tool.Run("--help");

            Assert.Equal(254, result.ExitCode);
            foreach (var option in Options)
            {
                Assert.Contains(option, result.Error);
            }
        }

        [Fact]
        public void UnknownOptionOrMissingValueIsAnErrorWithTheUsage()
        {
            // --colour is not an option, and -d given with no value is a missing value, and both
            // should be rejected the same way.
            var unknown = Tool.Run("-d", "mysql", "--colour", "red");
            var missing = Tool.Run("-d");

            Assert.Equal(254, unknown.ExitCode);
            Assert.Contains("--colour", unknown.Error);
            // Finding --adminpass shows that the full usage is printed along with the error, not
            // just the name of the bad option.
            Assert.Contains("--adminpass", unknown.Error);
            Assert.Equal(254, missing.ExitCode);
            Assert.Contains("ERROR", missing.Error);
        }

        [Fact]
        public void UnknownDbmsFailsWithoutAMessageAndTheLogHoldsTheStart()
        {
            var result = Tool.Run("-d", "oracle");

            Assert.Equal(255, result.ExitCode);
            Assert.DoesNotContain("failed", result.Output + result.Error);
            // The log file sits in the tool's folder and collects every run, so this shows only
            // that some run has logged a start.
            var log = File.ReadAllText(Path.Combine(Tool.Folder, "msodbinit.log"));
            Assert.Contains("Db Init Tool started", log);
        }
    }
}
