/*
 * Retargets calls by swapping the receiver with one argument and renaming the method, so x.Foo(y)
 * with ArgumentToReplace 0 and target Bar becomes y.Bar(x).
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    internal class MethodRetargeter : MemberReferenceReplacerBase<MethodRetargetConfig>
    {
        public MethodRetargeter(CSharpUpdaterContext context) : base(context) { }

        protected override void ApplyNonTrivialReplacement(SimpleNameSyntax nodeToReplace, SymbolInfo resolved, MethodRetargetConfig replacement)
        {
            // Only the shape receiver.Name(args) is handled; anything else is logged and left
            // unchanged.
            if (nodeToReplace.Parent.Parent is not InvocationExpressionSyntax invocationExpression || invocationExpression.Expression is not MemberAccessExpressionSyntax memberAccess)
            {
                LoggingService.LogInvalidExpressionInMethodRetargeting(UpdaterContext.Listener, nodeToReplace.Parent.ToString(), nodeToReplace.PathAndLocation(), replacement.ToString());
                return;
            }

            // ElementAt throws if ArgumentToReplace is not a valid argument index.
            var argumentToMove = invocationExpression.ArgumentList.Arguments.ElementAt(replacement.ArgumentToReplace);
            var receiverRange = memberAccess.Expression.GetLocation().GetLineSpan().AsSourceRange();

            // The two moves swap the receiver and the argument text; the rename is queued
            // separately on the name.
            UpdateCollector.Move(receiverRange, argumentToMove.AsSourceRange().Start);
            UpdateCollector.Move(argumentToMove.AsSourceRange(), receiverRange.Start);
            UpdateCollector.Replace(nodeToReplace.AsSourceRange(), replacement.Target.MemberName);
            RequiresAnotherPass |= replacement.ForceUpdateRound;
        }

        protected override MethodRetargetConfig ConfigFor(IEnumerable<MethodRetargetConfig> candidates, MemberReferenceSpec member)
        {
            // SingleOrDefault throws if more than one candidate matches the member.
            return candidates.SingleOrDefault(candidate => candidate.Source.Matches(member));
        }

        protected override IEnumerable<MethodRetargetConfig> CandidateConfigurationsMatchingMemberName(string name)
        {
            // Candidates are selected by equal string hash codes; ConfigFor then applies the full
            // Source match.
            int nameHashCode = name.GetHashCode();

            return Configuration.MethodRetargets.Where(mr => mr.Source.MemberName.GetHashCode() == nameHashCode);
        }
    }
}
