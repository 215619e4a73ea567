/*
 * Decides whether two Roslyn type symbols are interchangeable by comparing their kind, base types,
 * interfaces, original definition and type flags, not by symbol identity. A type parameter on
 * either side instead matches any type that meets its constraints. Base types and interfaces are
 * compared recursively with the same comparer.
 */
using Microsoft.CodeAnalysis;
using System.Linq;
using System.Collections.Generic;

namespace CSharpUpdater.Common
{
    public class TypeSymbolComparer : IEqualityComparer<ITypeSymbol>
    {
        public bool Equals(ITypeSymbol x, ITypeSymbol y)
        {
            // Reference match; two nulls are equal here.
            if (x == y)
            {
                return true;
            }
            if (x is null)
            {
                return false;
            }
            if (y is null)
            {
                return false;
            }

            // If both sides are type parameters, x's constraints are checked against y.
            if (x is ITypeParameterSymbol typeParameterX)
            {
                return IsValidTypeArgument(y, typeParameterX);
            }
            if (y is ITypeParameterSymbol typeParameterY)
            {
                return IsValidTypeArgument(x, typeParameterY);
            }

            // Compares the runtime classes implementing the symbols, so different symbol kinds
            // never match.
            if (x.GetType() != y.GetType())
            {
                return false;
            }
            if (x.TypeKind != y.TypeKind)
            {
                return false;
            }
            // This call resolves to this comparer's Equals, so base types and interfaces are compared
            // recursively and two null bases match.
            if (Equals(x.BaseType, y.BaseType) && x.Interfaces.SequenceEqual<INamedTypeSymbol, INamedTypeSymbol>(y.Interfaces, this) && x.AllInterfaces.SequenceEqual<INamedTypeSymbol, INamedTypeSymbol>(y.AllInterfaces, this))
            {
                return x.IsReferenceType == y.IsReferenceType
                    && x.IsValueType == y.IsValueType
                    && x.IsAnonymousType == y.IsAnonymousType
                    && x.IsTupleType == y.IsTupleType
                    && SymbolEqualityComparer.Default.Equals(x.OriginalDefinition, y.OriginalDefinition)
                    && x.SpecialType == y.SpecialType
                    && x.IsRefLikeType == y.IsRefLikeType
                    && x.IsUnmanagedType == y.IsUnmanagedType
                    && x.IsReadOnly == y.IsReadOnly;
            }
            return false;
        }

        private static bool IsValidTypeArgument(ITypeSymbol typeArgument, ITypeParameterSymbol typeParameter)
        {
            // A class constraint decides alone; any other constraints are not checked.
            if (typeParameter.HasReferenceTypeConstraint)
            {
                return typeArgument.IsReferenceType;
            }
            // Value-type status must agree exactly, so an unconstrained T rejects int: false !=
            // true returns false.
            if (typeParameter.HasValueTypeConstraint != typeArgument.IsValueType)
            {
                return false;
            }

            if (typeParameter.ConstraintTypes.Length == 0)
            {
                return true;
            }

            // Only the argument itself, its direct base type and its directly declared interfaces
            // are tested against each constraint type, using the symbols' own Equals.
            foreach (var constrainedType in typeParameter.ConstraintTypes)
            {
                if (typeArgument.Equals(constrainedType) || (typeArgument.BaseType != null && typeArgument.BaseType.Equals(constrainedType)) ||
                    typeArgument.Interfaces.Any(itf => itf.Equals(constrainedType)))
                {
                    return true; // Something is inherited from the constraint
                }
            }

            return false; // Nothing is inherited from the constraint
        }

        public int GetHashCode(ITypeSymbol obj)
        {
            // Every symbol hashes to 0, so hashed collections compare all entries with Equals.
            return 0;
        }
    }
}
