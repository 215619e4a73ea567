/*
 * Updates a batch of C# sources by parsing them, compiling them together against the given
 * assembly references, and running a per-file pipeline of rewrite steps chosen from the
 * configuration. Unless forced, only files that carry an error or an upgradable-marker diagnostic
 * are rewritten. Each file gets its own context and replacement collector, so files are processed
 * in parallel and only the shared result list and pass flag are touched under a lock. Files that
 * collected replacements get their new text written back into the matching input SourceFile
 * object, and those objects are returned. The compile step also reports obsolete members declared
 * inside the compiled sources themselves, which cannot be rewritten here.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Log;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;
using System.Linq;
using APIUpdater.Framework.Core.Replacements;

namespace CSharpUpdater
{
    public class CSharpUpdater : APIUpdaterBase
    {
        /// <summary>
        /// When true, every syntax tree goes through the pipeline regardless of its diagnostics.
        /// </summary>
        private readonly bool forceUpdate;
        /// <summary>
        /// Nullable because Dispose releases the listener and clears this field.
        /// </summary>
        private IAPIUpdaterListener? logger;

        public CSharpUpdater(ConfigurationProvider configurationProvider, bool forceUpdate, IAPIUpdaterListener logger)
            : base(configurationProvider)
        {
            this.forceUpdate = forceUpdate;
            this.logger = logger;
        }

        protected override IEnumerable<SourceFile> RunUpdater(SourceFile[] inputs, UpdaterParameters parameters)
        {
            List<SourceFile> updatedFiles = new List<SourceFile>();
            // The dictionary maps each parsed tree back to its input, so rewritten text can be
            // stored on the original SourceFile.
            var trees = ParseSyntaxTrees(inputs, parameters);
            var comp = CreateCSharpCompilationFrom(trees.Keys, parameters, logger!);

            ISet<string>? scriptsWithIssues = null;
            if (!forceUpdate)
            {
                // Files are matched by file name only, without the directory, so two inputs
                // sharing a name are both processed if either has a relevant diagnostic. Hidden
                // diagnostics are dropped, and warnings count only when their message contains the
                // upgradable marker.
                scriptsWithIssues = new SortedSet<string>(comp!.GetDiagnostics()
                    .Where(d => d.Location.IsInSource && d.Severity != DiagnosticSeverity.Hidden && (d.Severity == DiagnosticSeverity.Error || d.GetMessage().Contains("UnityUpgradable")))
                    .Select(d => Path.GetFileName(d.Location.SourceTree!.FilePath)));
            }

            int visitedCount = 0;
            // Parallel.ForEach blocks until every tree is done, so visitedCount is complete when
            // it is added to VisitedSourcesCount below.
            Parallel.ForEach(comp!.SyntaxTrees, current =>
            {
                if (scriptsWithIssues is not null && !scriptsWithIssues.Contains(Path.GetFileName(current.FilePath)))
                {
                    logger!.Log(LogLevel.Debug, "Ignoring (no relevant error/warning) : " + current.FilePath);
                    return;
                }

                // Interlocked because this lambda runs on several threads at once.
                Interlocked.Increment(ref visitedCount);

                // A fresh context per tree keeps each file's replacements in its own collector, so
                // the pipeline steps never share mutable state across threads.
                CSharpUpdaterContext csharpUpdaterContext = new CSharpUpdaterContext(comp, Configuration, logger!);
                var steps = BuildPipeline(csharpUpdaterContext);

                logger!.Log(LogLevel.Debug, "Processing: " + current.FilePath);
                var requiresAnotherPass = false;
                foreach (var step in steps)
                {
                    // Every step visits the original root; the edits are only gathered in the
                    // collector and applied once after all steps have run.
                    step.Visit(current.GetRoot());
                    requiresAnotherPass |= step.RequiresAnotherPass;
                    // Steps are produced lazily by BuildPipeline, so breaking here also means the
                    // later steps are never constructed.
                    if (csharpUpdaterContext.State.HasFlag(APIUpdaterState.Fatal))
                        break;
                }

                // Files with no collected replacements are left out of the result entirely.
                if (csharpUpdaterContext.Collector.Count == 0) return;

                // The lock guards the result list, the shared RequiresMorePasses flag and the
                // write to the SourceFile, none of which are thread-safe.
                lock (updatedFiles)
                {
                    RequiresMorePasses |= requiresAnotherPass;
                    // Replacements are applied to the tree's full text, located by the 1-based
                    // line and column positions that RoslynCSharpDocument converts to offsets.
                    trees[current].Contents = csharpUpdaterContext.Collector.ApplyOn(new RoslynCSharpDocument(current.ToString()), null);
                    updatedFiles.Add(trees[current]);
                }
            });
            VisitedSourcesCount += visitedCount;

            return updatedFiles;
        }

        /// <summary>
        /// Builds a library compilation named after the output assembly file, for example "Game"
        /// for ".../Game.dll", and logs its diagnostics before returning it.
        /// </summary>
        private CSharpCompilation CreateCSharpCompilationFrom(IEnumerable<SyntaxTree> trees, UpdaterParameters parameters, IAPIUpdaterListener logger)
        {
            var options = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary);
            if (parameters.Features.ContainsKey("unsafe"))
            {
                var val = parameters.Features["unsafe"];
                // A value of "+", empty or whitespace enables unsafe code; any other value such as
                // "-" disables it, and a missing key keeps the default.
                options = options.WithAllowUnsafe(val == "+" || string.IsNullOrWhiteSpace(val));
            }

            var compilationUnit = CSharpCompilation.Create(Path.GetFileNameWithoutExtension(parameters.OutputAssemblyPath),
                trees,
                AssemblyReferencesFrom(parameters.References),
                options
            );

            ReportCompilerErrors(compilationUnit, logger);

            return compilationUnit;
        }

        private static Dictionary<SyntaxTree, SourceFile> ParseSyntaxTrees(SourceFile[] inputs, UpdaterParameters parameters)
        {
            // Parsing uses C# 10 with the caller's preprocessor defines, so code under undefined
            // symbols is treated as inactive.
            var options = new CSharpParseOptions(LanguageVersion.CSharp10, DocumentationMode.Parse, SourceCodeKind.Regular, parameters.Defines);
            SyntaxTree?[] syntaxTrees = new SyntaxTree[inputs.Length];
            // Each parallel iteration writes only its own array slot, so no locking is needed
            // during parsing.
            Parallel.For(0, inputs.Length, (index) =>
            {
                syntaxTrees[index] = SyntaxFactory.ParseSyntaxTree(inputs[index].Contents, options, inputs[index].FileName);
            });

            // The dictionary is filled sequentially because Dictionary is not safe for concurrent
            // writes.
            var trees = new Dictionary<SyntaxTree, SourceFile>(inputs.Length);
            for (int i = 0; i < inputs.Length; i++)
            {
                trees[syntaxTrees[i]!] = inputs[i];
            }

            return trees;
        }

        private void ReportCompilerErrors(CSharpCompilation compilationUnit, IAPIUpdaterListener logger)
        {
            var compilerErrors = compilationUnit.GetDiagnostics();
            // These are the diagnostics carrying the parenthesised upgradable marker, which the
            // updater itself is meant to resolve.
            var upgradableErrors = compilerErrors.Where((err) => err.GetMessage().Contains("(UnityUpgradable)"));

            ReportUnsupportedUsage(compilationUnit, logger, upgradableErrors);

            // Don't want to bail when there are compilation errors left
            var compilationErrors = compilerErrors.Except(upgradableErrors).Where((err) => err.Severity == DiagnosticSeverity.Error);

            // Remaining errors are only logged as warnings, so processing continues even when the
            // code does not fully compile.
            if (!compilationErrors.Any())
                return;

            foreach (var err in compilationErrors)
                logger.Log(LogLevel.Warning, "{0}", err);
        }

        /// <summary>
        /// Flags upgradable diagnostics whose obsolete symbol is declared in the compiled sources
        /// themselves rather than in a referenced assembly, sets SkippedUpdatesInSameProject and
        /// logs an Error or Info per such diagnostic.
        /// </summary>
        private void ReportUnsupportedUsage(CSharpCompilation compilationUnit, IAPIUpdaterListener logger, IEnumerable<Diagnostic> upgradableDiagnostics)
        {
            const string relatedTypeErrorName = "SourceNamedTypeSymbol";
            try
            {
                foreach (var upgradableError in upgradableDiagnostics)
                {
                    // The diagnostic arguments are only reachable through a non-public property,
                    // read by reflection; any exception raised while doing so ends the whole loop
                    // and is logged as a warning by the catch below.
                    var argsProp = upgradableError.GetType().GetProperty("Arguments", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    var locations = TryGetOffendingSymbolLocation(upgradableError, argsProp!, relatedTypeErrorName, out var offendingSymbol);
                    if (locations is null)
                    {
                        logger.Log(LogLevel.Verbose, $"No locations found for diagnostic: {upgradableError.GetMessage()} ({upgradableError.Location})");
                        continue;
                    }
                    // A symbol with a source-file location is declared in this compilation;
                    // symbols from referenced assemblies have metadata locations and are skipped.
                    var sourceLocation = locations.FirstOrDefault(l => l.Kind == LocationKind.SourceFile);
                    if (sourceLocation is null) continue;

                    SkippedUpdatesInSameProject = true;
                    var logLevel = upgradableError.Severity == DiagnosticSeverity.Error ? LogLevel.Error : LogLevel.Info;
                    var dLocSpan = sourceLocation.GetLineSpan();
                    logger!.Log(logLevel, $"'{upgradableError.Location.SourceTree!.FilePath}' uses obsolete type/member '{offendingSymbol}' declared in '{dLocSpan.Path} ({dLocSpan.StartLinePosition})' from the same project (or added through an '.asmref') which lead to the {upgradableError.Severity.ToString().ToLower()} below. ApiUpdater does not support this scenario. Please, change this manually.\n\t{upgradableError}");
                }
            }
            catch (Exception e)
            {
                logger!.Log(LogLevel.Warning, $"Error while categorizing compilation errors: {e}");
            }
        }

        /// <summary>
        /// Returns the Locations of the first diagnostic argument that exposes a Locations
        /// property, treating that argument as the offending symbol; returns null, with
        /// offendingSymbol null, when there are no arguments or none has such a property.
        /// </summary>
        internal static IEnumerable<Location>? TryGetOffendingSymbolLocation(Diagnostic upgradableError, System.Reflection.PropertyInfo argsProp, string relatedTypeErrorName, out object? offendingSymbol)
        {
            offendingSymbol = null;
            var args = (IList<object>?)argsProp.GetValue(upgradableError);
            if (args is null)
                return null;
            foreach (var arg in args)
            {
                PropertyInfo? locationsProperty = arg.GetType().GetProperty(nameof(ISymbol.Locations));
                if (locationsProperty is null) continue;
                offendingSymbol = arg;
                // The property value is a boxed ImmutableArray, so it is unboxed here before being
                // returned as an enumerable.
                return (ImmutableArray<Location>)locationsProperty.GetValue(offendingSymbol)!;
            }

            return null;
        }

        public override void Dispose()
        {
            if (logger is not null)
            {
                logger.Dispose();
                // Clearing the field makes a second Dispose call do nothing.
                logger = null;
            }
        }

        private IEnumerable<MetadataReference> AssemblyReferencesFrom(IEnumerable<AssemblyReference> references)
        {
            // Each reference is loaded from its file as an assembly image with its extern aliases,
            // or none when Aliases is null; ToList makes the loading happen here, once.
            return references.Select((@ref) => MetadataReference.CreateFromFile(@ref.AssemblyPath, new MetadataReferenceProperties(MetadataImageKind.Assembly, @ref.Aliases?.ToImmutableArray() ?? ImmutableArray<string>.Empty)))
                .ToList();
        }

        /// <summary>
        /// Yields the rewrite steps in a fixed order, each only when its configuration section has
        /// entries, so an empty configuration gives an empty pipeline.
        /// </summary>
        private IEnumerable<UpdaterASTVisitorBase> BuildPipeline(CSharpUpdaterContext updateContext)
        {
            if (Configuration.MoveToNamespace.Any())
                yield return new NamespaceChanger(updateContext);
            if (Configuration.MethodRetargets.Any())
                yield return new MethodRetargeter(updateContext);
            if (Configuration.MemberReferencesToReplace.Any())
                yield return new MemberReferenceReplacer(updateContext);
            if (Configuration.TypesToReplace.Any())
                yield return new TypeReferenceReplacer(updateContext);
            if (Configuration.PropertiesToReplace.Any())
                yield return new DeprecatedGetComponentPropertyShortcutUpdater(updateContext);

            if (Configuration.StringBasedMethodsToReplace.Any())
                yield return new StringBasedAddComponentReplacer(updateContext);

            if (Configuration.MemberReferencesToRemove.Any())
                yield return new MemberReferenceRemover(updateContext);

            if (Configuration.MethodSignatureChanges.Any())
                yield return new MethodSignatureChanger(updateContext);
        }
    }
}
