/*
 * Removes calls to Player.Refresh(int) while keeping any receiver or argument that is not a plain
 * parameter or literal as a local declaration. A second batch then compiles the output to prove it
 * is still valid C#.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class MemberReferenceRemoverTests
    {
        [Fact]
        public void RemovesCallsKeepingReceiversAndArgumentsThatMayHaveSideEffects()
        {
            var batch = new Batch();
            batch.Configuration.MemberReferencesToRemove.Add(new MemberReferenceRemoverConfig { Source = Batch.Method("GameEngine.Player", "Refresh", "System.Int32") });

            var updated = batch.Update("using GameEngine;\nclass Cleaner\n{\n    Player Find() => null;\n    int Frames() => 1;\n    void Tidy(Player player, bool ready)\n    {\n        player.Refresh(2);\n        Find().Refresh(Frames());\n        if (ready) player.Refresh(3);\n        player++.Refresh(4);\n    }\n}");

            Assert.Contains("        var Refresh_7_23 = 2;\n        var Refresh_8_8 = Find(); var Refresh_8_23 = Frames();\n        if (ready) {var Refresh_9_34 = 3;}\n        var Refresh_10_8 = player++; var Refresh_10_25 = 4;\n", updated);
            var compiled = new Batch();
            compiled.Update(updated);
            Assert.DoesNotContain("error CS", compiled.Log);
        }
    }
}
