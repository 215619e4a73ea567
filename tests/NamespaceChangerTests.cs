using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class NamespaceChangerTests
    {
        private readonly Batch batch = new Batch();

        public NamespaceChangerTests()
        {
            batch.Configuration.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = Batch.Type("GameEngine.Legacy.Collider"), Target = "GameEngine.Physics" });
        }

        [Fact]
        public void QualifiesTheMovedTypeAndDropsTheOldUsing()
        {
            var updated = batch.Update("using GameEngine.Legacy;\n\npublic class Shield\n{\n    Collider collider;\n}\n");

            Assert.Equal("\n\npublic class Shield\n{\n    GameEngine.Physics.Collider collider;\n}\n", updated);
        }

        [Fact]
        public void RetargetsAnAliasAndLeavesItsUses()
        {
            var updated = batch.Update("using L = GameEngine.Legacy;\nclass Shield { L.Collider c; }\n");

            Assert.Equal("using L = GameEngine.Physics;\nclass Shield { L.Collider c; }\n", updated);
        }

        [Fact]
        public void LeavesATypeThatClashesWithOneOfTheScript()
        {
            var updated = batch.Update("using GameEngine.Legacy;\nclass Collider { }\nclass Shield { Collider c; }\n");

            Assert.Null(updated);
            Assert.Contains("Skipping update because type 'Collider' (configured to be moved to 'GameEngine.Physics.Collider') clashes with 'Collider'", batch.Log);
        }
    }
}
