/*
 * Checks member reference replacements. Getters and setters collapse into a property, members move
 * to another type, an extension method replaces an instance method, and an object initializer
 * entry would duplicate a name. Each test adds its rules through Replace on a fresh Batch and
 * compares the whole updated text.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class MemberReferenceReplacerTests
    {
        private readonly Batch batch = new Batch();

        /// <summary>
        /// Adds one source-to-target pair; tests may call it several times before Update.
        /// </summary>
        private void Replace(MemberReferenceSpec source, MemberReferenceSpec target)
            => batch.Configuration.MemberReferencesToReplace.Add(new MemberReferenceReplacementConfig { Source = source, Target = target });

        [Fact]
        public void ReplacesGetterAndSetterCallsWithTheProperty()
        {
            Replace(Batch.Method("GameEngine.Player", "GetHealth"), Batch.Property("GameEngine.Player", "Health"));
            Replace(Batch.Method("GameEngine.Player", "SetHealth", "System.Int32"), Batch.Property("GameEngine.Player", "Health"));

            var updated = batch.Update("using GameEngine;\nclass Hud { void Show(Player p) { int h = p.GetHealth(); p.SetHealth(h + 1); } }");

            // The setter call becomes an assignment whose right side is the former argument, h +
            // 1.
            Assert.Equal("using GameEngine;\nclass Hud { void Show(Player p) { int h = p.Health; p.Health = h + 1; } }", updated);
        }

        [Fact]
        public void WritesAMemberMovedToAnotherTypeWithThatType()
        {
            Replace(Batch.Method("GameEngine.Player", "Spawn"), Batch.Method("GameEngine.World", "Spawn"));
            Replace(Batch.Property("GameEngine.Player", "Died"), Batch.Property("GameEngine.World", "PlayerDied"));

            var updated = batch.Update("using GameEngine;\nclass Hud { Player other = Player.Spawn(); void Show(Player p) { p.Died += Show; } void Show() { } }");

            // The target is static on World, so the receiver p is dropped and the type name is
            // written instead, also for the += event subscription.
            Assert.Equal("using GameEngine;\nclass Hud { Player other = World.Spawn(); void Show(Player p) { World.PlayerDied += Show; } void Show() { } }", updated);
        }

        [Fact]
        public void ImportsTheNamespaceOfAnExtensionThatReplacesAnInstanceMethod()
        {
            Replace(Batch.Method("GameEngine.Player", "Heal", "System.Int32"), Batch.Method("GameEngine.Extras.PlayerExtensions", "Heal", "GameEngine.Player", "System.Int32"));

            var updated = batch.Update("using GameEngine;\nclass Hud { void Show(Player p) { p.Heal(5); } }");

            // The call text stays the same, because extension syntax reads p.Heal(5); only a using
            // for the extension's namespace is added, directly after the existing one on the same
            // line.
            Assert.Equal("using GameEngine;using GameEngine.Extras;\nclass Hud { void Show(Player p) { p.Heal(5); } }", updated);
        }

        [Fact]
        public void CommentsOutAnInitializerEntryWhoseNewNameIsAlreadySet()
        {
            Replace(Batch.Property("GameEngine.Settings", "OldSize"), Batch.Property("GameEngine.Settings", "Size"));

            var updated = batch.Update("using GameEngine;\nclass Hud { Settings s = new Settings { OldSize = 1, Size = 2 }; }");

            // Size is already set in the initializer, so renaming OldSize would duplicate it; the
            // entry is commented out and a warning is logged instead.
            Assert.Equal("using GameEngine;\nclass Hud { Settings s = new Settings {/* OldSize = 1,*/ Size = 2 }; }", updated);
            Assert.Contains("Warning: warning: Expression 'OldSize'", batch.Log);
        }
    }
}
