/*
 * Moves Legacy types into GameEngine.Physics and checks how references follow. Qualified names are
 * rewritten, and a now-unused using is dropped. Aliases are retargeted or removed, and a moved
 * extension method is called statically. The update is skipped when the script declares a clashing
 * type. The constructor registers the Collider move, and some tests add more moves before calling
 * Update or Run.
 */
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
            var updated = batch.Update("using GameEngine.Legacy;\n\npublic class Shield\n{\n    Collider collider;\n    string Name(object o) => ((GameEngine.Legacy.Collider)o).ToString();\n}\n");

            // The using line is removed but its newline stays, so the result starts with a blank
            // line. The simple and the fully qualified references both become fully qualified.
            Assert.Equal("\n\npublic class Shield\n{\n    GameEngine.Physics.Collider collider;\n    string Name(object o) => ((GameEngine.Physics.Collider)o).ToString();\n}\n", updated);
        }

        [Fact]
        public void RunsAnotherPassWhenAnyMoveAsksForIt()
        {
            // Only the first of the two moves sets ForceUpdateRound, which is enough to produce a
            // second visit.
            batch.Configuration.MoveToNamespace[0].ForceUpdateRound = true;
            batch.Configuration.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = Batch.Type("GameEngine.Legacy.Mesh"), Target = "GameEngine.Physics" });

            batch.Run(false, "using GameEngine.Legacy;\nclass Shield { Collider c; Mesh m; }");

            Assert.Equal(2, batch.Updater.VisitedSourcesCount);
        }

        [Fact]
        public void RetargetsAnAliasAndLeavesItsUses()
        {
            var updated = batch.Update("using L = GameEngine.Legacy;\nclass Shield { L.Collider c; }\n");

            // Only the alias target changes; L.Collider keeps resolving through the alias, so the
            // uses are left alone.
            Assert.Equal("using L = GameEngine.Physics;\nclass Shield { L.Collider c; }\n", updated);
        }

        [Fact]
        public void DropsAnAttributeAliasAndQualifiesItsUse()
        {
            batch.Configuration.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = Batch.Type("Old.MarkAttribute"), Target = "New" });

            var updated = batch.Update("using MarkAttribute = Old.MarkAttribute;\nnamespace New { class MarkAttribute : System.Attribute { } }\n[Mark] class Shield { }\n");

            // The alias names the moved type itself, so it is removed, and [Mark] is qualified as
            // New.Mark, with the Attribute suffix still omitted.
            Assert.Equal("\nnamespace New { class MarkAttribute : System.Attribute { } }\n[New.Mark] class Shield { }\n", updated);
        }

        [Fact]
        public void CallsAMovedExtensionStaticallyOnlyForItsReceiverType()
        {
            batch.Configuration.MoveToNamespace.Add(new MoveToNamespaceConfig { Source = Batch.Type("Old.Boosts"), Target = "New" });

            var updated = batch.Update("using GameEngine;\nnamespace New { static class Boosts { public static void Boost(this Enemy e, int by) { } } }\nclass Duel { void F(Player p, Enemy e) { e.Boost(2); p.Boost(2); } }");

            // Boost is declared for Enemy only, so e.Boost(2) becomes a static call with e as its
            // first argument, while p.Boost(2) stays as written.
            Assert.EndsWith("class Duel { void F(Player p, Enemy e) { New.Boosts.Boost(e, 2); p.Boost(2); } }", updated);
        }

        [Fact]
        public void LeavesATypeThatClashesWithOneOfTheScript()
        {
            var updated = batch.Update("using GameEngine.Legacy;\nclass Collider { }\nclass Shield { Collider c; }\n");

            // The script declares its own Collider, so qualifying the reference would change its
            // meaning; nothing is updated and Update returns null.
            Assert.Null(updated);
            Assert.Contains("Skipping update because type 'Collider' (configured to be moved to 'GameEngine.Physics.Collider') clashes with 'Collider'", batch.Log);
        }
    }
}
