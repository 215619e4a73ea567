/*
 * Finds which move-to-namespace configuration, if any, applies to a type name written in source,
 * expanding a leading using alias first. The public constructors take either a plain or dotted
 * name together with the usings and namespaces in scope, or a qualified name whose generic
 * argument count is read from its right part. Both chain to the private constructor for shared
 * setup, then store the result of SearchConfigInAllTypeNameParts in Config. RootAlias records any
 * alias directive that was expanded, and Replacement builds the new qualified name from Config.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    public class NamespaceChangeMixin
    {
        /// <summary>
        /// Used as namespacesInScope when none is supplied, so the lookup can enumerate it without
        /// a null check.
        /// </summary>
        private static readonly ISet<string> emptyHash = new HashSet<string>();
        /// <summary>
        /// One alias dictionary per scope, keyed by alias name.
        /// </summary>
        private readonly Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypes;
        private readonly ISet<string> namespacesInScope;

        public NamespaceChangeMixin(string candidateName, Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypes,
            IList<MoveToNamespaceConfig> configs, int genericParamCount, HashSet<string> usings, ISet<string> namespacesInScope) : this(aliasedTypes, namespacesInScope)
        {
            Config = SearchConfigInAllTypeNameParts(candidateName, configs, usings, genericParamCount);
        }

        public NamespaceChangeMixin(QualifiedNameSyntax nameToCheck, Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypes, IList<MoveToNamespaceConfig> configs) : this(aliasedTypes, null)
        {
            int count = nameToCheck.Right is GenericNameSyntax gns ? gns.TypeArgumentList.Arguments.Count : 0;
            // For example, A.B.List<int> gives "A.B.List" with a count of 1; the type arguments
            // are not part of the name matched against configs.
            var fullName = nameToCheck.Left?.ToString() + "." + nameToCheck.Right.Identifier.ValueText;
            Config = SearchConfigInAllTypeNameParts(fullName, configs, null, count);
        }

        private NamespaceChangeMixin(Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypes, ISet<string> namespacesInScope)
        {
            this.aliasedTypes = aliasedTypes;
            this.namespacesInScope = namespacesInScope ?? emptyHash;
        }

        public MoveToNamespaceConfig Config { get; }

        public UsingDirectiveSyntax RootAlias { get; private set; }

        /// <summary>
        /// Joins the target namespace with the unchanged type name; Config is null when nothing
        /// matched, and this cannot be read then.
        /// </summary>
        public string Replacement => Config.Target + "." + Config.Source.EntityName;

        private MoveToNamespaceConfig SearchConfigInAllTypeNameParts(string candidateName,
            IEnumerable<MoveToNamespaceConfig> configs, HashSet<string> usingsInScope, int genericParamCount)
        {
            var (firstNamePart, lastNamePart) = ParseFirstAndLastNameParts(candidateName);

            UsingDirectiveSyntax aliased = null;
            // A Stack enumerates from the most recently pushed dictionary, so the innermost scope
            // defining the alias wins; with N aliasing A.B, "N.Foo" becomes "A.B.Foo".
            if (aliasedTypes.Any(aliases => aliases.TryGetValue(firstNamePart, out aliased)))
            {
                // A name with no '.' is the alias itself and expands to the alias target alone.
                candidateName = aliased.Name + candidateName.Substring(firstNamePart.Length);
                (firstNamePart, lastNamePart) = ParseFirstAndLastNameParts(candidateName);
                RootAlias = aliased;
            }

            // Candidates need the same type name and the same number of generic parameters; a
            // config without GenericArguments counts as non-generic.
            var namespaceMatches = configs
                .Where(cfg => cfg.Source.EntityName == lastNamePart && (cfg.Source.GenericArguments ?? Array.Empty<string>()).Count == genericParamCount)
                .ToArray();
            // A dotted name matches only a config whose full Namespace.EntityName equals it.
            if (candidateName.Count(ch => ch == '.') > 0)
                return namespaceMatches.FirstOrDefault(cfg =>
                    cfg.Source.Namespace + "." + cfg.Source.EntityName == candidateName);

            if (usingsInScope == null)
                if (namespaceMatches.All(cfg => cfg.Source.HasNamespace))
                    return null;

            // A bare name matches a config with no namespace, or one whose namespace is among the
            // namespaces in scope or the usings.
            return namespaceMatches.FirstOrDefault(cfg => !cfg.Source.HasNamespace ||
                                                          namespacesInScope.Any(candidate => candidate == cfg.Source.Namespace) ||
                                                          usingsInScope.Any(usings => usings == cfg.Source.Namespace));

            (string, string) ParseFirstAndLastNameParts(string name)
            {
                var lastDot = name.LastIndexOf('.');
                var firstDot = name.IndexOf('.');
                // Without a dot, the whole name is both the first and the last part.
                var mightBeAlias = name.Substring(0, firstDot > 0 ? firstDot : name.Length);
                var typeName = name.Substring(lastDot + 1);
                return (mightBeAlias, typeName);
            }
        }
    }
}
