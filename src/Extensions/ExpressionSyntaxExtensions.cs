/*
 * Turns Roslyn syntax locations into the updater's one-based source positions and ranges, and
 * lists the namespaces enclosing a namespace declaration. Every position conversion reads the
 * node's line span and adds one to Roslyn's zero-based line. All range builders go through one
 * private method, so start and end columns follow the same convention.
 */
using APIUpdater.Framework.Core.Replacements;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CSharpUpdater.Extensions
{
    static class ExpressionSyntaxExtensions
    {
        /// <summary>
        /// Returns each cumulative prefix from the outermost inward: namespace A.B { namespace C {}
        /// } yields A, A.B and A.B.C, while a namespace holding top-level statements yields none.
        /// </summary>
        public static IEnumerable<string> CollectNamespacesInScope(this NamespaceDeclarationSyntax node)
        {
            if (node.Members.Any(m => m.IsKind(SyntaxKind.GlobalStatement)))
                return Array.Empty<string>();

            var list = new List<string>();
            var sb = new StringBuilder();
            foreach (var ns in CollectNamespaces(node))
            {
                sb.Append(ns);
                list.Add(sb.ToString());
                sb.Append('.');
            }
            return list;
        }

        private static IEnumerable<string> CollectNamespaces(NamespaceDeclarationSyntax node)
        {
            // Outer declarations are produced first by recursing through the parents, and then
            // this declaration's dotted name is split into its parts.
            if (node.Parent is NamespaceDeclarationSyntax namespaceSyntax)
                foreach (var ns in CollectNamespaces(namespaceSyntax))
                    yield return ns;
            foreach (var ns in node.Name.ToString().Split('.', StringSplitOptions.RemoveEmptyEntries))
                yield return ns;
        }

        public static string PathAndLocation(this SyntaxNode node)
        {
            var location = node.GetLocation().GetLineSpan();

            // Roslyn counts lines and characters from zero, so a node at the very start of a file
            // prints as (1,1).
            return $"{location.Path} ({location.StartLinePosition.Line + 1},{location.StartLinePosition.Character + 1})";
        }

        public static SourceRange AsSourceRange(this SyntaxNode expression)
        {
            var location = expression.GetLocation().GetLineSpan();
            return AsSourceRange(location, location);
        }

        public static SourcePosition AsSourcePosition(this SyntaxNode expression)
        {
            var location = expression.GetLocation().GetLineSpan();

            return new SourcePosition(location.StartLinePosition.Line + 1, location.StartLinePosition.Character + 1);
        }

        public static SourceRange AsSourceRangeWithExplicitEndLocation(this SyntaxNode startNode, SyntaxToken endToken)
        {
            return AsSourceRange(startNode.GetLocation().GetLineSpan(), endToken.GetLocation().GetLineSpan());
        }

        public static SourceRange AsSourceRange(this SyntaxToken token)
        {
            var location = token.GetLocation().GetLineSpan();
            return AsSourceRange(location, location);
        }

        public static SourceRange AsSourceRange(this FileLinePositionSpan lineSpan)
        {
            return AsSourceRange(lineSpan, lineSpan);
        }

        /// <summary>
        /// The end column is not incremented because Roslyn's end is exclusive: for a token at
        /// zero-based characters 4 to 7 on one line, the range runs from column 5 to column 7,
        /// which is its last character in one-based terms.
        /// </summary>
        private static SourceRange AsSourceRange(FileLinePositionSpan startSpan, FileLinePositionSpan endSpan)
        {
            var startPos = new SourcePosition(startSpan.StartLinePosition.Line + 1, startSpan.StartLinePosition.Character + 1);
            var endPos = new SourcePosition(endSpan.EndLinePosition.Line + 1, endSpan.EndLinePosition.Character);

            return new SourceRange(startPos, endPos);
        }
    }
}
