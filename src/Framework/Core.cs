using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Core
{
    [Flags]
    public enum APIUpdaterState
    {
        None = 0,
        SourceModified = 1,
        Fatal = 2
    }

    public class SourceFile
    {
        public string FileName { get; set; }

        public string Contents { get; set; }
    }

    public class AssemblyReference
    {
        public string AssemblyPath { get; set; }

        public IList<string> Aliases { get; set; }
    }

    public class UpdaterParameters
    {
        public List<string> Defines { get; } = new List<string>();

        /// <summary>
        /// Compiler options by name, e.g. "unsafe" to "+", "-", "" or an option's value.
        /// </summary>
        public IDictionary<string, string> Features { get; } = new Dictionary<string, string>();

        public string OutputAssemblyPath { get; set; }

        public IList<AssemblyReference> References { get; } = new List<AssemblyReference>();
    }

    public class APIUpdaterContext
    {
        public APIUpdaterContext(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; }

        public IAPIUpdaterListener Listener { get; set; }

        public APIUpdaterState State { get; set; }
    }

    public abstract class APIUpdaterBase : IDisposable
    {
        protected APIUpdaterBase(ConfigurationProvider configuration)
        {
            Configuration = configuration;
        }

        public ConfigurationProvider Configuration { get; }

        /// <summary>
        /// Set by a pass whose rewrite needs another look; Update then runs one more pass.
        /// </summary>
        public bool RequiresMorePasses { get; protected set; }

        public int VisitedSourcesCount { get; protected set; }

        public bool SkippedUpdatesInSameProject { get; protected set; }

        /// <summary>
        /// Runs passes over the inputs, each on the contents the pass before left in them, while a
        /// pass asks for more; returns each updated file once, in input order, with its final text.
        /// </summary>
        public IList<SourceFile> Update(SourceFile[] inputs, UpdaterParameters parameters)
        {
            var updated = new HashSet<SourceFile>();
            do
            {
                RequiresMorePasses = false;
                updated.UnionWith(RunUpdater(inputs, parameters));
            } while (RequiresMorePasses);

            return inputs.Where(updated.Contains).ToList();
        }

        protected abstract IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters);

        public virtual void Dispose()
        {
        }
    }
}
