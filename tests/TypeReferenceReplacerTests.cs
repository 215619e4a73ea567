/*
 * Replaces references to GameEngine.Sword with GameEngine.Weapon. The output keeps the short name
 * where the namespace is imported and the qualified name where it is not. Generic source types are
 * matched through GenericArguments, even when qualified inside an expression.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class TypeReferenceReplacerTests
    {
        private readonly Batch batch = new Batch();

        public TypeReferenceReplacerTests()
        {
            batch.Configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = Batch.Type("GameEngine.Sword"), Target = Batch.Type("GameEngine.Weapon") });
        }

        [Fact]
        public void ReplacesSimpleAndQualifiedReferences()
        {
            var updated = batch.Update("using GameEngine;\nclass Knight\n{\n    Sword sword = new Sword();\n    GameEngine.Sword spare;\n}\n");

            // GameEngine is imported, so the qualified GameEngine.Sword shortens to Weapon.
            Assert.Equal("using GameEngine;\nclass Knight\n{\n    Weapon sword = new Weapon();\n    Weapon spare;\n}\n", updated);
        }

        [Fact]
        public void QualifiesTheReplacementWhereItsNamespaceIsNotImported()
        {
            var updated = batch.Update("class Knight { GameEngine.Sword spare; }");

            // Without the using, the namespace qualifier is kept on the replacement.
            Assert.Equal("class Knight { GameEngine.Weapon spare; }", updated);
        }

        [Fact]
        public void RenamesAGenericTypeQualifiedInAnExpression()
        {
            var box = Batch.Type("Old.Box");
            // GenericArguments makes the rule match Box<T>, so Box<int> is renamed while its type
            // argument is kept.
            box.GenericArguments = new[] { "T" };
            batch.Configuration.TypesToReplace.Add(new TypeReferenceUpdateConfig { Source = box, Target = Batch.Type("Old.Crate") });

            // The script compiles without errors, so force is needed; without it the file would be
            // ignored, as the batch tests show for Clean.
            var updated = batch.Run(true, "namespace Old { class Box<T> { public static void Make() { } } class Crate<T> { public static void Make() { } } }\nclass Knight { void F() { Old.Box<int>.Make(); } }");

            Assert.EndsWith("class Knight { void F() { Old.Crate<int>.Make(); } }", updated.Single().Contents);
        }
    }
}
