/*
 * Deletes one matched method call, with the edit chosen by the kind of the call's target
 * expression. A target with nothing to evaluate, such as a plain name or a namespace-qualified
 * type, is deleted together with the call. A computed target, such as a call, cast, object
 * creation or element access, is kept: only the member and call are deleted, and `var <temp> = `
 * is inserted before the target. With arguments, the deleted span ends at the argument list,
 * leaving it to MemberReferenceRemover's expansion; without them it also covers `()`.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core.Replacements;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// A CSharpSyntaxVisitor, not a walker, so Accept runs exactly one Visit method for the
    /// target's own kind; kinds without an override here, such as literals or `this`, reach the
    /// default visit and get no edit.
    /// </summary>
    class MemberReferenceRemoverVisitor : CSharpSyntaxVisitor
    {
        /// <summary>
        /// Start of the whole reference being removed; it begins the span deleted for plain targets
        /// and gives the position used to name the temporary.
        /// </summary>
        ExpressionSyntax  m_WholeExpressionStart;
        InvocationExpressionSyntax m_InvocationToRemove;
        SyntaxToken m_Identifier;

        /// <summary>
        /// Where deletion starts when the target is kept: the member name, or the
        /// conditional-access operator.
        /// </summary>
        LinePosition m_StartOfMemberToRemove;
        
        SemanticModel m_SemanticModel;

        IUpdateCollector<object> m_UpdateCollector;

        public MemberReferenceRemoverVisitor(ExpressionSyntax wholeExpressionStart, LinePosition startOfMemberToRemove, SyntaxToken identifier, InvocationExpressionSyntax invocationToRemove, IUpdateCollector<object> updateCollector, SemanticModel semanticModel)
        {
            m_StartOfMemberToRemove = startOfMemberToRemove;
			m_WholeExpressionStart = wholeExpressionStart;
            m_UpdateCollector = updateCollector;
			m_Identifier = identifier;
            m_InvocationToRemove = invocationToRemove;
            m_SemanticModel = semanticModel;
        }

    	public override void VisitIdentifierName(IdentifierNameSyntax node)
        {
            // A plain variable or type name has nothing worth evaluating, so everything from the
            // expression's start through the call goes; LinePosition lines are zero-based, hence
            // the added one.
            var end = InvocationExpressionEndLocationFor();
            m_UpdateCollector.Remove(new SourceRange(m_WholeExpressionStart.AsSourcePosition(), new SourcePosition(end.Line + 1, end.Character)));
		}

    	public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // A target that binds to no symbol gets no edit from this visitor.
            var expressionMember = m_SemanticModel.GetSymbolInfo(node.Expression);
            if (expressionMember.Symbol == null)
            {
                return;
            }
            // In `Ns.Type.M()` the qualifier is a namespace, so the reference is deleted like a
            // plain name; `obj.Prop.M()` falls through and keeps `obj.Prop`.
            if (expressionMember.Symbol.Kind == SymbolKind.Namespace)
            {
                var end = InvocationExpressionEndLocationFor();
                m_UpdateCollector.Remove(new SourceRange(m_WholeExpressionStart.AsSourcePosition(), new SourcePosition(end.Line + 1, end.Character)));

                return;
            }

		    RemoveAndAssignTargetExpression(node);
    	}

    	public override void VisitObjectCreationExpression(ObjectCreationExpressionSyntax node)
        {
		    RemoveAndAssignTargetExpression(node);
        }

		public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitCastExpression(CastExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }

        public override void VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
        {
            // For "x!.M()" the "!" adds no evaluation, so the operand decides how the target is
            // handled; an increment or decrement is kept for its side effect.
            if (node.Kind() == SyntaxKind.SuppressNullableWarningExpression)
            {
                node.Operand.Accept(this);
            }
            else
            {
                RemoveAndAssignTargetExpression(node);
            }
        }

        public override void VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            // The base visit makes no edit; the target is kept only when its access ends in a
            // call.
            base.VisitConditionalAccessExpression(node);
            if (node.WhenNotNull is InvocationExpressionSyntax)
            {
                RemoveAndAssignTargetExpression(node);
            }
        }

        public override void VisitElementAccessExpression(ElementAccessExpressionSyntax node)
        {
            RemoveAndAssignTargetExpression(node);
        }
 
        
        private void RemoveAndAssignTargetExpression(ExpressionSyntax toBeRemoved)
        {
            var start = m_StartOfMemberToRemove;
            var end = InvocationExpressionEndLocationFor(out var parentInvocationHasParams);

            // With arguments, the span stops at the list start, and `; ` separates the temporary
            // from the argument declarations that replace the list.
            var separator = parentInvocationHasParams ? "; " : string.Empty;

            SourceRange range = new SourceRange(
                    start.Line + 1, start.Character,
                    end.Line + 1,end.Character
                    );

            m_UpdateCollector.Replace(range, separator);

            //This will replace `obj.Method()` with `temp = obj;`, to preserve NRE's ` 
            var info = m_WholeExpressionStart.GetLocation().GetLineSpan().StartLinePosition;
			// The temporary's name uses the method name with the whole expression's start, so it
			// differs from argument names, which use argument positions.
			var assignTempVariable = UniqueNameProvider.Instance.MakeName(m_Identifier.ValueText, info.Line, info.Character);
			m_UpdateCollector.Insert(toBeRemoved.AsSourcePosition(), $"var {assignTempVariable} = ");
        }

        private LinePosition InvocationExpressionEndLocationFor()
        {
            return InvocationExpressionEndLocationFor(out _);
        }

        private LinePosition InvocationExpressionEndLocationFor(out bool parentInvocationHasParams)
        {
            parentInvocationHasParams = m_InvocationToRemove.ArgumentList.Arguments.Any();
            var argumentList = m_InvocationToRemove.ArgumentList.GetLocation().GetLineSpan();
            // Without arguments the span runs through `)`, so `()` disappears; with arguments it
            // stops at the list start, whose `(` the argument expansion rewrites.
            return  parentInvocationHasParams ? argumentList.StartLinePosition : argumentList.EndLinePosition;
        }
    }
}
