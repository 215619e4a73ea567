/*
 * Exercises the updater across a whole batch of scripts. Each test fills the shared Batch
 * configuration, then calls Run or RunProgram and checks the returned files, the log and the
 * updater's counters. Sources passed to Run are named Script0.cs, Script1.cs and so on by
 * position, and the file-name and log assertions depend on that naming. The Console collection
 * keeps these tests from running in parallel with ProgramTests, which swaps Console.Error.
 */
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    /// <summary>
    /// What CSharpUpdater does for the batch as a whole.
    /// </summary>
    [Collection("Console")]
    public class BatchTests
    {
        /// <summary>
        /// UsesSword references Sword, which the constructor's rule maps to Weapon, so the file has
        /// a relevant issue; Clean has none.
        /// </summary>
        private const string UsesSword = "using GameEngine;\nclass Knight { Sword s; }";
        private const string Clean = "class Clean { }";

        /// <summary>
        /// xUnit builds a new instance for each test, so every fact starts with only the
        /// Sword-to-Weapon rule plus whatever it adds itself.
        /// </summary>
        private readonly Batch batch = new Batch();

        public BatchTests()
        {
            batch.Configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = Batch.Type("GameEngine.Sword"), Target = Batch.Type("GameEngine.Weapon") });
        }

        [Fact]
        public void ProcessesOnlyFilesWithIssuesUnlessForced()
        {
            Assert.Equal(new[] { "Script0.cs" }, batch.Run(false, UsesSword, Clean).Select(f => f.FileName));
            Assert.Contains("Debug: Ignoring (no relevant error/warning) : Script1.cs", batch.Log);

            // With force, Clean is processed too, yet only Script0.cs is returned, so the result
            // lists changed files only.
            Assert.Equal(new[] { "Script0.cs" }, batch.Run(true, UsesSword, Clean).Select(f => f.FileName));
            Assert.Contains("Debug: Processing: Script1.cs", batch.Log);
        }

        [Fact]
        public void ReportsObsoleteMembersDeclaredInTheBatch()
        {
            // The obsolete member is declared in Script0 and used in Script1 of the same batch, so
            // an error naming both files is expected instead of a rewrite.
            batch.Run(false, "public class Lib { [System.Obsolete(\"Use New (UnityUpgradable)\", true)] public static void Old() { } }", "class User { void F() { Lib.Old(); } }");

            Assert.Contains("Error: 'Script1.cs' uses obsolete type/member 'Lib.Old()' declared in 'Script0.cs", batch.Log);
            Assert.True(batch.Updater.SkippedUpdatesInSameProject);
        }

        [Fact]
        public void LogsLeftoverCompilerErrorsAsWarnings()
        {
            // Assigning a string to an int gives CS0029, which no rule covers, so it is reported
            // as a warning at column 23, where the literal starts.
            batch.Run(false, "class Clean { int x = \"s\"; }");

            Assert.Contains("Warning: Script0.cs(1,23): error CS0029", batch.Log);
        }

        [Fact]
        public void RunsAnotherPassWhenARewriteAsksForIt()
        {
            batch.Configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Batch.Method("GameEngine.Player", "GetHealth"), Target = Batch.Property("GameEngine.Player", "Health") });
            batch.Configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Batch.Method("GameEngine.Player", "SetHealth", "System.Int32"), Target = Batch.Property("GameEngine.Player", "Health") });
            batch.Configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = Batch.Method("GameEngine.Player", "Spawn"), Target = Batch.Method("GameEngine.World", "Spawn") });

            // One source visited twice means a second pass ran after the first rewrite.
            var updated = batch.Run(false, "using GameEngine;\nclass Hud { void F(Player p) { p.SetHealth(p.GetHealth()); Player.Spawn(); } }");

            Assert.Equal("using GameEngine;\nclass Hud { void F(Player p) { p.Health = p.Health; World.Spawn(); } }", updated.Single().Contents);
            Assert.Equal(2, batch.Updater.VisitedSourcesCount);
        }

        [Fact]
        public void PassesTheResponseFileOptionsToTheCompilation()
        {
            // Sword sits only inside #if FLAG, so without that define it is inactive text and
            // nothing is visited.
            const string flagged = "class Knight {\n#if FLAG\n    GameEngine.Sword s;\n#endif\n}";
            Assert.Contains("0 file(s) visited", Batch.RunProgram(Batch.SwordToWeapon, new[] { "-r:" + Batch.Engine }, new[] { flagged }).Output);
            // -define takes a semicolon-separated list, and FLAG activates the Sword line; the
            // output lands under out/<folder>/.
            var (folder, _, _) = Batch.RunProgram(Batch.SwordToWeapon, new[] { "-r:" + Batch.Engine, "-define:OTHER;FLAG" }, new[] { flagged });
            Assert.Contains("    GameEngine.Weapon s;", File.ReadAllText(Path.Join(folder, "out", folder, "Script0.cs")));

            const string @unsafe = "class U { unsafe void F() { int* p = null; } }";
            // With an empty configuration, the pointer code counts as one visit without -unsafe
            // and as none with it.
            Assert.Contains("1 file(s) visited", Batch.RunProgram("{}", new string[0], new[] { @unsafe }).Output);
            Assert.Contains("0 file(s) visited", Batch.RunProgram("{}", new[] { "-unsafe" }, new[] { @unsafe }).Output);

            const string aliased = "extern alias Engine;\nclass Knight { Engine::GameEngine.Weapon w; Engine::GameEngine.Sword s; }";
            // The extern alias only resolves when the reference is passed as Engine=path,
            // otherwise the compiler reports CS0430.
            Assert.DoesNotContain("error CS0430", Batch.RunProgram(Batch.SwordToWeapon, new[] { "-r:Engine=" + Batch.Engine }, new[] { aliased }).Output);
        }
    }
}
