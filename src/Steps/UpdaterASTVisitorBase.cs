/*
 * Serves as the shared base for the updater's syntax walkers, giving them the context's
 * configuration, collector and compilation. It also collects the names of using directives as they
 * are reached. Symbol lookups go through one cached semantic model. The reporting variant logs
 * unresolved names at Info level unless they belong to nameof or are explained by an obsolete
 * upgradable member. Because usings are added only when the walk reaches them, a node sees just
 * the usings that precede it.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// Base of every AST visitor, encapsulate access to properties exposed by the Context, 
    /// as well as accumulations like the using directives in the source file.
    /// </summary>
    class UpdaterASTVisitorBase : CSharpSyntaxWalker
    {
        private const string Nameof = "nameof";

        /// <summary>
        /// SyntaxWalkerDepth.Node walks nodes only, not tokens or trivia.
        /// </summary>
        internal UpdaterASTVisitorBase(CSharpUpdaterContext context)
            : base(SyntaxWalkerDepth.Node)
        {
            Usings = new HashSet<string>();
            UpdaterContext = context;
        }

        public override void VisitUsingDirective(UsingDirectiveSyntax node)
        {
            base.VisitUsingDirective(node);
            // Stores the name as written, for example System.Linq; for an alias using it stores
            // the aliased name, not the alias.
            Usings.Add(node.Name.ToString());
        }

        /// <summary>
        /// Set by subclasses when an applied config needs another update round; read after the
        /// walk.
        /// </summary>
        public bool RequiresAnotherPass;
        protected CSharpUpdaterContext UpdaterContext;

        protected HashSet<string> Usings { get; private set; }

        protected ConfigurationProvider Configuration => UpdaterContext.Configuration;

        protected IUpdateCollector<object> UpdateCollector => UpdaterContext.Collector;

        protected CSharpCompilation Compilation => UpdaterContext.Compilation;

        private SemanticModel _semanticModel;

        /// <summary>
        /// Same lookup as SymbolInfoFor but never logs a failure.
        /// </summary>
        protected SymbolInfo TypeSymbolInfoFor(ExpressionSyntax expression)
        {
            return SymbolInfoFor(expression, false);
        }

        protected SymbolInfo SymbolInfoFor(ExpressionSyntax expression)
        {
            return SymbolInfoFor(expression, true);
        }

        private SymbolInfo SymbolInfoFor(ExpressionSyntax expression, bool reportFailuresIfNotAMember)
        {
            SymbolInfo si = GetSemanticModel(expression.SyntaxTree).GetSymbolInfo(expression);
            if (reportFailuresIfNotAMember)
                ReportIfResolutionFailed(si, expression);
            return si;
        }

        /// <summary>
        /// The model is built for the first tree passed and returned for every later call, even
        /// with another tree, so each instance must walk a single tree.
        /// </summary>
        protected SemanticModel GetSemanticModel(SyntaxTree syntaxTree)
        {
            if (_semanticModel == null)
            {
                _semanticModel = Compilation.GetSemanticModel(syntaxTree, ignoreAccessibility:false);
            }

            return _semanticModel;
        }


        /// <summary>
        /// Only identifiers, alias-qualified names and qualified names are reported. Overload
        /// resolution failures and inaccessible symbols count as resolved.
        /// </summary>
        private void ReportIfResolutionFailed(SymbolInfo symbolInfo, ExpressionSyntax expression)
        {
            // only report failed resolution on these entity kinds
            if (!(expression.IsKind(SyntaxKind.IdentifierName) || // properties, types, fields
                expression.IsKind(SyntaxKind.AliasQualifiedName) || // alias qualified names, x::y
                expression.IsKind(SyntaxKind.QualifiedName)))
                return;
                
            // Symbol was properly resolved, do not report failure
            if (symbolInfo.Symbol != null || symbolInfo.CandidateReason == CandidateReason.OverloadResolutionFailure || symbolInfo.CandidateReason == CandidateReason.Inaccessible)
                return;
            
            // don't report on nameof expressions
            if (expression.IsKind(SyntaxKind.IdentifierName) && 
                             expression.Parent.IsKind(SyntaxKind.InvocationExpression))
            {
                if (((IdentifierNameSyntax) expression).Identifier.ValueText == Nameof)
                {
                    return;
                }
            }
            
            // don't report on nameof invocations
            var invocationAncestor = expression.FirstAncestorOrSelf<InvocationExpressionSyntax>();
            if (invocationAncestor != null && invocationAncestor.ArgumentList.Contains(expression)
                                           && invocationAncestor.Expression.IsKind(SyntaxKind.IdentifierName))
            {
                if (((IdentifierNameSyntax) invocationAncestor.Expression).Identifier.ValueText == Nameof)
                {
                    return;
                }
            }

            // to expose any remaining pitfalls in roslyn's errors like unresolved reference to obsolete symbols, report as info
            if (!RoslynResolutionFailureHelper.HasReferencesToObsoleteMembers(expression, UpdaterContext, _semanticModel))
            {
                UpdaterContext.Listener.Log(LogLevel.Info,
                    "Failed to resolve '{0}' expression : {1}. This may cause expected updates to not be applied.", expression, expression.PathAndLocation());
            }
        }
    }
}
