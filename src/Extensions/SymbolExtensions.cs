/*
 * Translates Roslyn symbols into the updater's TypeReferenceSpec and MemberReferenceSpec
 * descriptions and offers small lookups over type symbols. Type conversion recurses through array
 * and pointer element types, containing types and type arguments. Member conversion goes through a
 * visitor for methods, fields, properties and events, and it converts each member's types with the
 * same type conversion. A second visitor renders a namespace-qualified type name as a plain
 * string.
 */
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Extensions
{
    static class SymbolExtensions
    {
        public static IMethodSymbol FindMethod(
            this ITypeSymbol type,
            System.Func<IMethodSymbol, bool> predicate)
        {
            var candidates =
                type.GetMembers()
                .Where(member => member.Kind == SymbolKind.Method)
                .Cast<IMethodSymbol>();

            // SingleOrDefault returns null when no method matches and throws when more than one
            // does, so the predicate must tell overloads apart.
            return candidates.SingleOrDefault(predicate);
        }

        public static bool IsSameOrSubTypeOf(this ITypeSymbol type, TypeReferenceSpec candidateBaseType)
        {
            // Only the base-class chain is walked, ending when BaseType becomes null; the
            // interfaces a type implements are not checked.
            while (type != null)
            {
                var currentType = type.AsTypeReferenceSpec();
                if (candidateBaseType.Matches(currentType))
                    return true;

                type = type.BaseType;
            }

            return false;
        }

        public static MemberReferenceSpec AsMemberReferenceSpec(this ISymbol self)
        {
            return self.Accept(MemberSymbolToMemberReferenceSpecVisitor.Instance);
        }

        public static TypeReferenceSpec AsTypeReferenceSpec(this ISymbol self)
        {
            // Non-type symbols such as methods or namespaces yield null.
            return self is ITypeSymbol typeSymbol ? typeSymbol.AsTypeReferenceSpec() : null;
        }

        public static TypeReferenceSpec AsTypeReferenceSpec(this ITypeSymbol self)
        {
            // Arrays and pointers return their element type's spec with a flag set, so rank and
            // nesting depth are not kept: int[][] and int[] both end as an int spec with IsArray
            // true.
            if (self is IArrayTypeSymbol arrayTypeSymbol)
            {
                var elementTypeSpec = arrayTypeSymbol.ElementType.AsTypeReferenceSpec();
                elementTypeSpec.IsArray = true;

                return elementTypeSpec;
            }

            if (self is IPointerTypeSymbol pointerTypeSymbol)
            {
                var pointedAtTypeSpec = pointerTypeSymbol.PointedAtType.AsTypeReferenceSpec();
                pointedAtTypeSpec.IsPointer = true;

                return pointedAtTypeSpec;
            }

            // Only top-level types carry a namespace. Nested types get null here and record their
            // outer type as DeclaringType, which carries the namespace through recursion.
            var result = new TypeReferenceSpec(
                null,
                self.ContainingType == null ? NamespaceNameOrNull(self.ContainingNamespace) : null,
                self.Name)
            {
                GenericArguments = GenericArgumentsFor(self),
            };

            // Type parameters are excluded so that a class's T does not get the class as its
            // declaring type.
            if (self.Kind != SymbolKind.TypeParameter && self.ContainingType != null)
                result.DeclaringType = self.ContainingType.AsTypeReferenceSpec();

            return result;
        }

        public static string NamespaceNameOrNull(this INamespaceSymbol ns)
        {
            if (ns == null || ns.IsGlobalNamespace)
                return null;
            return ns.ToDisplayString(null);
        }

        private static IList<string> GenericArgumentsFor(ITypeSymbol type)
        {
            // Only named types have type arguments; a non-generic named type gets an empty list,
            // and type parameters get null.
            if (!(type is INamedTypeSymbol namedTypeSymbol))
                return null;
            return namedTypeSymbol.TypeArguments.Select(ta => ta.AsTypeReferenceSpec().QualifiedName).ToList();
        }
    }

    /// <summary>
    /// Ignores containing types and generic arguments, so List&lt;int&gt; becomes
    /// System.Collections.Generic.List. Pointers append " *" and each array rank appends "[]", so a
    /// two-dimensional Int32 array renders as System.Int32[][].
    /// </summary>
    class TypeSymbolToNamespaceQualifiedNameVisitor : SymbolVisitor<string>
    {
        public static readonly TypeSymbolToNamespaceQualifiedNameVisitor Instance = new TypeSymbolToNamespaceQualifiedNameVisitor();

        public override string VisitPointerType(IPointerTypeSymbol symbol)
        {
            return symbol.PointedAtType.Accept(this) + " *";
        }

        public override string VisitArrayType(IArrayTypeSymbol symbol)
        {
            var result = symbol.ElementType.Accept(this);
            for (var i = 0; i < symbol.Rank; i++)
                result += "[]";
            return result;
        }

        public override string VisitNamedType(INamedTypeSymbol symbol)
        {
            return symbol.ContainingNamespace.Accept(this) + symbol.Name;
        }

        /// <summary>
        /// Each namespace puts its parents first and adds a trailing dot, so joining it with the
        /// type name needs no separator.
        /// </summary>
        public override string VisitNamespace(INamespaceSymbol symbol)
        {
            if (symbol.IsGlobalNamespace)
                return string.Empty;

            var ns = symbol.Name + ".";
            return symbol.ContainingNamespace.Accept(this) + ns;
        }

        public override string VisitTypeParameter(ITypeParameterSymbol symbol)
        {
            return symbol.Name;
        }
    }

    class MemberSymbolToMemberReferenceSpecVisitor : SymbolVisitor<MemberReferenceSpec>
    {
        public static readonly MemberSymbolToMemberReferenceSpecVisitor Instance = new MemberSymbolToMemberReferenceSpecVisitor();

        public override MemberReferenceSpec VisitMethod(IMethodSymbol m)
        {
            // Working from the original definition gives parameter types in terms of the declared
            // type parameters; for example, List<int>.Add is described with a parameter of type T.
            m = m.OriginalDefinition;

            var parameters =
                m.Parameters.Select(parameter =>
                {
                    var parameterTypeSpec = parameter.Type.AsTypeReferenceSpec();
                    // Parameters of any ref kind, such as ref, out or in, are flagged the same
                    // way.
                    if (parameter.RefKind != RefKind.None)
                        parameterTypeSpec.IsRef = true;
                    return parameterTypeSpec;
                })
                .ToList();

            // A reduced extension is invoked like an instance call and lacks its this parameter,
            // so the receiver type is inserted first to match the static declaration's parameter
            // list.
            if(m.IsExtensionMethod && m.MethodKind == MethodKind.ReducedExtension)
            {
                parameters.Insert(0, m.ReceiverType.AsTypeReferenceSpec());
            }

            // On a definition, ConstructedFrom gives its own type parameters as TypeArguments, so
            // GenericArguments holds names such as T rather than concrete types.
            m = m.ConstructedFrom;

            return new MemberReferenceSpec(
                m.ContainingType.AsTypeReferenceSpec(),
                m.Name,
                m.ReturnType.AsTypeReferenceSpec(),
                true,
                parameters.ToArray())
            {
                GenericArguments = m.TypeArguments.Select(tp => tp.Name).ToList()
            };
        }

        public override MemberReferenceSpec VisitField(IFieldSymbol symbol)
        {
            return new MemberReferenceSpec(
                symbol.ContainingType.AsTypeReferenceSpec(),
                symbol.Name,
                symbol.Type.AsTypeReferenceSpec(),
                false);
        }

        public override MemberReferenceSpec VisitProperty(IPropertySymbol symbol)
        {
            return new MemberReferenceSpec(
                symbol.ContainingType.AsTypeReferenceSpec(),
                symbol.Name,
                symbol.Type.AsTypeReferenceSpec(),
                false);
        }

        public override MemberReferenceSpec VisitEvent(IEventSymbol symbol)
        {
            return new MemberReferenceSpec(
                symbol.ContainingType.AsTypeReferenceSpec(),
                symbol.Name,
                symbol.Type.AsTypeReferenceSpec(),
                false);
        }
    }
}
