/*
 * Retargets Player.Attack(Enemy) to Enemy.TakeHitFrom(Player) by swapping the receiver with
 * argument 0. The test also expects that forms with no plain receiver and argument list are left
 * unchanged and logged.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class MethodRetargeterTests
    {
        private readonly Batch batch = new Batch();

        public MethodRetargeterTests()
        {
            batch.Configuration.MethodRetargets.Add(new MethodRetargetConfig
            {
                Source = Batch.Method("GameEngine.Player", "Attack", "GameEngine.Enemy"),
                Target = Batch.Method("GameEngine.Enemy", "TakeHitFrom", "GameEngine.Player"),
                ArgumentToReplace = 0
            });
        }

        [Fact]
        public void SwapsReceiverAndArgument()
        {
            // enemy, the argument at index 0, becomes the receiver, and the old receiver player
            // becomes the argument.
            var updated = batch.Update("using GameEngine;\nclass Duel { void Fight(Player player, Enemy enemy) { player.Attack(enemy); } }");

            Assert.Equal("using GameEngine;\nclass Duel { void Fight(Player player, Enemy enemy) { enemy.TakeHitFrom(player); } }", updated);
        }

        [Fact]
        public void LeavesAMethodGroupOrNullConditionalCallAndLogsWhy()
        {
            var updated = batch.Update("using GameEngine;\nclass Duel { void Fight(Player player, Enemy enemy) { System.Action<Enemy> hit = player.Attack; player?.Attack(enemy); } }");

            // Update returns null because nothing changed: the method group has no arguments to
            // swap, and the null-conditional call is only logged by its member binding, '.Attack'.
            Assert.Null(updated);
            Assert.Contains("'player.Attack' cannot be retargeted", batch.Log);
            Assert.Contains("'.Attack' cannot be retargeted", batch.Log);
        }
    }
}
