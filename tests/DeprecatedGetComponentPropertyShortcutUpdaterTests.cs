/*
 * Checks that a property replacement turns reads of Component.rigidbody into
 * GetComponent<Rigidbody>() calls. This covers both the unqualified read inside a Component
 * subclass and the read through another instance. In Count, rigidbody binds to the local variable
 * rather than the member, so it must stay as written.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class DeprecatedGetComponentPropertyShortcutUpdaterTests
    {
        [Fact]
        public void TurnsThePropertyIntoGetComponentAndLeavesOtherNames()
        {
            var batch = new Batch();
            batch.Configuration.PropertiesToReplace.Add(new PropertyReplacementConfig
            {
                Source = new MemberReferenceSpec(Batch.Type("GameEngine.Component"), "rigidbody", Batch.Type("GameEngine.Component")),
                PropertyType = "Rigidbody"
            });

            var updated = batch.Update("using GameEngine;\nclass Ball : Component\n{\n    void Roll(Component other) { Component a = rigidbody; Component b = other.rigidbody; }\n    int Count() { int rigidbody = 1; return rigidbody; }\n}");

            Assert.Equal("using GameEngine;\nclass Ball : Component\n{\n    void Roll(Component other) { Component a = GetComponent<Rigidbody>(); Component b = other.GetComponent<Rigidbody>(); }\n    int Count() { int rigidbody = 1; return rigidbody; }\n}", updated);
        }
    }
}
