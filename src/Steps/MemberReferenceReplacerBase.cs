/*
 * Rewrites references to members named in replacement configs while walking a C# syntax tree. Each
 * generic or identifier name outside a using directive is first filtered by name through the
 * subclass, then resolved semantically, and the subclass picks at most one config for the resolved
 * member. Renames, including method-to-property and property-to-method changes, are handled here,
 * along with any using directive they require and any object-initializer entry that would clash.
 * All other cases go to the subclass through ApplyNonTrivialReplacement. Edits are queued on
 * UpdateCollector rather than applied to the tree, and RequiresAnotherPass asks for a further
 * round.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;

using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// T is the concrete config type; the three abstract hooks at the end decide which configs
    /// apply and how non-rename cases are rewritten.
    /// </summary>
    internal abstract class MemberReferenceReplacerBase<T> : UpdaterASTVisitorBase where T : MemberReferenceReplacementConfig
    {
        public MemberReferenceReplacerBase(CSharpUpdaterContext context) : base(context)
        {
        }

        public override void VisitGenericName(GenericNameSyntax node)
        {
            // The base visit runs first, so names nested inside this one, such as type arguments,
            // are queued before the outer name.
            base.VisitGenericName(node);
            ReplaceIfRequired(node);
        }

        public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            base.VisitIdentifierName(node);

            // Names inside a using directive are namespace or alias parts, so they are never
            // rewritten here.
            if (node.FirstAncestorOrSelf<UsingDirectiveSyntax>() is not null)
                return;

            ReplaceIfRequired(node);
        }

        private void ReplaceIfRequired(SimpleNameSyntax node)
        {
            // The cheap name-only filter runs before any semantic lookup; ToList makes the
            // subclass sequence enumerate only once.
            var candidates = CandidateConfigurationsMatchingMemberName(node.Identifier.Text).ToList();

            if (!candidates.Any())
                return;

            SymbolInfo resolved = SymbolInfoFor(node);

            // Names that do not resolve to a single symbol (unresolved or ambiguous) are left
            // unchanged.
            if (resolved.Symbol is null)
                return;

            var resolvedMethodSpec = resolved.Symbol.AsMemberReferenceSpec();

            if (resolvedMethodSpec is null)
                return;

            T replacement = ConfigFor(candidates, resolvedMethodSpec);

            if (replacement is null)
                return;

            // When the rename path handles the node, the subclass hook is skipped.
            if (ApplySimpleNameReplacement(node, resolved.Symbol, replacement))
                return;

            ApplyNonTrivialReplacement(node, resolved, replacement);
        }

        private bool ApplySimpleNameReplacement(SimpleNameSyntax nodeToReplace, ISymbol member, MemberReferenceReplacementConfig replacement)
        {
            if (!IsSimpleNameReplacement(member, replacement, out var namespaceToImport))
                return false;

            // Combined with OR so that a request made earlier in the pass is not cleared.
            RequiresAnotherPass |= replacement.ForceUpdateRound;

            // If the new name already appears in the same object initializer, the old assignment
            // is commented out instead of renamed, yet the method still reports the node as
            // handled.
            if (!CommentedOutClashingNamedExpression(nodeToReplace, replacement.Target.MemberName))
            {
                var replacementRange = ReplacementRangeForSimpleReplacement(nodeToReplace, member, replacement, out var parameterText);
                UpdateCollector.Replace(replacementRange, ReplacementFor(member, replacement, parameterText));
                InsertUsingNamespaceIfRequired(nodeToReplace, namespaceToImport);
            }

            return true;
        }

        private void InsertUsingNamespaceIfRequired(SimpleNameSyntax nodeToReplace, string namespaceToImport)
        {
            // Usings acts as a per-file set, so each namespace is inserted at most once however
            // many references need it.
            if (string.IsNullOrWhiteSpace(namespaceToImport))
                return;

            if (Usings.Contains(namespaceToImport))
                return;

            Usings.Add(namespaceToImport);

            // Insertion point, in order of preference: after the last top-level using, after the
            // trailing trivia of the last preprocessor directive, or at the start of the file.
            var lastUsingEndPosition = GetLastUsingStatementEndPosition(nodeToReplace);

            if (!lastUsingEndPosition)
            {
                var lastDirective = nodeToReplace.SyntaxTree.GetRoot().GetLastDirective();

                if (lastDirective is not null)
                    lastUsingEndPosition = lastDirective.GetTrailingTrivia().Last().GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
                else
                    lastUsingEndPosition = nodeToReplace.SyntaxTree.GetRoot().GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();
            }

            UpdateCollector.Insert(lastUsingEndPosition, "using " + namespaceToImport + ";");
        }

        private static SourcePosition GetLastUsingStatementEndPosition(SimpleNameSyntax nodeToReplace)
        {
            // Only direct children of the root are checked, so usings declared inside a namespace
            // block are not found here.
            var lastUsing = nodeToReplace.SyntaxTree.GetRoot().ChildNodes().LastOrDefault(node => node.IsKind(SyntaxKind.UsingDirective));

            var lastUsingEndPosition = SourcePosition.Invalid;

            if (lastUsing is not null)
                lastUsingEndPosition = lastUsing.GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();

            return lastUsingEndPosition;
        }

        private SourceRange ReplacementRangeForSimpleReplacement(SimpleNameSyntax nodeToReplace, ISymbol member, MemberReferenceReplacementConfig replacement, out string parameterText)
        {
            parameterText = null;

            // For a generic name only the identifier is replaced, so in Foo<int> the range covers
            // Foo and the <int> type arguments stay in place.
            var nameSpan = nodeToReplace is GenericNameSyntax ? nodeToReplace.Identifier.GetLocation().GetLineSpan() : nodeToReplace.GetLocation().GetLineSpan();
            var start = nodeToReplace.GetLocation().GetLineSpan().StartLinePosition.AsSourcePosition();
            var end = nameSpan.EndLinePosition.AsSourcePositionOffsetedByOne();

            if (IsMethodBeingReplacedWithProperty(member, replacement))
            {
                var invocationExpression = nodeToReplace.FirstAncestorOrSelf<InvocationExpressionSyntax>();
                if (invocationExpression is not null)
                {
                    // When a call becomes a property, the range is stretched to include the
                    // argument list, so GetX() turns into X. Only the first argument's text is
                    // kept, and another pass is forced regardless of ForceUpdateRound.
                    end = invocationExpression.ArgumentList.GetLocation().GetLineSpan().EndLinePosition.AsSourcePositionOffsetedByOne();
                    if (invocationExpression.ArgumentList.Arguments.Any())
                    {
                        parameterText = invocationExpression.ArgumentList.Arguments.First().Expression.GetText().ToString();
                        RequiresAnotherPass = true;
                    }
                }
            }

            return new SourceRange(start, end);
        }

        private static bool IsMethodBeingReplacedWithProperty(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
            => originalMember.Kind == SymbolKind.Method && !replacement.Target.IsMethod;

        private bool IsSimpleNameReplacement(ISymbol member, MemberReferenceReplacementConfig replacement,
            out string namespaceToImport)
        {
            namespaceToImport = null;
            // A rename is simple if the config says so, or if the name changes and the member's
            // containing type is the target type or a subtype of it.
            if (replacement.IsSimpleNameReplacement() || ( member.Name != replacement.Target.MemberName && member.ContainingType.IsSameOrSubTypeOf(replacement.Target.DeclaringType)))
                return true;

            if (IsReplacingInstanceMethodWithExtension(member, replacement))
            {
                // An extension-method target needs its declaring namespace imported, unless that
                // namespace is already in Usings.
                namespaceToImport = Usings.Any(u => u == replacement.Target.DeclaringType.Namespace) ? null : replacement.Target.DeclaringType.Namespace;
                return true;
            }

            if (IsReplacingExtensionMethodWithInstance(member, replacement))
                return true;

            // Last case: the source type itself is being replaced by the member target's type.
            // SingleOrDefault throws if more than one type config matches the source.
            var typeToReplace = Configuration.TypesToReplace.SingleOrDefault(t => replacement.Source.DeclaringType.Matches(t.Source));
            return typeToReplace is not null && replacement.Target.DeclaringType.Matches(typeToReplace.Target);
        }

        protected bool IsReplacingInstanceMethodWithExtension(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
        {
            if (originalMember.IsStatic)
                return false;

            // ResolveMethod returns null for non-method targets, so a property target never counts
            // as an extension.
            var resolvedReplacementTarget = ResolveMethod(replacement.Target);
            return resolvedReplacementTarget?.IsExtensionMethod == true;
        }

        protected bool IsReplacingExtensionMethodWithInstance(ISymbol originalMember, MemberReferenceReplacementConfig replacement)
        {
            if (originalMember is not IMethodSymbol method || !method.IsExtensionMethod)
                return false;

            var resolvedReplacementTarget = ResolveMethod(replacement.Target);
            return resolvedReplacementTarget is not null && !resolvedReplacementTarget.IsStatic;
        }

        private IMethodSymbol ResolveMethod(MemberReferenceSpec methodSpec)
        {
            if (!methodSpec.IsMethod)
                return null;

            // If the declaring type cannot be found, a warning is logged and null is returned,
            // which makes both extension checks false.
            var type = Compilation.FindTypeDeclarationByName(methodSpec.DeclaringType.QualifiedName, UpdaterContext.Listener);

            if (type is not null)
                return type.FindMethod(candidate => SignatureMatches(candidate, methodSpec));

            UpdaterContext.Listener.Log(LogLevel.Warning, "Fail to resolve target of replacement ({0}) because type {1} could not be resolved.", methodSpec, methodSpec.DeclaringType.FullyQualifiedName);
            return null;
        }

        /// <summary>
        /// Compares the name, the parameter count and each parameter type in order; return type and
        /// generic arity are not checked.
        /// </summary>
        private bool SignatureMatches(IMethodSymbol candidate, MemberReferenceSpec toBeMatched)
        {
            var candidateParameters = candidate.Parameters;

            if (candidate.Name != toBeMatched.MemberName)
                return false;

            if (candidateParameters.Length != toBeMatched.ParameterTypes.Count())
                return false;

            for (var i = 0; i < candidateParameters.Length; i++)
                if (!toBeMatched.ParameterTypes.ElementAt(i).Matches(candidateParameters[i].Type.AsTypeReferenceSpec()))
                    return false;

            return true;
        }

        private bool CommentedOutClashingNamedExpression(SimpleNameSyntax namedExpression, string replacement)
        {
            if (namedExpression is null)
                return false;

            // Only the nearest enclosing initializer is considered.
            var parentInitializerExpression = namedExpression.Ancestors().OfType<InitializerExpressionSyntax>().FirstOrDefault();

            if (parentInitializerExpression is null)
                return false;

            var rangeToCommentOut = RangeToCommentOutDueToClashingNameInObjectInitializer(parentInitializerExpression.Expressions.OfType<AssignmentExpressionSyntax>(), namedExpression, replacement);

            if (!rangeToCommentOut.IsValid)
                return false;

            UpdateCollector.Insert(rangeToCommentOut.Start, "/*");
            UpdateCollector.Insert(rangeToCommentOut.End, "*/");

            UpdaterContext.Listener.Log(LogLevel.Warning, "warning: Expression '{0}' in '{1}' has been commented out due to member '{2}' being replaced with '{3}'.",  namedExpression, namedExpression.GetLocation().GetMappedLineSpan().Path, namedExpression.Identifier, replacement);

            return true;
        }

        private SourceRange RangeToCommentOutDueToClashingNameInObjectInitializer(IEnumerable<AssignmentExpressionSyntax> elements, SimpleNameSyntax nodeToReplace, string replacementName)
        {
            var assignmentExpression = elements.SingleOrDefault(ae => IdentifierEquals(ae, nodeToReplace));

            var hasReplacementName = elements.Any(ae => IdentifierEquals(ae, replacementName));

            // Nothing is commented out unless the initializer both assigns the visited name and
            // already assigns the replacement name.
            if (!hasReplacementName || assignmentExpression is null)
                return SourceRange.InvalidRange;

            var originalExpressionParentLineSpan = assignmentExpression.GetLocation().GetLineSpan();
            SourceRange range;

            // The first entry is commented out together with the comma that follows it, e.g. "Old
            // = 1,". Later entries include the comma before them, e.g. ", Old = 1". Either way the
            // remaining list stays valid.
            if (assignmentExpression == elements.First())
            {
                var start = assignmentExpression.GetLocation().GetLineSpan().StartLinePosition;
                var end = assignmentExpression.Parent.DescendantTokens().Where(t => t.IsKind(SyntaxKind.CommaToken))
                    .First().GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();

                range = new SourceRange(start.AsSourcePositionOffsetedByOne(), end);
            }
            else
            {
                // The comma chosen is the last one that starts before the assignment, which is the
                // separator immediately in front of it.
                var start = assignmentExpression.Parent.DescendantTokens().Where(t => t.IsKind(SyntaxKind.CommaToken) && t.GetLocation().GetLineSpan().StartLinePosition < originalExpressionParentLineSpan.StartLinePosition).Last().GetLocation().GetLineSpan().EndLinePosition;
                var end = assignmentExpression.GetLocation().GetLineSpan().EndLinePosition.AsSourcePosition();
                range = new SourceRange(start.AsSourcePositionOffsetedByOne(), end);
            }
            return range;
        }

        private bool IdentifierEquals(AssignmentExpressionSyntax ae, string identifier)
        {
            if (ae.Left is not IdentifierNameSyntax identifierName)
                return false;

            // ValueText drops a verbatim @ prefix, so @value and value compare equal.
            return identifierName.Identifier.ValueText == identifier;
        }

        private bool IdentifierEquals(AssignmentExpressionSyntax ae, SimpleNameSyntax nodeToReplace)
        {
            if (ae.Left is not IdentifierNameSyntax identifierName)
                return false;

            // Token equality matches only the assignment whose left side is the very token being
            // visited, not other occurrences of the same name.
            return identifierName.Identifier == nodeToReplace.Identifier;
        }

        /// <summary>
        /// Builds the new text: a property becoming a method gains "()", so X turns into GetX(). A
        /// wildcard target keeps the original member name.
        /// </summary>
        private string ReplacementFor(ISymbol original, MemberReferenceReplacementConfig replacement, string parameterText)
        {
            var methodBeingReplacedByProperty = original.Kind == SymbolKind.Method && !replacement.Target.IsMethod;
            var propertyBeingReplacedByMethod = original.Kind == SymbolKind.Property && replacement.Target.IsMethod;
            // A method with parameters becoming a property is rewritten as a setter assignment,
            // e.g. SetX(5) to X = 5.
            var methodWithParametersBeingReplacedBySetter = methodBeingReplacedByProperty && replacement.Source.ParameterTypes.Any();

            string suffix = string.Empty;

            if (propertyBeingReplacedByMethod)
                suffix = "()";
            else if (methodWithParametersBeingReplacedBySetter)
                suffix = " = " + parameterText;

            return ( replacement.Target.IsWildcard() ? original.Name : replacement.Target.MemberName ) + suffix;
        }

        /// <summary>
        /// Picks the single config that applies to the resolved member, or null to leave the
        /// reference unchanged.
        /// </summary>
        protected abstract T ConfigFor(IEnumerable<T> candidates, MemberReferenceSpec member);
        /// <summary>
        /// Cheap pre-filter by simple name, called before any symbol resolution.
        /// </summary>
        protected abstract IEnumerable<T> CandidateConfigurationsMatchingMemberName(string name);
        /// <summary>
        /// Called only when the rename path in IsSimpleNameReplacement rejected the case.
        /// </summary>
        protected abstract void ApplyNonTrivialReplacement(SimpleNameSyntax node, SymbolInfo resolved, T replacement);
    }
}
