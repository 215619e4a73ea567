/*
 * Decides, from syntax shape and the semantic model, whether an expression could refer to a type
 * that the updater may need to rewrite. Each override returns a three-way result, and composite
 * nodes such as member access, invocation and parentheses recurse into their parts. Node kinds
 * with no override get the visitor's default, the first enum member `NoPossibleTypeReference`. The
 * public entry point answers yes only for `PotentialCandidate`. `IdentifierComparer` treats two
 * qualified names as equal when their rightmost identifiers have the same text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Steps;

internal class IdentifierComparer : IEqualityComparer<QualifiedNameSyntax>
{
    public static IdentifierComparer Instance = new();

    private IdentifierComparer()
    {
    }

    /// <summary>
    /// Only the last segment is compared, so `A.B.Foo` and `C.Foo` count as equal while their
    /// qualifiers are ignored.
    /// </summary>
    public bool Equals(QualifiedNameSyntax x, QualifiedNameSyntax y)
    {
        return x.Right.Identifier.Text == y.Right.Identifier.Text;
    }

    public int GetHashCode(QualifiedNameSyntax obj)
    {
        // Hashes the same rightmost text that `Equals` compares, so equal names always share a
        // hash.
        return obj.Right.Identifier.Text.GetHashCode();
    }
}

internal class CandidateExpressionEvaluator : CSharpSyntaxVisitor<CandidateExpressionEvaluator.ValidationResult>
{
    /// <summary>
    /// `PotentialReferenceAsGenericArgument` is an intermediate result used by member access, and
    /// the public check treats it as no.
    /// </summary>
    internal enum ValidationResult
    {
        NoPossibleTypeReference, PotentialCandidate, PotentialReferenceAsGenericArgument
    }

    private readonly SemanticModel _semanticModel;

    public static bool HasPotentialTypeReferenceToUpdate(ExpressionSyntax expression, SemanticModel semanticModel)
    {
        var visitor = new CandidateExpressionEvaluator(semanticModel);
        return expression.Accept(visitor) == ValidationResult.PotentialCandidate;
    }

    private CandidateExpressionEvaluator(SemanticModel semanticModel)
    {
        _semanticModel = semanticModel;
    }

    public override ValidationResult VisitIdentifierName(IdentifierNameSyntax node)
    {
        var si = _semanticModel.GetSymbolInfo(node);
        // When binding fails or is ambiguous, the first candidate symbol stands in for the bound
        // symbol.
        var symbol = si.Symbol ?? si.CandidateSymbols.FirstOrDefault();

        // A name that cannot be resolved at all might be a type that has been removed or renamed,
        // so it is kept as a candidate.
        if (symbol == null)
            return ValidationResult.PotentialCandidate;

        if (symbol.Kind is SymbolKind.ErrorType or SymbolKind.Namespace or SymbolKind.NamedType)
        {
            return ValidationResult.PotentialCandidate;
        }

        return ValidationResult.NoPossibleTypeReference;
    }

    public override ValidationResult VisitGenericName(GenericNameSyntax node)
    {
        // A generic name such as `GetComponent<Foo>` carries type arguments, but on its own it
        // only marks a candidate for the enclosing member access.
        return ValidationResult.PotentialReferenceAsGenericArgument;
    }

    public override ValidationResult VisitTypeOfExpression(TypeOfExpressionSyntax node)
    {
        return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitBinaryExpression(BinaryExpressionSyntax node)
    {
        if (node.IsKind(SyntaxKind.AsExpression) || node.IsKind(SyntaxKind.IsExpression))
        {
            return ValidationResult.PotentialCandidate;
        }

        return ValidationResult.NoPossibleTypeReference;
    }

    public override ValidationResult VisitDefaultExpression(DefaultExpressionSyntax node)
    {
        return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitParenthesizedExpression(ParenthesizedExpressionSyntax node)
    {
        return node.Expression.Accept(this);
    }

    public override ValidationResult VisitCastExpression(CastExpressionSyntax node)
    {
        return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
    {
        // The name counts only when the receiver is ruled out. For example, in
        // `obj.GetComponent<Foo>()` the local `obj` gives no, and the generic name keeps the
        // expression a candidate, while `obj.Method()` gives no. A type or namespace receiver
        // makes any access a candidate.
        if (node.Expression.Accept(this) == ValidationResult.NoPossibleTypeReference)
        {
            if (node.Name.Accept(this) != ValidationResult.PotentialReferenceAsGenericArgument)
                return ValidationResult.NoPossibleTypeReference;
        }

        return ValidationResult.PotentialCandidate;
    }

    public override ValidationResult VisitInvocationExpression(InvocationExpressionSyntax node)
    {
        return node.Expression.Accept(this);
    }

    public override ValidationResult VisitPostfixUnaryExpression(PostfixUnaryExpressionSyntax node)
    {
        // Of the postfix operators, only the null-forgiving `!` is treated as a candidate. `++`
        // and `--` are not.
        if (!node.Kind().Equals(SyntaxKind.SuppressNullableWarningExpression))
        {
            return ValidationResult.NoPossibleTypeReference;
        }

        return ValidationResult.PotentialCandidate;
    }
}
