/*
 * Rewrites references to types configured to move to another namespace, recording text edits in
 * UpdateCollector instead of changing the syntax tree. While the compilation unit is walked, each
 * non-alias using directive is recorded by namespace and each alias is recorded in a per-scope
 * stack. Identifier, qualified, generic and member-access names are matched against the
 * MoveToNamespace configuration through NamespaceChangeMixin, then either prefixed with the target
 * namespace or replaced. Any name that resolves to a type marks that type's namespace as still in
 * use. Only after the whole walk does VisitCompilationUnit emit removals of using directives for
 * moved-from namespaces that were never otherwise used, plus alias removals and alias rewrites.
 */
using APIUpdater.Framework;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Core;
using APIUpdater.Framework.Core.Replacements;
using APIUpdater.Framework.Log;
using CSharpUpdater.Common;
using CSharpUpdater.Extensions;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CSharpUpdater.Steps
{
	internal class NamespaceChanger : UpdaterASTVisitorBase
	{
		/// <summary>
		/// Keyed by the text of each non-alias using; an entry is dropped as soon as some name
		/// resolves to a type in that namespace, so what is left after the walk are the removal
		/// candidates.
		/// </summary>
		private IDictionary<string, IList<UsingDirectiveSyntax>> unusedNamespace = new Dictionary<string, IList<UsingDirectiveSyntax>>();
		/// <summary>
		/// Source namespaces of moves that were applied or found already applied; at the end, only
		/// usings for these namespaces are removed.
		/// </summary>
		private ISet<string> movedFromNamespaces = new HashSet<string>();
		/// <summary>
		/// One alias dictionary per compilation unit and per namespace declaration, keyed by alias
		/// name; lookups check every level, so an outer alias still shadows names in nested
		/// namespaces.
		/// </summary>
		private Stack<IDictionary<string, UsingDirectiveSyntax>> aliasedTypesStack = new Stack<IDictionary<string, UsingDirectiveSyntax>>();
		private ISet<UsingDirectiveSyntax> aliasToBeRemoved = new HashSet<UsingDirectiveSyntax>();
		private IDictionary<UsingDirectiveSyntax, string> aliasToUpdate = new Dictionary<UsingDirectiveSyntax, string>();
		/// <summary>
		/// Replaced by a saved copy when a namespace declaration is left, so namespaces added
		/// inside it do not stay visible afterwards.
		/// </summary>
		private ISet<string> namespacesInScope = new HashSet<string>();

		#region Constructor

		public NamespaceChanger(CSharpUpdaterContext updateContext)
			: base(updateContext)
		{ }

		#endregion

		public override void VisitNamespaceDeclaration(NamespaceDeclarationSyntax node)
		{
			aliasedTypesStack.Push(new Dictionary<string, UsingDirectiveSyntax>());
			var currentInScope = new HashSet<string>(namespacesInScope);
			foreach (var ns in node.CollectNamespacesInScope())
			{
				namespacesInScope.Add(ns);
			}

			base.VisitNamespaceDeclaration(node);

			namespacesInScope = currentInScope;
			aliasedTypesStack.Pop();
		}

		public override void VisitUsingDirective(UsingDirectiveSyntax node)
		{
			if (node.Alias != null)
			{
				// Dictionary.Add throws if the same alias name appears twice in one scope; only
				// the aliased target is visited, so it can itself be moved.
				aliasedTypesStack.Peek().Add(((SimpleNameSyntax)node.Alias.Name).Identifier.Text, node);
				node.Name.Accept(this);
			}
			else
			{
				var namespaceName = node.Name.ToString();
				if (!unusedNamespace.TryGetValue(namespaceName, out var usingsForTypes))
				{
					usingsForTypes = new List<UsingDirectiveSyntax>();
					unusedNamespace.Add(namespaceName, usingsForTypes);
				}

				usingsForTypes.Add(node);
				// Visiting the using's own name does not mark it used, because
				// CollectNamespaceUsage ignores nodes inside using directives.
				base.VisitUsingDirective(node);
			}
		}

		public override void VisitCompilationUnit(CompilationUnitSyntax node)
		{
			aliasedTypesStack.Push(new Dictionary<string, UsingDirectiveSyntax>());
			base.VisitCompilationUnit(node);

			// Edits are emitted only here, because a using is known to be unused only after every
			// name in the file has been seen.
			foreach (UsingDirectiveSyntax unusedUsing in unusedNamespace
				.Where(nsPair => movedFromNamespaces.Contains(nsPair.Key))
				.SelectMany(pair => pair.Value))
			{
				UpdateCollector.Remove(unusedUsing.AsSourceRange());
			}

			foreach (var unusedAlias in aliasToBeRemoved)
			{
				UpdateCollector.Remove(unusedAlias.AsSourceRange());
			}

			foreach (var aliasedType in aliasToUpdate)
			{
				UpdateCollector.Replace(aliasedType.Key.Name.AsSourceRange(), aliasedType.Value);
			}
		}

		public override void VisitIdentifierName(IdentifierNameSyntax node)
		{
			CollectNamespaceUsage(node);
			// A plain identifier gets the target namespace inserted before it, for example Foo
			// becomes Target.Foo.
			MoveToNamespaceIfNeeded(node, node.Identifier.Text, true);
		}

		public override void VisitQualifiedName(QualifiedNameSyntax node)
		{
			CollectNamespaceUsage(node);

			var rangeToReplace = node.AsSourceRange();
			var genericArity = 0;
			// For a generic right side, the replaced range stops at its identifier so the type
			// argument list is kept: in A.B.List<int>, only A.B.List is replaced.
			if (node.Right is GenericNameSyntax genericCandidate)
			{
				genericArity = genericCandidate.TypeArgumentList.Arguments.Count;
				rangeToReplace = node.AsSourceRangeWithExplicitEndLocation(genericCandidate.Identifier);
			}

			var candidatePartialNamespaceName = node.Left.ToString();
			// Configs are first filtered by the hash of the type name, with the attribute suffix
			// appended where the node requires it.
			var candidateTypeNameHash = node.Right.Identifier.ValueText.AppendAttributeSuffixIfRequired(node).GetHashCode();

			var namespaceChangeCandidates = UpdaterContext.Configuration
				.MoveToNamespace
				.Where(cfg => cfg.Source.EntityName.GetHashCode() == candidateTypeNameHash)
				.ToArray();

			// SingleOrDefault throws if two configs share both namespace and entity name.
			var matchingNamespaceConfig = namespaceChangeCandidates
				.SingleOrDefault(cfg => cfg.Source.Namespace == candidatePartialNamespaceName);

			if (matchingNamespaceConfig == null)
			{
				// If the left side is relative to the enclosing namespaces, prefixes are tried
				// from the outermost inward: inside namespace A.B, C.Foo is tried as A.C and then
				// A.B.C.
				var namespaceParts = node
					.Ancestors(true)
					.OfType<NamespaceDeclarationSyntax>()
					.Reverse()
					.SelectMany(ns => ns.Name.ToString().Split('.'))
					.ToArray();

				var currentExpandedNamespace = string.Empty;
				for (int i = 0; i < namespaceParts.Length; i++)
				{
					currentExpandedNamespace += namespaceParts[i] + ".";
					var expandedOriginalNamespaceCandidate = currentExpandedNamespace + candidatePartialNamespaceName;
					matchingNamespaceConfig = namespaceChangeCandidates
						.SingleOrDefault(cfg => cfg.Source.Namespace == expandedOriginalNamespaceCandidate);

					if (matchingNamespaceConfig != null)
					{
						break;
					}
				}
			}

			var fullyQualifiedTypeName = $"{matchingNamespaceConfig?.Source?.Namespace ?? node.Left.ToString()}.{node.Right.Identifier.ValueText}";

			// Children are visited only when no move was applied, so no part of this name is
			// rewritten twice.
			if (!MoveToNamespaceIfNeeded(node, fullyQualifiedTypeName, rangeToReplace: rangeToReplace, genericParameterCount: genericArity))
			{
				base.VisitQualifiedName(node);
			}
		}

		public override void VisitInvocationExpression(InvocationExpressionSyntax node)
		{
			var invokedExpression = node.Expression;
			if (invokedExpression is MemberAccessExpressionSyntax mae)
			{
				var targetType = GetSemanticModel(node.SyntaxTree).GetTypeInfo(mae.Expression);

				if (targetType.Type != null)
				{
					var invokedMethod = (IMethodSymbol)SymbolInfoFor(node).Symbol;
					// An unbound call may target an extension method whose type moved out of
					// scope; x.M(a) is rewritten to Target.Type.M(x, a) by replacing the receiver
					// and inserting it before the first token after the open parenthesis.
					if (invokedMethod == null)
					{
						var updateToBeApplied = Configuration
							.MoveToNamespace
							.SingleOrDefault(config => MovedTypeContainsExtensionMethodMatchingInvokedOne(config, node, mae, targetType));

						if (updateToBeApplied != null)
						{
							UpdateCollector.Replace(mae.Expression.AsSourceRange(), updateToBeApplied.Target + "." + updateToBeApplied.Source.EntityName);

							// With no arguments that token is the closing parenthesis, so only the
							// receiver text is inserted and no comma is added.
							var receiverArgument = mae.Expression.ToFullString() + (node.ArgumentList.Arguments.Count > 0 ? ", " : string.Empty);
							UpdateCollector.Insert(node.ArgumentList.OpenParenToken.GetNextToken().AsSourceRange().Start, receiverArgument);
							ReportUpdateApplied(updateToBeApplied);
						}
					}
					else if (IsPotentialExtensionMethodFromTypeAlreadyInScope(invokedMethod))
					{
						var updateToBeApplied = Configuration
							.MoveToNamespace
							.SingleOrDefault(config => MovedTypeContainsExtensionMethodMatchingInvokedOne(config, node, mae, targetType));

						// The call binds to an extension method already in the target namespace,
						// so the source namespace is marked as moved and its using can be dropped.
						if (updateToBeApplied != null && updateToBeApplied.Target == invokedMethod.ContainingType.ContainingNamespace.ToDisplayString())
						{
							movedFromNamespaces.Add(updateToBeApplied.Source.Namespace);
						}
					}
				}
			}
			base.VisitInvocationExpression(node);
		}

		private static bool IsPotentialExtensionMethodFromTypeAlreadyInScope(IMethodSymbol invokedMethod)
		{
			return invokedMethod.IsExtensionMethod && !invokedMethod.ContainingAssembly.Identity.IsStrongName;
		}

		private bool MovedTypeContainsExtensionMethodMatchingInvokedOne(MoveToNamespaceConfig config, InvocationExpressionSyntax node, MemberAccessExpressionSyntax mae, TypeInfo targetType)
		{
			if (targetType.Type == null)
			{
				return false;
			}

			// The moved type is resolved by metadata name; if that fails the invocation is not
			// matched and a verbose message is logged.
			var type = UpdaterContext.Compilation.GetTypeByMetadataName(config.Updated.QualifiedName);
			if (type == null)
			{
				UpdaterContext.Listener.Log(LogLevel.Verbose, $"Failed to resolve type '{config.Updated}'");
				return false;
			}

			// Candidates are extension methods with the invoked name, exactly one more parameter
			// than the call has arguments, and a first parameter that the comparer matches with
			// the receiver type.
			var extensionMethodCandidates = type
				.GetMembers(mae.Name.Identifier.Text)
				.OfType<IMethodSymbol>()
				.Where(m => m.IsExtensionMethod
					&& m.Parameters.Length == node.ArgumentList.Arguments.Count + 1
					&& _typeComparer.Equals(m.Parameters.First().Type, targetType.Type));

			var arguments = node.ArgumentList.Arguments.Select(arg => GetSemanticModel(node.SyntaxTree).GetTypeInfo(arg.Expression).Type).ToArray();

			return extensionMethodCandidates
				.Any(candidate =>
				{
					var candidateArguments = candidate.Parameters.Skip(1).Select(param => param.Type).ToArray();
					// Parameters after the receiver are compared position by position with the
					// argument types; the parameter count filter keeps both arrays the same
					// length.
					for (int argIndex = 0; argIndex < candidateArguments.Length; argIndex++)
					{
						if (!_typeComparer.Equals(candidateArguments[argIndex], arguments[argIndex]))
						{
							return false;
						}
					}

					return true;
				});
		}

		public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
		{
			CollectNamespaceUsage(node);
			if (!CandidateExpressionEvaluator.HasPotentialTypeReferenceToUpdate(node, GetSemanticModel(node.SyntaxTree)))
			{
				// When the evaluator finds no type reference to update, none of this expression's
				// children are visited.
				return;
			}

			// The whole dotted text is tried first; otherwise the left side is visited, and the
			// right side only when it is generic, so a plain member name is never treated as a
			// type.
			if (!MoveToNamespaceIfNeeded(node, node.ToString()))
			{
				node.Expression.Accept(this);

				if (node.Name is GenericNameSyntax)
				{
					node.Name.Accept(this);
				}
			}
		}

		public override void VisitGenericName(GenericNameSyntax node)
		{
			// Type arguments are visited first so each can be moved on its own.
			foreach (var typeArgument in node.TypeArgumentList.Arguments)
			{
				typeArgument.Accept(this);
			}

			// The right side of a qualified name is handled by VisitQualifiedName with the full
			// dotted name.
			if (node.Parent is QualifiedNameSyntax qualifiedName && qualifiedName.Right == node)
			{
				return;
			}

			MoveToNamespaceIfNeeded(
				node,
				node.Identifier.Text,
				genericParameterCount: node.TypeArgumentList.Arguments.Count,
				rangeToReplace: node.Identifier.AsSourceRange());
		}

		/// <summary>
		/// Returns true once an edit is recorded or the alias is handled, which tells callers not
		/// to descend further; the checks run in order: config lookup, name clash, alias, then the
		/// edit.
		/// </summary>
		private bool MoveToNamespaceIfNeeded(ExpressionSyntax candidateNode, string candidateName, bool isSimpleTypeName = false, int genericParameterCount = 0, SourceRange? rangeToReplace = default)
		{
			NamespaceChangeMixin updateToBeApplied = LookupUpdaterConfigFor(candidateNode, candidateName, genericParameterCount);

			if (updateToBeApplied?.Config == null)
			{
				return false;
			}

			if (HasTypeNameClash(candidateNode, updateToBeApplied.Config))
			{
				return false;
			}

			if (HandleAlias(candidateNode, updateToBeApplied))
			{
				return true;
			}

			if (isSimpleTypeName)
			{
				UpdateCollector.Insert(candidateNode.AsSourceRange().Start, updateToBeApplied.Config.Target + ".");
			}
			else
			{
				var actualRange = rangeToReplace ?? candidateNode.AsSourceRange();
				UpdateCollector.Replace(actualRange, updateToBeApplied.Replacement);
			}

			ReportUpdateApplied(updateToBeApplied.Config);
			return true;
		}

		private void ReportUpdateApplied(MoveToNamespaceConfig config)
		{
			movedFromNamespaces.Add(config.Source.Namespace);
			// A config with ForceUpdateRound asks for another pass over the source.
			RequiresAnotherPass |= config.ForceUpdateRound;
			UpdaterContext.State |= APIUpdaterState.SourceModified;
		}

		private NamespaceChangeMixin LookupUpdaterConfigFor(ExpressionSyntax candidateNode, string candidateName, int genericParameterCount)
		{
			// Any alias with this name, at any scope level, blocks the move.
			if (aliasedTypesStack.Any(aliases => aliases.ContainsKey(candidateName)))
			{
				// The Name is already aliased, which takes precedence over nearly anything.
				return null;
			}

			return new NamespaceChangeMixin(
				candidateName.AppendAttributeSuffixIfRequired(candidateNode),
				aliasedTypesStack,
				Configuration.MoveToNamespace,
				genericParameterCount,
				Usings,
				namespacesInScope);
		}

		private bool HandleAlias(ExpressionSyntax typeNode, NamespaceChangeMixin updateToBeApplied)
		{
			if (updateToBeApplied.RootAlias == null)
			{
				// Do not handle non-aliased name
				return false;
			}

			// Collects every use of the root alias as the leftmost part of a qualified name
			// anywhere in the tree, taking the outermost qualified name around it.
			var identifiersByName = typeNode.SyntaxTree.GetRoot().DescendantNodes()
				.OfType<IdentifierNameSyntax>()
				.Where(i => i.Identifier.Text == updateToBeApplied.RootAlias.Alias.Name.Identifier.Text) // Matching alias name
				.Where(id => (id.Parent as QualifiedNameSyntax)?.Left == id) // Just alias identifiers
				.Select(id => id.Ancestors(true).OfType<QualifiedNameSyntax>().Last()) // Need the complete chained names, if qualified
				.Distinct(IdentifierComparer.Instance)
				.ToArray();

			var configsMatchingAliasedNames =
				identifiersByName
				.Select(name => new AliasMatch
				{
					QualifiedName = name,
					Config = new NamespaceChangeMixin(name, aliasedTypesStack, Configuration.MoveToNamespace)?.Config
				})
				.Where(candidate => candidate.Config?.Target != null)
				.ToArray();

			// Unless every use maps to a config with a target, the alias is left untouched and
			// false is returned.
			bool replacementFound = configsMatchingAliasedNames.Count() == identifiersByName.Count();
			if (!replacementFound)
			{
				return false;
			}

			// The alias target is rewritten only when all uses share one target and none has more
			// than one qualifier after the alias; otherwise the alias is removed and false is
			// returned, so the caller still edits this name.
			bool hasUniqueReplacement =
				configsMatchingAliasedNames.Select(current => current.Config.Target).Distinct().Count() == 1 &&
				!configsMatchingAliasedNames.Any(candidate => candidate.QualifiedName.Left.IsKind(SyntaxKind.QualifiedName));

			if (hasUniqueReplacement)
			{
				// Safe to replace, no possible changes in the type signatures
				aliasToUpdate[updateToBeApplied.RootAlias] = configsMatchingAliasedNames.First().Config.Target;
				return hasUniqueReplacement;
			}

			aliasToBeRemoved.Add(updateToBeApplied.RootAlias);
			return hasUniqueReplacement;
		}

		private struct AliasMatch
		{
			public MoveToNamespaceConfig Config;
			public QualifiedNameSyntax QualifiedName;
		}

		private void CollectNamespaceUsage(ExpressionSyntax candidateNode)
		{
			if (candidateNode.FirstAncestorOrSelf<UsingDirectiveSyntax>() != null)
			{
				// Usings are collected directly
				return;
			}

			// Names that are part of a top-level namespace declaration's own name are skipped.
			if (candidateNode.SyntaxTree.GetRoot().ChildNodes().Any(toCheck => toCheck is NamespaceDeclarationSyntax nsDeclaration && nsDeclaration.Name.Contains(candidateNode)))
			{
				// We don't want to know about the namespaces declared in the source, just about the ones which are needed.
				return;
			}

			var symbolInfo = TypeSymbolInfoFor(candidateNode);
			CollectNamespaceUsage(symbolInfo.Symbol);
		}

		private void CollectNamespaceUsage(ISymbol typeSymbol)
		{
			if (typeSymbol?.ContainingNamespace == null)
			{
				// This is a type that lives at the global namespace, which can't have a ISymbol and therefore has no using
				return;
			}

			var typeNamespace = typeSymbol.ContainingNamespace.ToDisplayString();
			// Removing the entry marks the namespace as used, so its using survives.
			if (unusedNamespace.ContainsKey(typeNamespace))
			{
				unusedNamespace.Remove(typeNamespace);
			}
		}

		/// <summary>
		/// Returns true to block the move: for symbols that are not named types, for a type already
		/// in the target namespace (whose source namespace is then marked as moved) and for a real
		/// clash, which is logged as an error.
		/// </summary>
		bool HasTypeNameClash(ExpressionSyntax toBeResolved, MoveToNamespaceConfig config)
		{
			var symbols = TypeSymbolInfoFor(toBeResolved);
			// An unresolved name, an array of an unknown element type, or a generic name whose
			// arity differs from the resolved type all return false, so the move goes ahead.
			if (symbols.Symbol == null && symbols.CandidateSymbols.Length == 0)
			{
				// This typename is not present in the source code / compilation,
				// so there is no possible clash and no way to figure out
				return false;
			}

			var resolvedSymbol = (symbols.Symbol ?? symbols.CandidateSymbols.FirstOrDefault());
			if (symbols.Symbol is IArrayTypeSymbol arrayType)
			{
				if (arrayType.ElementType.TypeKind == TypeKind.Unknown)
				{
					return false;
				}

				resolvedSymbol = arrayType.ElementType;
			}

			if (!(resolvedSymbol is INamedTypeSymbol conflictCandidate))
			{
				return true;
			}

			if (toBeResolved is GenericNameSyntax g && g.Arity != conflictCandidate.Arity)
			{
				return false;
			}

			if (resolvedSymbol.ContainingNamespace.ToDisplayString() == config.Target)
			{
				movedFromNamespaces.Add(config.Source.Namespace);
				return true;
			}

			string conflictingFullyQualified = resolvedSymbol.ContainingNamespace == null || resolvedSymbol.ContainingNamespace.IsGlobalNamespace
				? resolvedSymbol.Name
				: $"{resolvedSymbol.ContainingNamespace.ToDisplayString()}.{resolvedSymbol.Name}";

			UpdaterContext.Listener.Log(
				LogLevel.Error,
				"Skipping update because type '{0}' (configured to be moved to '{1}.{0}') clashes with '{2}' in '{3}'.",
				resolvedSymbol.Name, config.Target, conflictingFullyQualified, toBeResolved.PathAndLocation());
			return true;
		}

		private static readonly IEqualityComparer<ITypeSymbol> _typeComparer = new AssignmentCompatibilityTypeSymbolComparer();
	}
}
