/*
 * Rewrites calls to methods whose configured signature change removes arguments, and reports
 * methods of such changes used as delegates, which it cannot rewrite. For each invocation,
 * ConfiguredUpdateFor narrows the configured changes by text, resolves the called symbol and picks
 * the matching change. ProcessInvocation then stores the invocation and a removal start index in
 * instance properties, wraps a braceless statement in a block, and passes each listed argument
 * index to RemoveArgument. An argument is deleted if it is a literal or variable read, commented
 * out inside member declarations or ?: and ?? expressions, and otherwise moved ahead of the
 * enclosing statement as a new local. All edits are queued on UpdateCollector as position-based
 * inserts, removals and moves.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    internal class MethodSignatureChanger : UpdaterASTVisitorBase
    {
        public MethodSignatureChanger(CSharpUpdaterContext context) : base(context)
        {

        }

        /// <summary>
        /// Set by ProcessInvocation from Utils.StartIndexForSequentialArgumentsRemoval for the
        /// current call; HasNoSeparatorLeftToRemove compares an index-0 removal against it.
        /// </summary>
        private int RemovingAllArgsStartingAt { get; set; }

        /// <summary>
        /// The invocation currently being rewritten; the separator-range helpers read its argument
        /// list, so it has to be assigned before any RemoveArgument call.
        /// </summary>
        private InvocationExpressionSyntax Invocation { get; set; }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            // Children are visited first, so calls nested inside this call's arguments queue their
            // edits before this one does.
            base.VisitInvocationExpression(node);

            var config = ConfiguredUpdateFor(node.Expression, out var resolvedMethod);
            if (config == null)
                return;

            ProcessInvocation(node, resolvedMethod.Name, config.Removals);
            // The flag is only ever turned on here, never cleared, so one matched change with
            // ForceUpdateRound is enough to request another pass.
            RequiresAnotherPass |= config.ForceUpdateRound;
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            base.VisitMemberAccessExpression(node);
            // A member access that is the callee of an invocation is handled by
            // VisitInvocationExpression; only other uses, such as a method group passed or
            // assigned as a delegate, reach the error below.
            if (node.Parent.IsKind(SyntaxKind.InvocationExpression))
                return;

            var config = ConfiguredUpdateFor(node, out var resolvedMethod);
            if (config == null)
                return;

            UpdaterContext.Listener.Log(LogLevel.Error, "{0}: delegates/function pointers to method '{1}' cannot be automatically updated (signature change). Please, fix this manually.", node.PathAndLocation(), resolvedMethod);
        }

        private MethodSignatureChangeConfig ConfiguredUpdateFor(ExpressionSyntax expression, out IMethodSymbol resolvedMethod)
        {
            // A plain substring test on the expression text is a cheap prefilter before the
            // semantic lookup; for obj.Foo(x) the text "obj.Foo" keeps any change whose member
            // name is Foo or any substring of it.
            var expressionAsString = expression.ToString();
            var configuredMethods = Configuration.MethodSignatureChanges.Where(msc => expressionAsString.Contains(msc.Source.MemberName));

            // Assigned before the early returns so the out parameter is set on every path; it is
            // only meaningful when a config is returned.
            resolvedMethod = default(IMethodSymbol);
            if (!configuredMethods.Any())
                return null;
            var symbolInfo = SymbolInfoFor(expression);
            var symbol = symbolInfo.Symbol;
            if (symbol == null || symbol.Kind != SymbolKind.Method)
                return null;

            resolvedMethod = (IMethodSymbol)symbolInfo.Symbol;
            var candidate = symbolInfo.Symbol.AsMemberReferenceSpec();
            // SingleOrDefault throws InvalidOperationException when two narrowed changes both
            // match the resolved method, rather than picking one.
            return configuredMethods.SingleOrDefault(signatureChange => signatureChange.Source.Matches(candidate));
        }

        private void ProcessInvocation(InvocationExpressionSyntax invocation, string methodName,
            IReadOnlyList<int> removals)
        {
            // Both properties are per-invocation state read by the removal helpers and are
            // overwritten by the next matched call.
            RemovingAllArgsStartingAt = Utils.StartIndexForSequentialArgumentsRemoval(invocation.ArgumentList.Arguments.Count, removals);
            Invocation = invocation;

            // Runs before any removal so that text hoisted to the start of the enclosing statement
            // stays within that statement's own scope, for example inside the body of a braceless
            // if.
            WrapStatementsInBlockIfNeeded(invocation.Expression);

            // Nearest construct, including the invocation itself, that decides where hoisted
            // arguments go; the final true lets the search climb out of structured trivia.
            var ancestor = invocation.FirstAncestorOrSelf<SyntaxNode>(
                x =>
                {
                    var kind = x.Kind();
                    return
                        kind == SyntaxKind.ReturnStatement ||
                        kind == SyntaxKind.ExpressionStatement ||
                        kind == SyntaxKind.IfStatement ||
                        kind == SyntaxKind.YieldReturnStatement ||
                        kind == SyntaxKind.ForEachStatement ||
                        kind == SyntaxKind.SwitchStatement ||
                        kind == SyntaxKind.ConditionalExpression ||
                        kind == SyntaxKind.CoalesceExpression ||
                        kind == SyntaxKind.LocalDeclarationStatement ||
                        kind == SyntaxKind.PropertyDeclaration ||
                        kind == SyntaxKind.MethodDeclaration ||
                        kind == SyntaxKind.ConstructorDeclaration ||
                        kind == SyntaxKind.DestructorDeclaration;
                },
                true);

            var kindDeclaration = ancestor.Kind();
            // Inside a member declaration with no statement around the call, or an operand of ?:
            // or ??, there is no statement to put a declaration before, or the argument runs only
            // conditionally, so possibly side-effecting arguments are commented out instead.
            var originalPositionMatters = kindDeclaration == SyntaxKind.PropertyDeclaration ||
                                          kindDeclaration == SyntaxKind.MethodDeclaration ||
                                          kindDeclaration == SyntaxKind.ConstructorDeclaration ||
                                          kindDeclaration == SyntaxKind.DestructorDeclaration ||
                                          kindDeclaration == SyntaxKind.CoalesceExpression ||
                                          kindDeclaration == SyntaxKind.ConditionalExpression;

            // Starts at -1 so that a removal at index 0 counts as adjacent and deletes from the
            // argument itself rather than from a preceding separator.
            var lastRemovedIndex = -1;
            // Every hoisted argument of this call is moved to this same position, the start of the
            // ancestor found above.
            var insertLocation = ancestor.AsSourceRange().Start;
            foreach (var index in removals)
            {
                RemoveArgument(insertLocation, invocation.ArgumentList, lastRemovedIndex, index, methodName, originalPositionMatters);
                lastRemovedIndex = index;
            }
        }

        private void WrapStatementsInBlockIfNeeded(SyntaxNode statementToWrap)
        {
            // Climbs from the callee to the nearest statement of the listed kinds; if there is
            // none, as in an expression-bodied member, nothing is wrapped.
            while (statementToWrap != null && (
                !statementToWrap.IsKind(SyntaxKind.ExpressionStatement) &&
                !statementToWrap.IsKind(SyntaxKind.LocalDeclarationStatement) &&
                !statementToWrap.IsKind(SyntaxKind.IfStatement) &&
                !statementToWrap.IsKind(SyntaxKind.ReturnStatement) &&
                !statementToWrap.IsKind(SyntaxKind.ForEachStatement) &&
                !statementToWrap.IsKind(SyntaxKind.SwitchStatement) &&
                !statementToWrap.IsKind(SyntaxKind.YieldReturnStatement)))
                statementToWrap = statementToWrap.Parent;

            if (statementToWrap == null)
                return;

            // A statement directly in a block or switch section can take a preceding declaration
            // as it is; anything else, such as the embedded statement of a braceless if, else or
            // loop, gets braces.
            if (statementToWrap.Parent.IsKind(SyntaxKind.Block) || statementToWrap.Parent.IsKind(SyntaxKind.SwitchSection))
                return;

            var statementRange = statementToWrap.AsSourceRange();
            UpdateCollector.Insert(new SourcePosition(statementRange.Start.Line, statementRange.Start.Column - 1), " {", null, null);
            UpdateCollector.Insert(new SourcePosition(statementRange.End.Line, statementRange.End.Column + 1), " }", null, null);
        }

        private void RemoveArgument(SourcePosition insertLocation, ArgumentListSyntax arguments, int lastRemovedIndex, int argIndexToRemove, string baseName, bool commentOutParamsWithPossibleSideEffect)
        {
            // ElementAt throws for an index at or beyond the argument count, so each configured
            // removal must name an argument present in this call.
            var toBeRemoved = arguments.Arguments.ElementAt(argIndexToRemove);
            // Literals and plain variable reads are dropped outright because evaluating them has
            // no effect.
            if (HasNoSideEffect(toBeRemoved))
            {
                RemoveSideEffectFreeArgument(lastRemovedIndex, argIndexToRemove, toBeRemoved, arguments);
                return;
            }

            if (commentOutParamsWithPossibleSideEffect)
            {
                CommentOutArgument(toBeRemoved, arguments, argIndexToRemove);
                return;
            }

            RemoveArgumentKeepingPossibleSideEffects(toBeRemoved, arguments.Arguments.Count, argIndexToRemove, baseName, insertLocation);
        }

        private void CommentOutArgument(ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments, int toBeRemovedIndex)
        {
            // The child tokens of an argument list are the open parenthesis followed by the
            // separators, so token i for i ≥ 1 is the comma before argument i; a first argument
            // starts the comment at its own text instead of at the parenthesis.
            var startRange = toBeRemoved == arguments.Arguments.First() ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens().ElementAt(toBeRemovedIndex).AsSourceRange().Start;
            var endRange = toBeRemoved.AsSourceRange().End;
            // For the first of several arguments the comment reaches to just before the next
            // argument and takes the trailing comma with it, so f(a(), b) keeps only b as a live
            // argument.
            if (toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last())
            {
                var startNext = arguments.Arguments.ElementAt(toBeRemovedIndex + 1).AsSourcePosition();
                endRange = new SourcePosition(startNext.Line, startNext.Column - 1);
            }
            else
                endRange = new SourcePosition(endRange.Line, endRange.Column + 1);
            UpdateCollector.Insert(startRange, "/*APIUpdater: ", null, null);
            UpdateCollector.Insert(endRange, "*/", null, null);
        }

        private void RemoveSideEffectFreeArgument(int lastRemovedIndex, int toBeRemovedIndex, ArgumentSyntax toBeRemoved, ArgumentListSyntax arguments)
        {
            // Example: removing index 2 from f(a, b, c) with nothing removed before starts at
            // token 2, the comma before c, and ends at c, deleting ", c"; removing index 0 starts
            // at a itself, since -1 + 1 == 0.
            var startRange = lastRemovedIndex + 1 == toBeRemovedIndex ? toBeRemoved.AsSourceRange().Start : arguments.ChildTokens().ElementAt(toBeRemovedIndex).AsSourceRange().Start;
            var endRange = toBeRemoved.AsSourceRange().End;
            if (toBeRemoved == arguments.Arguments.First() && toBeRemoved != arguments.Arguments.Last())
            {
                var startNext = arguments.Arguments.ElementAt(toBeRemovedIndex + 1).AsSourcePosition();
                endRange = new SourcePosition(startNext.Line, startNext.Column - 1);
            }
            UpdateCollector.Remove(new SourceRange(startRange, endRange), null, null);
        }

        private void RemoveArgumentKeepingPossibleSideEffects(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove, string name, SourcePosition position)
        {
            // The span is widened by one column and moved non-inclusively, and the two inserts at
            // its bounds wrap the moved text as var <name> = <argument>; ahead of the enclosing
            // statement, so the argument is still evaluated.
            var sourceRange = argToRemove.GetLocation().GetLineSpan().AsSourceRange();
            sourceRange = new SourceRange(sourceRange.Start, new SourcePosition(sourceRange.End.Line, sourceRange.End.Column + 1));
            // The method name and the argument's start line and column are passed to MakeName as
            // the basis for the new local's name.
            var newName = UniqueNameProvider.Instance.MakeName(name, sourceRange.Start.Line, sourceRange.Start.Column);
            var moveUpdate = UpdateCollector.Move(sourceRange, position, null, null);
            moveUpdate.InclusiveRange = false;
            UpdateCollector.Insert(sourceRange.Start, "var " + newName + " = ", null, null);
            UpdateCollector.Insert(sourceRange.End, "; ", null, null);
            // The argument text itself is moved away, so only the separator next to it is deleted
            // here.
            RemoveArgumentSeparator(argToRemove, argumentCount, argIndexToRemove);
        }

        private void RemoveArgumentSeparator(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
        {
            if (HasNoSeparatorLeftToRemove(argumentCount, argIndexToRemove))
                return;

            var extraSourceToCleanup = ExtraSourceCodeRangeToCleanup(argToRemove, argumentCount, argIndexToRemove);
            UpdateCollector.Remove(extraSourceToCleanup, null, null);
        }

        private bool HasNoSeparatorLeftToRemove(int argumentCount, int index)
        {
            // A lone argument has no separator; at index 0 none is removed either when that index
            // equals the start index computed in ProcessInvocation.
            return (argumentCount == 1 || ((index == RemovingAllArgsStartingAt) && index == 0));
        }

        private SourceRange ExtraSourceCodeRangeToCleanup(ArgumentSyntax argToRemove, int argumentCount, int argIndexToRemove)
        {
            // For a later argument the comma before it is removed; for the first, the comma after
            // it up to the next argument's start, or to the argument's own end when there is no
            // next argument.
            if (argIndexToRemove > 0)
                return RangeFromPreviousParameterTo(argToRemove, argIndexToRemove);
            var end = argIndexToRemove + 1 < argumentCount
                ? Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove + 1).GetLocation().GetLineSpan()
                    .StartLinePosition.AsSourcePositionOffsetedByOne()
                : Invocation.ArgumentList.Arguments.ElementAt(argIndexToRemove).GetLocation().GetLineSpan()
                  .EndLinePosition.AsSourcePositionOffsetedByOne();
            return new SourceRange(Invocation.ArgumentList
                .ChildTokens()
                .ElementAt(argIndexToRemove + 1).AsSourceRange().Start, end);
        }

        private SourceRange RangeFromPreviousParameterTo(ArgumentSyntax argToRemove, int index)
        {
            // Token i is the comma before argument i, so the range runs from that comma to just
            // before the argument text.
            var start = Invocation.ArgumentList
                .ChildTokens()
                .ElementAt(index).AsSourceRange().Start;

            var toBeRemoved = argToRemove.AsSourcePosition();
            var end = new SourcePosition(toBeRemoved.Line, toBeRemoved.Column - 1);
            return new SourceRange(start, end);
        }

        private bool HasNoSideEffect(ArgumentSyntax argument)
        {
            // Only literals and names bound to a field, parameter or local count as free of side
            // effects; property reads, calls and unresolved expressions are treated as possibly
            // having them.
            if (argument.Expression is LiteralExpressionSyntax)
                return true;
            var symbolInfo = SymbolInfoFor(argument.Expression);
            return symbolInfo.Symbol != null &&
                   (symbolInfo.Symbol.Kind == SymbolKind.Field ||
                   symbolInfo.Symbol.Kind == SymbolKind.Parameter ||
                   symbolInfo.Symbol.Kind == SymbolKind.Local);
        }
    }
}
