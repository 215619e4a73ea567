using APIUpdater.Framework.Configuration;
using Xunit;

namespace CSharpUpdater.Tests
{
    public class StringBasedAddComponentReplacerTests
    {
        [Fact]
        public void MakesResolvedNamesGenericAndRoutesOthersToTheHelper()
        {
            var batch = new Batch();
            batch.Configuration.StringBasedMethodsToReplace.Add(new StringBasedMethodReplacerConfig { Source = Batch.Method("GameEngine.GameObject", "AddComponent", "System.String") });

            var updated = batch.Update("using GameEngine;\nclass Builder\n{\n    const string Body = \"Rigidbody\";\n    void Build(GameObject go, string name)\n    {\n        go.AddComponent(\"Rigidbody\");\n        go.AddComponent(Body);\n        go.AddComponent(name);\n    }\n}");

            Assert.Contains("        go.AddComponent<Rigidbody>();\n        go.AddComponent<Rigidbody>();\n", updated);
            Assert.Contains($"        {ScriptUpdatingConstants.RuntimeHelperClass.FullName}.AddComponent(go, \"Script0.cs (9,9)\", name);\n", updated);
        }
    }
}
