/*
 * Resolves a type name to a type symbol. It first looks among the types declared in the
 * compilation's own sources. If that does not give exactly one match, it asks each referenced
 * assembly in turn and logs the references Roslyn cannot map to a symbol.
 */
using System.Linq;
using APIUpdater.Framework.Log;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;

namespace CSharpUpdater.Extensions
{
    static class CompilationExtensionMethods
    {
        public static ITypeSymbol FindTypeDeclarationByName(this CSharpCompilation compilation, string name, IAPIUpdaterListener logger)
        {
            // The predicate compares the whole simple name with ==, and SymbolFilter.Type keeps
            // out members and namespaces, so the cast to ITypeSymbol holds for every result.
            var currentCompilationSymbols = compilation
                .GetSymbolsWithName(candidate => candidate == name, filter: SymbolFilter.Type)
                .Cast<ITypeSymbol>()
                .ToArray();

            // A name declared more than once in the sources is ambiguous there, so the references
            // are searched instead.
            if (currentCompilationSymbols.Length == 1)
            {
                return currentCompilationSymbols[0];
            }
            
            // References are tried in the order the compilation lists them, and the first assembly
            // that knows the name wins.
            foreach (var reference in compilation.References)
            {
                var assemblyOrModuleSymbol = (IAssemblySymbol) compilation.GetAssemblyOrModuleSymbol(reference);
                if (assemblyOrModuleSymbol == null)
                {
                    logger.Log(LogLevel.Error,
                        $"Roslyn failed to return a reference to '{reference.Display}' while looking for type '{name}'.\nThis may be an indication that the set of referenced assemblies are incorrect.");
                    continue;
                }
                // Here the same string is passed as a metadata name, such as "Namespace.Type",
                // rather than as the simple name used by the source search above.
                var typeSymbol = assemblyOrModuleSymbol.GetTypeByMetadataName(name);
                if (typeSymbol != null)
                    return typeSymbol;
            }

            // Reached when the sources hold zero or several matches and no reference resolves the
            // name; callers must handle null.
            return null;
        }
    }
}
