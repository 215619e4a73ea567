/*
 * Holds the per-file state shared by the rewrite steps: the compilation, the configuration, the
 * listener and a collector of source replacements. The collector keeps every update in a single
 * list, and its Count is what decides whether a file counts as changed. RoslynCSharpDocument turns
 * the 1-based line and column positions of those updates into character offsets in the file text.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater
{
    public class CSharpUpdaterContext : APIUpdaterContext
    {
        public CSharpUpdaterContext(CSharpCompilation compilation, ConfigurationProvider configuration, IAPIUpdaterListener logger) : base(configuration)
        {
            Compilation = compilation;
            Listener = logger;
            Collector = new ReplacementCollector(logger);
        }

        public ReplacementCollector Collector { get; private set; }

        public CSharpCompilation Compilation { get; private set; }
    }

    public class ReplacementCollector : UpdateCollectorBase<object>
    {
        private readonly IList<SourceUpdate> _replacements = new List<SourceUpdate>();

        public ReplacementCollector(IAPIUpdaterListener logger) : base(logger)
        {
        }

        public int Count => _replacements.Count;

        /// <summary>
        /// The update id is ignored, so all updates for the file go into one list.
        /// </summary>
        protected override IList<SourceUpdate> UpdatesFor(object updateId)
        {
            return _replacements;
        }
    }

    //Wraps regular string text with line breaks so that it supports our GetOffset API
    internal class RoslynCSharpDocument : Document
    {
        private readonly string _text;

        public RoslynCSharpDocument(string text)
        {
            _text = text;
        }

        public override string Text => _text;

        public override int GetOffset(int targetLine, int targetColumn, bool mayFail)
        {
            var line = 1;
            var column = 1;
            var i = 0;
            var len = _text.Length;
            while (i < len)
            {
                var lookup = _text[i];
                if (line == targetLine && column == targetColumn)
                    return i;
                i++;
                var dotNetLineBreak = lookup == '\r' && i < len && _text[i] != '\n';
                if (lookup == '\n' || dotNetLineBreak)
                {
                    line++;
                    column = 1;
                }
                else if (lookup != '\r')
                {
                    column++;
                }
            }

            return -1;
        }
    }
}
