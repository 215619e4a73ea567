/*
 * Decides whether a value of one Roslyn type may be assigned to a target of another. It is an
 * equality comparer whose two arguments are not interchangeable: the first is the target type and
 * the second is the value's type. After the null, object and type-parameter shortcuts it compares
 * the two types by structure. If that fails it retries with the value type's base class, so a
 * match anywhere up the value's inheritance chain is accepted.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;

namespace CSharpUpdater.Common;

public class AssignmentCompatibilityTypeSymbolComparer : IEqualityComparer<ITypeSymbol>
{
    public bool Equals(ITypeSymbol assigneeType, ITypeSymbol assignedType)
    {
        //shortcut: if same object reference, just return true
        if (assigneeType == assignedType)
        {
            return true;
        }

        //if either type is null, cannot match them!
        if (assigneeType == null)
        {
            return false;
        }

        if (assignedType == null)
        {
            return false;
        }

        //if assigneeType is anything, the assignedType can also be anything
        if (assigneeType.SpecialType == SpecialType.System_Object)
        {
            return true;
        }

        // A generic parameter as the target accepts any argument that fits its constraints instead
        // of being compared by structure.
        if (assigneeType is ITypeParameterSymbol assigneeTypeParameterSymbol)
        {
            return IsValidTypeArgument(assignedType, assigneeTypeParameterSymbol);
        }

        // Symbols backed by different implementation classes are rejected here, before any of
        // their properties are compared.
        if (assigneeType.GetType() != assignedType.GetType())
        {
            return false;
        }

        // When both base types are null, as for System.Object or interfaces, the reference
        // shortcut passes them. Except keeps each target interface that has no equal among the
        // value's direct interfaces, so the value must list at least the target's interfaces.
        var result = assigneeType.TypeKind == assignedType.TypeKind &&
                     assigneeType.IsReadOnly == assignedType.IsReadOnly &&
                     assigneeType.IsReferenceType == assignedType.IsReferenceType &&
                     assigneeType.IsValueType == assignedType.IsValueType &&
                     assigneeType.IsAnonymousType == assignedType.IsAnonymousType &&
                     assigneeType.IsTupleType == assignedType.IsTupleType &&
                     assigneeType.SpecialType == assignedType.SpecialType &&
                     assigneeType.IsRefLikeType == assignedType.IsRefLikeType &&
                     assigneeType.IsUnmanagedType == assignedType.IsUnmanagedType &&
                     // For constructed generics the comparison is repeated on their definitions, so
                     // List<int> and List<string> both go back to List<T>; other types must be the
                     // same type.
                     (!ReferenceEquals(assigneeType, assigneeType.OriginalDefinition) ||
                      !ReferenceEquals(assignedType, assignedType.OriginalDefinition)
                         ? Equals(assigneeType.OriginalDefinition, assignedType.OriginalDefinition)
                         : SymbolEqualityComparer.Default.Equals(assigneeType, assignedType)) &&
                     Equals(assigneeType.BaseType, assignedType.BaseType) &&
                     !assigneeType.Interfaces.Except(assignedType.Interfaces, this).Any()
            ;

        // Each retry climbs one base class: a target of Stream against FileStream next compares
        // Stream with Stream, and once the chain runs out the null check returns false.
        return result || Equals(assigneeType, assignedType.BaseType);
    }

    private static bool IsValidTypeArgument(ITypeSymbol typeArgument, ITypeParameterSymbol typeParameter)
    {
        if (typeParameter.HasReferenceTypeConstraint)
        {
            return typeArgument.IsReferenceType;
        }

        if (typeParameter.HasValueTypeConstraint)
        {
            return typeArgument.IsValueType;
        }

        if (typeParameter.ConstraintTypes.Length == 0)
        {
            return true;
        }

        // One matching constraint type is enough, and it is checked only against the argument
        // itself, its direct base class and its directly listed interfaces.
        foreach (var constrainedType in typeParameter.ConstraintTypes)
        {
            if (typeArgument.Equals(constrainedType, SymbolEqualityComparer.Default) ||
                (typeArgument.BaseType != null && typeArgument.BaseType.Equals(constrainedType, SymbolEqualityComparer.Default)))
            {
                return true;
            }

            if (typeArgument.Interfaces.Any(itf => itf.Equals(constrainedType, SymbolEqualityComparer.Default)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A constant hash puts every type in one bucket, so hash-based callers such as Except fall
    /// back on Equals for each pair.
    /// </summary>
    public int GetHashCode(ITypeSymbol obj)
    {
        return 0;
    }
}
