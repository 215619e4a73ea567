/*
 * Rewrites calls that name a component by string, such as a configured `AddComponent("Name")`,
 * into a form that names the type. Each invocation is matched against the string-based replacement
 * configs, first by text and then by its bound symbol. The component name is then read from a
 * literal or a const field. If that name resolves to a type, the string argument is removed and
 * `<Type>` is inserted before the argument list. Otherwise the call is redirected to a runtime
 * helper class, with the receiver and a source location passed as extra arguments. All edits are
 * queued on `UpdateCollector` rather than applied to the tree.
 */
using System.Linq;
using CSharpUpdater;
using CSharpUpdater.Extensions;
using APIUpdater.Framework.Configuration;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace CSharpUpdater.Steps
{
    class StringBasedAddComponentReplacer : UpdaterASTVisitorBase
    {
        public StringBasedAddComponentReplacer(CSharpUpdaterContext context) : base(context)
        {
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax invocationExpression)
        {
            // The base visit runs before any edits for this call are queued.
            base.VisitInvocationExpression(invocationExpression);

            var replacementConfig = AddComponentReplacementConfigFor(invocationExpression);
            if (replacementConfig == null)
                return;

            // `Single` requires exactly one argument and throws for any other count.
            var componentArg = invocationExpression.ArgumentList.Arguments.Single();
            var literalComponentName = TryResolveLiteralComponentName(componentArg);

            if (literalComponentName == null)
            {
                UpdateUnresolvableComponentType(invocationExpression, componentArg);
                return;
            }

            var resolvedComponentType = TryResolveComponentType(literalComponentName, out var namespaceChangeConfig);

            if (resolvedComponentType == null)
            {
                UpdateUnresolvableComponentType(invocationExpression, componentArg);
                return;
            }
            
            UpdateResolvedComponentType(invocationExpression, resolvedComponentType, namespaceChangeConfig);
            // Some configs request another updater round after a successful rewrite.
            RequiresAnotherPass |= replacementConfig.ForceUpdateRound;
        }

        private void UpdateResolvedComponentType(InvocationExpressionSyntax invocationExpression, ITypeSymbol resolvedComponentType, MoveToNamespaceConfig namespaceChangeConfig)
        {
            var tree = invocationExpression.SyntaxTree;
            var semanticModel = GetSemanticModel(tree);

            var literalComponentArgForDeletion =
                        invocationExpression.ArgumentList.Arguments.Single().AsSourceRange();
            
            // The string argument is emptied and the type moves into the generic argument list, so
            // `AddComponent("Foo")` becomes `AddComponent<Foo>()`.
            UpdateCollector.Replace(literalComponentArgForDeletion, "");
            // A moved type is written fully qualified with its target namespace. Otherwise the
            // name is qualified only as far as the current usings and semantic model require.
            var resolvedName = namespaceChangeConfig != null 
                ? $"{namespaceChangeConfig.Target}.{resolvedComponentType.Name}" 
                : resolvedComponentType.Name.QualifyAsRequired(resolvedComponentType.ContainingNamespace.NamespaceNameOrNull(), Usings, semanticModel);

            // The type argument goes at the position of the opening parenthesis. Roslyn positions
            // are zero-based, while `SourcePosition` is built one-based, hence the `+ 1`.
            var insertResolvedComponentHere =
                invocationExpression.ArgumentList.DescendantTokens().FirstOrDefault(t => t.IsKind(SyntaxKind.OpenParenToken)).GetLocation().GetLineSpan().StartLinePosition;

            UpdateCollector.Insert(new APIUpdater.Framework.Core.Replacements.SourcePosition(
                insertResolvedComponentHere.Line + 1,
                insertResolvedComponentHere.Character + 1), $"<{resolvedName}>");
        }

        private void UpdateUnresolvableComponentType(InvocationExpressionSyntax invocationExpression, ArgumentSyntax componentArg)
        {
            var memberAccess = invocationExpression.Expression as MemberAccessExpressionSyntax;
            var expressionPrecedingAddComponent = memberAccess?.Expression ?? invocationExpression.Expression;
            // Without a receiver, the helper's name plus a dot is prefixed to the bare method name
            // and `this` becomes the receiver argument. With a receiver such as
            // `go.AddComponent(x)`, the helper name goes before `go` and `go` is moved into the
            // argument list, so the existing dot now joins the helper and the method.
            var insertHelperAtBeginning = memberAccess == null;
            
            UpdateCollector.Insert(expressionPrecedingAddComponent.AsSourcePosition(), $"{ScriptUpdatingConstants.RuntimeHelperClass.FullName}{(insertHelperAtBeginning?".":"")}");

            if (insertHelperAtBeginning)
            {
                UpdateCollector.Insert(componentArg.AsSourcePosition(), "this");
            }
            else
            {
                UpdateCollector.Move(expressionPrecedingAddComponent.AsSourceRange(),
                    componentArg.AsSourcePosition());
            }
            
            var loc = invocationExpression.GetLocation().GetLineSpan();
            
            // The location is passed as `"path (line,col)"`, using one-based line and column.
            UpdateCollector.Insert(componentArg.AsSourcePosition(), $", \"{loc.Path} ({loc.StartLinePosition.Line+1},{loc.StartLinePosition.Character+1})\", ");
        }

        private ITypeSymbol TryResolveComponentType(string literalComponentName,
            out MoveToNamespaceConfig namespaceChangeConfig)
        {
            //maybe part of UnityEngine
            namespaceChangeConfig = null;
            // Lookups are tried in a fixed order: the name exactly as written, then with a
            // `UnityEngine.` prefix, then under each using namespace. The first hit wins and
            // leaves `namespaceChangeConfig` null.
            var resolvedType = Compilation.FindTypeDeclarationByName(literalComponentName, UpdaterContext.Listener);
            if (resolvedType != null)
                return resolvedType;
            resolvedType = Compilation.FindTypeDeclarationByName("UnityEngine." + literalComponentName, UpdaterContext.Listener);
            if (resolvedType != null)
                return resolvedType;
            //maybe resolvable within usings list
            resolvedType = Usings.Select(ns => Compilation.FindTypeDeclarationByName(ns + "." + literalComponentName, UpdaterContext.Listener)).FirstOrDefault(r => r != null);
            if (resolvedType != null)
                return resolvedType;
            
            //Maybe the type has been moved to another namespace
            namespaceChangeConfig = UpdaterContext.Configuration.MoveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == literalComponentName);
            if (namespaceChangeConfig != null)
            {
                // Only the simple type name is kept from the written name. For example,
                // `Old.Ns.Foo` with target `New.Ns` is looked up as `New.Ns.Foo`.
                var typeName = literalComponentName.Substring(literalComponentName.LastIndexOf('.') + 1);
                
                return Compilation.FindTypeDeclarationByName(namespaceChangeConfig.Target + "." + typeName, UpdaterContext.Listener);
            }

            //same as above, but with usings stuff prepended
            foreach (var u in Usings)
            {
                var toBeFound = u + "." + literalComponentName;
                namespaceChangeConfig = UpdaterContext.Configuration.MoveToNamespace.FirstOrDefault(m => m.Source.QualifiedName == toBeFound);
                if (namespaceChangeConfig != null)
                {
                    return Compilation.FindTypeDeclarationByName(namespaceChangeConfig.Target + "." + literalComponentName, UpdaterContext.Listener);
                }

            }

            return null;
        }

        private string TryResolveLiteralComponentName(ArgumentSyntax componentArg)
        {
            if (!componentArg.Expression.IsKind(SyntaxKind.StringLiteralExpression))
            {
                //might be a const string
                var si = SymbolInfoFor(componentArg.Expression);
                // A non-literal argument is accepted only when it binds to a const field. Any
                // other expression, such as a local or a method call, yields null.
                if (si.Symbol is IFieldSymbol fs && fs.IsConst)
                    return (string) fs.ConstantValue;
                return null;
            }

            var literalExpression = (LiteralExpressionSyntax) componentArg.Expression;
            // `ValueText` gives the literal's unescaped content, without the quotes.
            return literalExpression.Token.ValueText;
        }

        private StringBasedMethodReplacerConfig AddComponentReplacementConfigFor(InvocationExpressionSyntax invocationExpression)
        {
            var invocationAsString = invocationExpression.Expression.ToString();

            // This is a cheap textual filter on the called expression, run before the costlier
            // semantic lookup.
            var possible = Configuration.StringBasedMethodsToReplace.Where(sbm =>
                invocationAsString.Contains(sbm.Source.MemberName));
            
            if (!possible.Any())
                return null;
            
            var tree = invocationExpression.SyntaxTree;
            var semanticModel = GetSemanticModel(tree);

            var si = semanticModel.GetSymbolInfo(invocationExpression);
            // Calls that do not bind to a single symbol are left unchanged.
            if (si.Symbol == null)
                return null;

            var memberSpec = si.Symbol.AsMemberReferenceSpec();

            // `SingleOrDefault` throws if more than one config matches the bound member, so at
            // most one config may match.
            return possible.SingleOrDefault(c => c.Source.Matches(memberSpec));
        }
    }
}
