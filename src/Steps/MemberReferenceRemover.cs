/*
 * Removes calls to configured methods while keeping what they evaluate. A call is checked against
 * the removal list in three forms: a bare name from a `using static` type, `x.M(...)`, or
 * `x?.M(...)`. On a match, its arguments become `var` declarations, and
 * MemberReferenceRemoverVisitor deletes the member reference, either dropping the target or
 * keeping it in a declaration of its own. All edits are queued in the shared UpdateCollector as
 * text changes rather than tree rewrites. RequiresAnotherPass asks for another round when a
 * matched entry demands it.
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
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Steps
{
    class MemberReferenceRemover : UpdaterASTVisitorBase
    {
        public MemberReferenceRemover(CSharpUpdaterContext context) : base(context)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // Children are visited first, so calls nested inside the target or the arguments are
            // handled too.
            base.VisitInvocationExpression(node);

            // Only bare-name calls need this check; `x.M()` calls arrive through
            // VisitMemberAccessExpression instead.
            if (!IsMethodDeclaredInStaticallyImportedType(node))
                return;

            // For a static-import call the identifier is both target and name, so the visitor
            // deletes from the start of the call itself.
            ReplaceIfRequired(node, node.Expression, node.Expression.FirstAncestorOrSelf<SimpleNameSyntax>(), node, node.Expression.GetLocation().GetLineSpan().StartLinePosition);
        }

    	public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    	{
    		base.VisitMemberAccessExpression(node);
    		// node.Parent is cast to an invocation, so an uninvoked method group or a member
    		// access nested in another one, as `a.M` in `a.M.N()`, gets null and is skipped by
    		// ReplaceIfRequired.
    		ReplaceIfRequired(node, node.Expression, node.Name, node.Parent as InvocationExpressionSyntax, node.Name.GetLocation().GetLineSpan().StartLinePosition);
    	}


    	public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            base.VisitConditionalAccessExpression(node);

            var invocation = node.WhenNotNull as InvocationExpressionSyntax;
            if (invocation == null)
                return;

            var memberBinding = invocation.Expression as MemberBindingExpressionSyntax;
            if (memberBinding == null)
                return;

            // Removal for `x?.M()` starts at the end of the `?` token rather than at the member
            // name.
            var end = node.OperatorToken.GetLocation().GetLineSpan().EndLinePosition;
            ReplaceIfRequired(node, node.Expression, memberBinding.Name, invocation, end);
        }

        private bool IsMethodDeclaredInStaticallyImportedType(InvocationExpressionSyntax node)
        {
            // A generic call such as `M<T>()` has a GenericName here, not an IdentifierName, so it
            // returns false.
            if (!node.Expression.IsKind(SyntaxKind.IdentifierName))
                return false;

            var invoked = SymbolInfoFor(node);
            if (invoked.Symbol == null)
                return false;

            if (invoked.Symbol.IsStatic)
            {
                // Only usings at the compilation-unit root are checked, and the `using static`
                // name must be written exactly as the containing type's display string; an alias
                // or a using inside a namespace declaration won't match.
                return node.SyntaxTree
                    .GetCompilationUnitRoot()
                    .Usings
                    .Any(u => u.StaticKeyword.IsKind(SyntaxKind.StaticKeyword) &&
                              u.Name.ToString() == invoked.Symbol.ContainingSymbol.ToDisplayString());
            }

            return false;
        }

        private void ReplaceIfRequired(ExpressionSyntax node, ExpressionSyntax target, SimpleNameSyntax name, InvocationExpressionSyntax invocation, LinePosition startOfMemberToRemove)
        {
            if (invocation == null)
                return;

            var hashcode = name.Identifier.Text.GetHashCode();
            // Equal hash codes are only a cheap first filter; Source.Matches below makes the real
            // comparison.
            MemberReferenceRemoverConfig[] memberReferencesToRemove = Configuration.MemberReferencesToRemove.Where(candidate => candidate.Source.MemberName.GetHashCode() == hashcode).ToArray();
            if (!memberReferencesToRemove.Any())
                return;

            var member = SymbolInfoFor(name);
            if (member.Symbol == null || member.Symbol.Kind != SymbolKind.Method)
                return;

            var memberReferenceSpec = member.Symbol.AsMemberReferenceSpec();
            // SingleOrDefault throws if more than one configured entry matches the same method.
            var removeAction = memberReferencesToRemove.SingleOrDefault(candidate => candidate.Source.Matches(memberReferenceSpec));

            if (removeAction == null)
                return;

            // For `obj.M(a, b);` the two steps together yield `var <n1> = a; var <n2> = b;`, the
            // statement's own semicolon closing the last declaration.
            ExpandArgumentsAsNeeded(memberReferenceSpec.MemberName, invocation);
            RemoveMemberReferenceAndKeepTargetExpressionIfRequired(target, node, name.Identifier, invocation, startOfMemberToRemove);
            // The flag is only ever raised here, never cleared.
            RequiresAnotherPass |= removeAction.ForceUpdateRound;
        }

        private void RemoveMemberReferenceAndKeepTargetExpressionIfRequired(ExpressionSyntax target, ExpressionSyntax start, SyntaxToken identifier, InvocationExpressionSyntax invocationToRemove, LinePosition startOfMemberToRemove)
        {
            // The visitor dispatches on the target's node kind to decide whether the target goes
            // with the call or is kept in a temporary.
            target.Accept(new MemberReferenceRemoverVisitor(start,
            	startOfMemberToRemove,

                identifier, 
                invocationToRemove,
                UpdateCollector,
                GetSemanticModel(start.SyntaxTree)));
        }

        private void ExpandArgumentsAsNeeded(string methodName, InvocationExpressionSyntax invocation)
        {
            if (invocation.ArgumentList.Arguments.Count == 0)
                return;

            WrapStatementsInBlockIfNeeded(invocation);
            AddArgumentsTo(invocation.ArgumentList, methodName);
        }

        /// <summary>
        /// Expansion turns one statement into several, so an unbraced statement such as the body of
        /// an `if` needs braces to keep all the new declarations under it.
        /// </summary>
        void WrapStatementsInBlockIfNeeded(SyntaxNode invocation)
        {
            var statement = (ExpressionStatementSyntax)invocation.FirstAncestorOrSelf<SyntaxNode>(node => node.IsKind(SyntaxKind.ExpressionStatement));
            if (statement.Parent.IsKind(SyntaxKind.Block))
                return;

            var range = statement.AsSourceRange();
            UpdateCollector.Insert(range.Start, "{");
            UpdateCollector.Insert(new SourcePosition(range.End.Line, range.End.Column + 1), "}");
        }

        private void AddArgumentsTo(ArgumentListSyntax argumentList, string namePrefix)
        {
            // The first child of an argument list is the `(` token, so precedingToken is set
            // before any argument is reached.
            SyntaxNodeOrToken precedingToken = null;
            foreach (var child in argumentList.ChildNodesAndTokens())
            {
                if (child.IsToken)
                {
                    precedingToken = child;
                    continue;
                }

                var start = child.GetLocation().GetLineSpan().StartLinePosition;
                // Names combine the method name with the argument's line and column, so each
                // argument gets its own variable.
                var variableName = UniqueNameProvider.Instance.MakeName(namePrefix, start.Line, start.Character);
                // A comma becomes a statement boundary, the `(` only the first declaration: `(a,
                // b)` turns into `var <n1> = a; var <n2> = b)`.
                if (precedingToken.IsKind(SyntaxKind.CommaToken))
                    UpdateCollector.Replace(precedingToken.GetLocation().GetLineSpan().AsSourceRange(), $"; var {variableName} = ");
                else
                    UpdateCollector.Replace(precedingToken.GetLocation().GetLineSpan().AsSourceRange(), $"var {variableName} = ");
            }


            // Removing `)` lets the statement's own semicolon end the last declaration; an empty
            // list never gets here because ExpandArgumentsAsNeeded returns first.
            var end = argumentList.GetLastToken();
            UpdateCollector.Remove(end.AsSourceRange());
        }
    }
}
