/*
 * Rewrites references to configured members into references to their replacements, plugging into
 * MemberReferenceReplacerBase through three overrides: name-based candidate lookup, choosing the
 * matching entry, and the edit for non-trivial cases. The edit replaces either the name with its
 * qualifier, or the whole call when a called method or event becomes a non-method. The replacement
 * text is the target's declaring type, qualified as needed, plus the target member name. A
 * one-argument call replaced by a non-method also gets an assignment of that argument.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    class MemberReferenceReplacer : MemberReferenceReplacerBase<MemberReferenceReplacementConfig>
    {
        public MemberReferenceReplacer(CSharpUpdaterContext context) : base(context)
        {
        }

        protected override MemberReferenceReplacementConfig ConfigFor(IEnumerable<MemberReferenceReplacementConfig> candidates, MemberReferenceSpec member)
        {
            return candidates.FindMatch(member);
        }

        protected override IEnumerable<MemberReferenceReplacementConfig> CandidateConfigurationsMatchingMemberName(string name)
        {
            var nameHashcode = name.GetHashCode();
            // Hash equality is only a first filter, with ConfigFor deciding the real match; the
            // query is lazy and runs again on each enumeration.
            return Configuration.MemberReferencesToReplace.Where(mrr => mrr.Source.MemberName.GetHashCode() == nameHashcode);
        }


        protected override void ApplyNonTrivialReplacement(SimpleNameSyntax node, SymbolInfo resolved, MemberReferenceReplacementConfig config)
        {
            var replacementRange = ReplacementRangeFor(resolved.Symbol, node, config, out var parameterText);
            var semanticModel = GetSemanticModel(node.SyntaxTree);

            var nameToReplaceWith = ReplacementFullyQualifiedNameFor(resolved.Symbol, config, semanticModel, parameterText);
            UpdateCollector.Replace(replacementRange, nameToReplaceWith);
            // Another round is requested when the entry forces one or whenever an argument was
            // carried into the replacement text.
            RequiresAnotherPass |= config.ForceUpdateRound || parameterText != null;
        }

        static SourceRange ReplacementRangeFor(ISymbol resolved, SimpleNameSyntax nodeToReplace, MemberReferenceReplacementConfig replacement, out string parameterText)
        {
            parameterText = null;
            // A call to a method or event turned into a property or event reference replaces the
            // whole invocation, not just the name; a reference that is not called is renamed below.
            var invocation = nodeToReplace.Ancestors(true).OfType<InvocationExpressionSyntax>().FirstOrDefault();
            // Comparing last tokens makes sure the name is the called expression itself, not a
            // name inside the arguments of an enclosing call.
            if ((resolved.Kind == SymbolKind.Method || resolved.Kind == SymbolKind.Event) && !replacement.Target.IsMethod
                && invocation?.Expression.GetLastToken() == nodeToReplace.GetLastToken())
            {
                if (invocation.ArgumentList.Arguments.Any())
                {
                    // Single throws if the call has more than one argument.
                    parameterText = invocation.ArgumentList.Arguments.Single().Expression.ToString();
                }
                // `obj.SetSize(5)` mapped to a property `Size` on `Ns.T` thus becomes `Ns.T.Size =
                // 5`, with qualification depending on the usings in scope.
                return invocation.AsSourceRange();
            }

            // Starting at a member access parent also replaces the qualifier, so `obj.Old` is
            // replaced as a whole.
            var toInclude = nodeToReplace.Parent is MemberAccessExpressionSyntax ? nodeToReplace.Parent : nodeToReplace;
            // For a generic name the span ends at the identifier, so `Old<int>()` keeps its
            // `<int>()`.
            var positionToReplace = nodeToReplace is GenericNameSyntax ? nodeToReplace.Identifier.GetLocation().GetLineSpan() : nodeToReplace.GetLocation().GetLineSpan();

            var start = toInclude.GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();
            var end = positionToReplace.EndLinePosition.AsSourcePositionOffsetedByOne();

            return new SourceRange(start, end);
        }

        private string ReplacementFullyQualifiedNameFor(ISymbol resolved, MemberReferenceReplacementConfig replacement, SemanticModel semanticModel, string parameterText)
        {
            // NonWildcardOrDefault falls back to the resolved symbol's name, so a wildcard target
            // keeps the old member name.
            var memberName = replacement.Target.MemberName.NonWildcardOrDefault(resolved.Name);
            // The captured argument becomes an assignment only when a method source maps to a
            // non-method target and the text isn't empty.
            var assignment = replacement.Source.IsMethod && !replacement.Target.IsMethod && !string.IsNullOrEmpty(parameterText) ? $" = {parameterText}" : string.Empty;

            return 
                $"{replacement.Target.DeclaringType.TypeQualifiedName.ILToSourceCodeName().QualifyAsRequired(replacement.Target.DeclaringType.DeclaredNamespace, Usings, semanticModel, false)}." +
                $"{memberName}" +
                $"{assignment}";
        }
    }
}
