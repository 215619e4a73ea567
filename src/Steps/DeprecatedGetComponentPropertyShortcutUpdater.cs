/*
 * Rewrites references to configured properties into a GetComponent<T>() call. For each identifier,
 * configuration entries with the same member name are found first, then the semantic model must
 * resolve it to a property whose declaring type, name and access type match exactly one entry. The
 * matched span is replaced in the collector with the call text, using the type name qualified as
 * needed, and another pass is requested.
 */
using System;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using APIUpdater.Framework.Configuration;
using System.Linq;
using APIUpdater.Framework.Core.Replacements;

namespace CSharpUpdater.Steps
{
    internal class DeprecatedGetComponentPropertyShortcutUpdater : UpdaterASTVisitorBase
    {
        public DeprecatedGetComponentPropertyShortcutUpdater(CSharpUpdaterContext updaterContext) : base(updaterContext)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);
            ReplacePropertyReferenceIfRequired(node, node);
        }

        private void ReplacePropertyReferenceIfRequired(IdentifierNameSyntax thingThatShouldResolveToProperty,
            SyntaxNode expressionToReplace)
        {
            // Comparing name hash codes is a cheap prefilter; the exact semantic match is checked
            // further down.
            var hashcode = thingThatShouldResolveToProperty.Identifier.Text.GetHashCode();
            var candidates = Configuration.PropertiesToReplace
                .Where(pr => pr.Source.MemberName.GetHashCode() == hashcode);

            if (!candidates.Any())
                return;

            var sourceTree = thingThatShouldResolveToProperty.SyntaxTree;
            var sm = GetSemanticModel(sourceTree);
            var symbolInfo = sm.GetSymbolInfo(thingThatShouldResolveToProperty);
            if (symbolInfo.Symbol?.Kind != SymbolKind.Property)
                return;

            // this ensures we do not accidentally localify and replace a match with a similarly named member or type
            var declaredType = GetTypeOf(sm, thingThatShouldResolveToProperty);
            var fullyQualifiedMemberType =
                symbolInfo.Symbol.ContainingType.AsTypeReferenceSpec();
            var memberName = symbolInfo.Symbol.Name;
            var accessedViaType = declaredType.AsTypeReferenceSpec();
            var memberSpec = new MemberReferenceSpec(fullyQualifiedMemberType, memberName, accessedViaType);

            // SingleOrDefault throws if more than one candidate matches the same member.
            var replacement = candidates.SingleOrDefault(candidate => candidate.Source.Matches(memberSpec));
            if (replacement == null)
                return;

            // reason for '.Namespace.Name' syntax:
            // avoid code such as Rigidbody.Rigidbody -> HighLevelPhysics.BodyBase.BodyBase and just use the short name
            var typeName = replacement.PropertyType.QualifyAsRequired(symbolInfo.Symbol.ContainingNamespace.Name,
                Usings, sm);
            var expressionInOriginalCode = expressionToReplace.GetLocation().GetLineSpan();
            // Roslyn positions are 0-based, so one is added to both parts of the start.
            var start = new SourcePosition(expressionInOriginalCode.StartLinePosition.Line + 1,
                expressionInOriginalCode.StartLinePosition.Character + 1);
            var end = new SourcePosition(expressionInOriginalCode.EndLinePosition.Line + 1,
                expressionInOriginalCode.EndLinePosition.Character);

            UpdateCollector.Replace(new(start, end), $"GetComponent<{typeName}>()");

            RequiresAnotherPass = true;
        }

        /// <summary>
        /// For an array-typed expression the element type is used as the access type, so "T[]" is
        /// matched as "T".
        /// </summary>
        private ITypeSymbol GetTypeOf(SemanticModel sm, SyntaxNode node)
        {
            var typeInfo = sm.GetTypeInfo(node);
            if (typeInfo.Type is IArrayTypeSymbol arraySymbol)
                return arraySymbol.ElementType;
            return typeInfo.Type!;
        }
    }
}
