/*
 * Helpers for spelling type names in generated code. One adds the "Attribute" suffix to a name
 * used directly as an attribute, and the other decides whether a type name must carry its
 * namespace prefix. Prefixing is needed when the namespace is not imported, is forced by the
 * caller, or a type with the same simple name is declared in the current file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using CSharpUpdater.Steps;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using APIUpdater.Framework.Configuration;

namespace CSharpUpdater
{
    public static class StringExtensions
    {
        /// <summary>
        /// Only a node whose direct parent is an attribute counts, so "Serializable" there becomes
        /// "SerializableAttribute", while names already ending in "Attribute" are kept as they are.
        /// </summary>
        public static string AppendAttributeSuffixIfRequired(this string candidateName, SyntaxNode candidateNode)
        {
            if ((candidateNode.Parent.IsKind(SyntaxKind.Attribute)) && !candidateName.EndsWith("Attribute"))
            {
                candidateName += "Attribute";
            }
            return candidateName;
        }

        /// <summary>
        /// For "Foo" in namespace "Bar" with "Bar" imported, this returns "Foo" unless the file
        /// declares a type named Foo, in which case it returns "Bar.Foo"; without the import or
        /// with mustFullyQualify it also returns "Bar.Foo", and an empty namespace gives "Foo".
        /// </summary>
        public static string QualifyAsRequired(this string unqualifiedTypeName, string @namespace, ISet<string> namespacesInScope, SemanticModel model, bool mustFullyQualify = false)
        {
            if (string.IsNullOrWhiteSpace(@namespace))
                return unqualifiedTypeName;

            if (namespacesInScope.Contains(@namespace) && !mustFullyQualify)
            {
                if (TypeClashesWithTypeInCompilationUnit(model, namespacesInScope, @namespace, unqualifiedTypeName))
                    return @namespace + "." + unqualifiedTypeName;
                
                //Unqualified, because namespace 'namespace' is already imported and has no conflicting types with the type we want to use.
                return unqualifiedTypeName;
            }

            return @namespace + "." + unqualifiedTypeName;
        }

        private static bool TypeClashesWithTypeInCompilationUnit(SemanticModel model,
            ISet<string> namespacesInScope,
            string @namespace, string unqualifiedTypeName)
        {
            // Because the declared type's namespace is passed as "", which differs from the
            // non-empty candidate and counts as blank, any type declared in this file with the
            // same simple name is a clash.
            return model.SyntaxTree.GetCompilationUnitRoot().DescendantNodes()
                .OfType<BaseTypeDeclarationSyntax>()
                .Any(node =>
                    NameClashChecker(node.Identifier.ToString(), "",
                        @namespace, unqualifiedTypeName, namespacesInScope));
        }

        private static bool NameClashChecker(string actualSimpleName, string actualNamespace, string candidateNamespace,
            string unqualifiedTypeName, ISet<string> namespacesInScope)
        {
            return actualSimpleName == unqualifiedTypeName
                   && actualNamespace != candidateNamespace
                   && (namespacesInScope.Contains(actualNamespace) || string.IsNullOrWhiteSpace(actualNamespace));
        }
    }
}
