/*
 * Decides whether an expression that Roslyn could not resolve touches a member whose Obsolete
 * attribute marks it as upgradable. In that case the missing symbol is explained and need not be
 * logged. The static entry point builds a fresh visitor for each query, and the visitor returns
 * true as soon as any checked symbol carries such an attribute. Invocations and member accesses
 * descend into their left side, while identifiers climb to their parent expression. The shared
 * seen set stops this up-and-down walk from looping, because AlreadyVisited records each node the
 * first time it is entered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    /// <summary>
    /// When Roslyn fails to resolve a symbol, Roslyn returns no info. 
    /// This class aims to explain when the symbol was not resolved because it was already updated (ex. obsolete). 
    /// When this class is not there, those were reported as resolution failures.
    /// </summary>
    class RoslynResolutionFailureHelper : CSharpSyntaxVisitor<bool>
    {
        readonly SemanticModel _semanticModel;
        /// <summary>
        /// Holds every node already entered in this query; it starts empty because each query gets
        /// a new instance.
        /// </summary>
        private readonly ISet<ExpressionSyntax> seen;

        private RoslynResolutionFailureHelper(SemanticModel semanticModel)
        {
            _semanticModel = semanticModel;
            seen = new HashSet<ExpressionSyntax>();
        }

        public static bool HasReferencesToObsoleteMembers(ExpressionSyntax node, CSharpUpdaterContext context,
            SemanticModel semanticModel)
        {
            return node.Accept(new RoslynResolutionFailureHelper(semanticModel));
        }

        /// <summary>
        /// Checks the invoked expression, such as a.B in a.B(), and then descends into it so that
        /// chains like a.B().C() are examined link by link.
        /// </summary>
        public override bool VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            if (AlreadyVisited(node))
                return false;

            return IsMemberMarkedAsObsolete(node.Expression)
                   || node.Expression.Accept(this); // can be chained
        }

        public override bool VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            if (AlreadyVisited(node))
                return false;
            
            // Type.Member
            if (IsMemberMarkedAsObsolete(node.Expression))
                return true;
            
            // object.Member
            if (IsMemberMarkedAsObsolete(node.Name))
                return true;

            return node.Expression.Accept(this);
        }

        /// <summary>
        /// For x?.Name the binding has no left side of its own, so the check moves to the parent
        /// expression.
        /// </summary>
        public override bool VisitMemberBindingExpression(MemberBindingExpressionSyntax node)
        {
            return ((ExpressionSyntax) node.Parent).Accept(this);
        }

        /// <summary>
        /// Only the two immediate parts are checked; neither side is descended into.
        /// </summary>
        public override bool VisitConditionalAccessExpression(ConditionalAccessExpressionSyntax node)
        {
            return IsMemberMarkedAsObsolete(node.Expression) || IsMemberMarkedAsObsolete(node.WhenNotNull);
        }

        public override bool VisitIdentifierName(IdentifierNameSyntax node)
        {
            // A var identifier is counted as explained, so its resolution failures are never
            // reported.
            if (node.IsVar)
                return true;
            
            if (AlreadyVisited(node))
                return false;
            
            // check the parent
            if (!seen.Contains(node.Parent)) // check if left is a member access expr
            {
                var result = VisitParentAsExpression(node);
                if (result.HasValue)
                    return result.Value;
            }

            return IsMemberMarkedAsObsolete(node);
        }

        /// <summary>
        /// Returns null when the parent is not an expression, for example an argument, and the
        /// caller then falls back to the identifier's own symbol.
        /// </summary>
        bool? VisitParentAsExpression(IdentifierNameSyntax node)
        {
            if (node.Parent is ExpressionSyntax exp)
                return exp.Accept(this);

            return null;
        }

        /// <summary>
        /// An unresolved expression, one with only candidate symbols, yields no Symbol and counts
        /// as not obsolete.
        /// </summary>
        bool IsMemberMarkedAsObsolete(SyntaxNode expression)
        {
            var si = _semanticModel.GetSymbolInfo(expression);
            if (si.Symbol == null)
            {
                return false; // cant access symbol...
            }
            return ContainsAttribute<ObsoleteAttribute>(si.Symbol.GetAttributes());
        }

        /// <summary>
        /// An attribute matches when its class display name equals T's full name, for example
        /// System.ObsoleteAttribute. It must also be built with exactly two constructor arguments,
        /// and its first argument, the message, must contain the upgradable marker text.
        /// </summary>
        private static bool ContainsAttribute<T>(IEnumerable<AttributeData> attributes)
        {
            var type = typeof(T);

            return attributes.Any(attr =>
                attr.AttributeClass.ToDisplayString() == type.FullName // actual obsolete attr
                && attr.ConstructorArguments.Length == 2 // has to define a signature
                && attr.ConstructorArguments[0].Value.ToString().Contains("(UnityUpgradable)") // did not manage to upgrade
            );
        }

        /// <summary>
        /// Returns false on the first call for a node and records it; any later call for the same
        /// node returns true.
        /// </summary>
        private bool AlreadyVisited(ExpressionSyntax expression)
        {
            if (seen.Contains(expression))
            {
                return true;
            }
            else
            {
                seen.Add(expression);
                return false;
            }
        }
    }
}
