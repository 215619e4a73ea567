/*
 * Drops the second argument of Player.Move(int, int). Arguments that may have side effects are
 * hoisted into a local declared before the call. Where no statement can be placed, the dropped
 * text is commented out, and method group uses are reported as errors.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class MethodSignatureChangerTests
    {
        [Fact]
        public void DropsArgumentsKeepingTheirSideEffects()
        {
            var batch = new Batch();
            batch.Configuration.MethodSignatureChanges.Add(new MethodSignatureChangeConfig { Source = Batch.Method("GameEngine.Player", "Move", "System.Int32", "System.Int32"), Removals = new[] { 1 } });

            var updated = batch.Update("using GameEngine;\nclass Walker\n{\n    int Next() => 2;\n    void Step(Player player, bool far)\n    {\n        player.Move(1, 2);\n        player.Move(1, Next());\n        if (far) player.Move(1, Next());\n        System.Action<int, int> step = player.Move;\n    }\n    void Jump(Player player) => player.Move(1, Next());\n}");

            // Move_8_24 is the one-based line and column of Next() in the source. The literal 2 is
            // simply dropped, and the if body gains braces to hold both statements.
            Assert.Contains("        player.Move(1);\n        var Move_8_24 = Next(); player.Move(1);\n        if (far) { var Move_9_33 = Next(); player.Move(1); }\n        System.Action<int, int> step = player.Move;\n", updated);
            // An expression-bodied member has no place for a hoisted declaration, so the removed
            // argument is kept only inside a comment.
            Assert.Contains("    void Jump(Player player) => player.Move(1/*APIUpdater: , Next()*/);", updated);
            Assert.Contains("Error: Script0.cs (10,40): delegates/function pointers to method 'GameEngine.Player.Move(int, int)' cannot be automatically updated", batch.Log);
        }
    }
}
