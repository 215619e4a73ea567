/*
 * Replaces GameObject.AddComponent(string) calls. A name that resolves to exactly one type becomes
 * the generic form AddComponent<T>(). Any other name is routed to the runtime helper together with
 * a "file (line,column)" location string. The second test checks that one ForceUpdateRound among
 * several replacements is enough to add a pass.
 */
using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class StringBasedAddComponentReplacerTests
    {
        private readonly Batch batch = new Batch();

        public StringBasedAddComponentReplacerTests()
        {
            batch.Configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Batch.Method("GameEngine.GameObject", "AddComponent", "System.String") });
        }

        [Fact]
        public void MakesResolvedNamesGenericAndRoutesOthersToTheHelper()
        {
            var updated = batch.Update("using GameEngine;\nclass Builder\n{\n    const string Body = \"Rigidbody\";\n    void Build(GameObject go, string name)\n    {\n        go.AddComponent(\"Rigidbody\");\n        go.AddComponent(Body);\n        go.AddComponent(name);\n        go.AddComponent(\"GameEngine.Physics.Collider\");\n        go.AddComponent(\"Brain\");\n    }\n}\nnamespace Ai { class Brain : GameEngine.Component { } }\nnamespace Ui { class Brain : GameEngine.Component { } }");

            // The literal "Rigidbody" and the constant Body both resolve, so each becomes
            // AddComponent<Rigidbody>().
            Assert.Contains("        go.AddComponent<Rigidbody>();\n        go.AddComponent<Rigidbody>();\n", updated);
            // name is not a constant, so the call goes to the helper; (9,9) is the one-based line
            // and column of that call.
            Assert.Contains($"        {ScriptUpdatingConstants.RuntimeHelperClass.FullName}.AddComponent(go, \"Script0.cs (9,9)\", name);\n", updated);
            Assert.Contains("        go.AddComponent<GameEngine.Physics.Collider>();\n", updated);
            // "Brain" matches both Ai.Brain and Ui.Brain, so it is ambiguous and is routed to the
            // helper like a non-constant name.
            Assert.Contains($"        {ScriptUpdatingConstants.RuntimeHelperClass.FullName}.AddComponent(go, \"Script0.cs (11,9)\", \"Brain\");\n", updated);
        }

        [Fact]
        public void RunsAnotherPassWhenAnyReplacementAsksForIt()
        {
            batch.Configuration.StringBasedMethodsToReplace[0].ForceUpdateRound = true;
            batch.Configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Batch.Method("GameEngine.Component", "GetComponent", "System.String") });

            // Force is passed so that the file is processed even without a relevant compiler
            // issue; only the first replacement sets ForceUpdateRound.
            batch.Run(true, "using GameEngine;\nclass Builder { void Build(GameObject go, Component c) { go.AddComponent(\"Rigidbody\"); c.GetComponent(\"Rigidbody\"); } }");

            Assert.Equal(2, batch.Updater.VisitedSourcesCount);
        }
    }
}
