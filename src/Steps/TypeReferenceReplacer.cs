/*
 * Rewrites references to configured types during a syntax walk, recording text replacements in the
 * shared collector. Identifiers, qualified names, generic names and attributes are each matched
 * against Configuration.TypesToReplace. A cheap hash comparison of the simple name picks
 * candidates, and Source.Matches confirms them against the resolved symbol. Matching non-generic
 * references get the target name, qualified as needed against the usings collected so far. Generic
 * references only have their identifier token swapped. Any applied config that asks for another
 * round sets RequiresAnotherPass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// When traversed, looks for matching <see cref="TypeReferenceSpec"/>s to be updated.
    /// </summary>
    class TypeReferenceReplacer : UpdaterASTVisitorBase
    {
        /// <summary>
        /// Conventional suffix of attribute class names, which C# lets sources omit.
        /// </summary>
        private const string Attribute = "Attribute";

        public TypeReferenceReplacer(CSharpUpdaterContext context) : base(context)
        {
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);
            if (node.IsVar)
            {
                return;
            }

            // Equal hash codes do not prove equal names; the candidates are only a prefilter, and
            // Source.Matches decides later.
            var identifierHashCode = node.Identifier.Text.GetHashCode();
            var candidates = Configuration.TypesToReplace.Where(tr => tr.Source.EntityName.GetHashCode() == identifierHashCode).ToList();
            if (!candidates.Any()) return;

            // An identifier bound to a using alias names the alias rather than the type, so it is
            // left unchanged.
            if (GetSemanticModel(node.SyntaxTree).GetAliasInfo(node) != null)
            {
                return;
            }
            
            ReplaceIfTypeReferencesMatches(node, candidates);
        }

        /// <summary>
        /// For A.B, the candidates come from the right part B, but the whole qualified node is
        /// resolved and replaced.
        /// </summary>
        public override void VisitQualifiedName(QualifiedNameSyntax node)
        {
            base.VisitQualifiedName(node);
            ReplaceIfTypeReferencesMatches(node, node.Right);
        }

        public override void VisitGenericName(GenericNameSyntax node)
        {
            base.VisitGenericName(node);
            ReplaceIfTypeReferencesMatches(node, node);
        }

        /// <summary>
        /// The symbol behind an attribute name is the attribute's constructor. Anything unresolved
        /// or not a method falls back to the normal walk. Once a replacement is recorded, the
        /// attribute's children are not walked by this visitor.
        /// </summary>
        public override void VisitAttribute(AttributeSyntax node)
        {
            var semanticModel = GetSemanticModel(node.SyntaxTree);
            var symbolInfo = semanticModel.GetSymbolInfo(node.Name);
            var attrMethodSymbol = symbolInfo.Symbol;
            if (attrMethodSymbol == null || attrMethodSymbol.Kind != SymbolKind.Method)
            {
                base.VisitAttribute(node);
                return;
            }
            var attrCtor = (IMethodSymbol)attrMethodSymbol;
            // Attribute candidates are compared by exact simple name of the attribute class, not
            // by hash.
            var candidates = Configuration
                .TypesToReplace
                .Where(candidate =>
                    candidate.Source.EntityName == attrCtor.ReceiverType.Name);

            if (!candidates.Any())
            {
                base.VisitAttribute(node);
                return;
            }

            var attributeType = attrCtor.ReceiverType.AsTypeReferenceSpec();
            // SingleOrDefault throws if more than one configured source matches the same attribute
            // type.
            var attrNameReplacement =
                candidates.SingleOrDefault(candidate => candidate.Source.Matches(attributeType));
            if (attrNameReplacement == null)
            {
                base.VisitAttribute(node);
                return;
            }
                       
            // Keeps the suffix style the source used, so [Old] stays short and [OldAttribute]
            // stays long.
            var replacement = WithMatchingAttributeShortName(attrNameReplacement.Target.EntityName, node.Name.ToFullString());
            var range = node.Name.AsSourceRange();
            var replacementText = StringExtensions.QualifyAsRequired(replacement.ILToSourceCodeName(), attrNameReplacement.Target.DeclaredNamespace, Usings, semanticModel,
                node.Ancestors().Any(a => a.IsKind(SyntaxKind.UsingDirective)));
            UpdateCollector.Replace(range, replacementText);
            RequiresAnotherPass |= attrNameReplacement.ForceUpdateRound;
        }

        /// <summary>
        /// Worked cases: target FooAttribute with original Bar gives Foo; target Foo with original
        /// BarAttribute gives FooAttribute; target FooAttribute with original BarAttribute gives
        /// FooAttribute unchanged.
        /// </summary>
        private string WithMatchingAttributeShortName(string replacementAttributeTypeName, string originalName)
        {
            var pointsToAttribute = replacementAttributeTypeName.EndsWith(Attribute);
            if (originalName.EndsWith(Attribute))
            {
                return replacementAttributeTypeName + (pointsToAttribute ? String.Empty : Attribute);
            }

            if (pointsToAttribute)
            {
                return replacementAttributeTypeName.Substring(0, replacementAttributeTypeName.Length - Attribute.Length);
            }

            return replacementAttributeTypeName;
        }

        private void ReplaceIfTypeReferencesMatches(SyntaxNode node, SimpleNameSyntax toBeFound)
        {
            var identifierHashCode = toBeFound.Identifier.Text.GetHashCode();
            var candidates = Configuration.TypesToReplace.Where(tr => tr.Source.EntityName.GetHashCode() == identifierHashCode);
            ReplaceIfTypeReferencesMatches(node, candidates);
        }

        /// <summary>
        /// A node that resolves to something other than a named type, such as a method or property
        /// sharing the name, is skipped.
        /// </summary>
        void ReplaceIfTypeReferencesMatches(SyntaxNode node, IEnumerable<TypeReferenceUpdateConfig> candidates)
        {
            var semanticModel = GetSemanticModel(node.SyntaxTree);
            var symbolInfo = semanticModel.GetSymbolInfo(node);
            if (symbolInfo.Symbol != null && symbolInfo.Symbol.Kind != SymbolKind.NamedType)
            {
                return;
            }

            // When the type sits inside a member access whose left side is a namespace or the
            // type's containing type, the whole access becomes the replaced node. For example,
            // Ns.Old is replaced as a unit, so the target's namespace can be applied too.
            if (node.Parent is MemberAccessExpressionSyntax memberAccess)
            {
                var outerSymbol = semanticModel.GetSymbolInfo(memberAccess.Expression);                
                if (outerSymbol.Symbol != null)
                {
                    if (outerSymbol.Symbol.Kind == SymbolKind.Namespace || IsNestedTypeOf(symbolInfo, outerSymbol))
                    {
                        // if the type is fully qualified with a namespace or is a nested type, set the type's node to the whole qualified expression for a later namespace update
                        node = memberAccess;
                    }
                }
            }
            
            var typeSpec = symbolInfo.Symbol.AsTypeReferenceSpec();
            // SingleOrDefault throws if two configs match the same type.
            var replacementConfig = candidates.SingleOrDefault(candidate => candidate.Source.Matches(typeSpec));
            if (replacementConfig == null)
            {
                return;
            }
            
            var replacement = replacementConfig.Target.TypeQualifiedName;
            var range = node.AsSourceRange();
            // For a generic type only the identifier token is replaced, using the bare EntityName,
            // so the type argument list stays as written. For example, Ns.Old<int> becomes
            // Ns.New<int> with Ns untouched.
            if (symbolInfo.Symbol is INamedTypeSymbol namedType && namedType.IsGenericType)
            {
                // Only the right part of a qualified generic name, or the name of a widened member
                // access, holds the identifier; the qualifier is kept.
                var genericNode = node.IsKind(SyntaxKind.QualifiedName) ? ((QualifiedNameSyntax) node).Right : node is MemberAccessExpressionSyntax widened ? widened.Name : node;
                range = (genericNode switch
                    {
                        (IdentifierNameSyntax s) => s.Identifier,
                        (GenericNameSyntax s) => s.Identifier,
                        _ => throw new ArgumentOutOfRangeException($"Unexpected node type {genericNode.Kind()}"),
                    }).AsSourceRange();
                replacement = replacementConfig.Target.EntityName;
            }
            else
            {
                // Inside a using directive, names are qualified differently because usings do not
                // apply there.
                bool withinUsingDirective = node.Ancestors()
                    .Any(a => a.IsKind(SyntaxKind.UsingDirective));
                replacement = replacement.ILToSourceCodeName().QualifyAsRequired(replacementConfig.Target.DeclaredNamespace, Usings, semanticModel, withinUsingDirective);
            }

            UpdateCollector.Replace(range, replacement);
            RequiresAnotherPass |= replacementConfig.ForceUpdateRound;
        }

        /// <summary>
        /// True only when the inner symbol's containing type is the very symbol the outer
        /// expression resolved to.
        /// </summary>
        private static bool IsNestedTypeOf(SymbolInfo inner, SymbolInfo outer)
        {
            return inner.Symbol?.ContainingType != null && 
                   inner.Symbol.ContainingType.Equals(outer.Symbol, SymbolEqualityComparer.Default);
        }
    }
}
