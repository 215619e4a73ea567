namespace CSharpUpdater
{
    public static class ScriptUpdatingConstants
    {
        /// <summary>
        /// The engine-side class that string-based calls the updater cannot resolve are routed to.
        /// </summary>
        public static class RuntimeHelperClass
        {
            public const string FullName = "GameEngine.Internal.APIUpdaterRuntimeHelper";
        }
    }
}
