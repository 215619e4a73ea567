/*
 * Runs Program end to end, through Batch.RunProgram or Program.Main. The first test checks the
 * written output folder, the exit code and the console log. The second checks the usage message
 * that Main prints to Console.Error when the output-folder argument is missing.
 */
using System.IO;
using Xunit;

namespace CSharpUpdater.Tests
{
    [Collection("Console")]
    public class ProgramTests
    {
        [Fact]
        public void RewritesTheScriptsOfAResponseFileIntoTheOutputFolder()
        {
            var (folder, output, exitCode) = Batch.RunProgram(Batch.SwordToWeapon, new[] { "-r:" + Batch.Engine }, new[] { "using GameEngine;\nclass Knight { Sword s; }", "class Other { }" });

            Assert.Equal(0, exitCode);
            // Updated scripts are written under out/<folder>/, mirroring their input path; the
            // unchanged Script1.cs gets no file.
            Assert.Equal("using GameEngine;\nclass Knight { Weapon s; }", File.ReadAllText(Path.Join(folder, "out", folder, "Script0.cs")));
            Assert.False(File.Exists(Path.Join(folder, "out", folder, "Script1.cs")));
            Assert.Contains("[Debug] Ignoring (no relevant error/warning) : " + Path.Combine(folder, "Script1.cs"), output);
            Assert.Contains("1 file(s) visited, 1 updated.", output);
        }

        [Fact]
        public void PrintsTheUsageForAMissingArgument()
        {
            var error = new StringWriter();
            var console = System.Console.Error;
            // Console.Error is process-wide, so it is swapped for a StringWriter and restored in
            // finally even if the assertion throws.
            System.Console.SetError(error);
            try
            {
                // Only two of the three required arguments are passed, so Main is expected to
                // return a non-zero code.
                Assert.NotEqual(0, Program.Main(new[] { "batch.rsp", "config.json" }));
            }
            finally
            {
                System.Console.SetError(console);
            }

            Assert.StartsWith("usage: CSharpUpdater <response-file> <config.json> <output-folder> [--force]", error.ToString());
        }
    }
}
