/*
 * Describes, as plain data, the types and members that update rules name, and holds those rules by
 * kind. TypeReferenceSpec and MemberReferenceSpec give a type or member by declaring type,
 * namespace and name, and each Matches another spec by comparing these parts, recursing through
 * declaring types and parameter types. Each config class pairs a Source spec with what it becomes
 * (a target spec, a namespace, argument indexes or a property type), and ConfigurationProvider
 * keeps one list per kind. Program fills ConfigurationProvider from JSON, so the property names
 * here are the keys that file uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Util;

namespace APIUpdater.Framework.Configuration
{
    /// <summary>
    /// A type by namespace and name; a nested type names its DeclaringType and has no namespace of
    /// its own.
    /// </summary>
    public class TypeReferenceSpec
    {
        /// <summary>
        /// Namespace and EntityName have no setters, so JSON deserialization reaches them only
        /// through these parameters, matched by name ("namespace", "entityName").
        /// </summary>
        public TypeReferenceSpec(TypeReferenceSpec declaringType, string @namespace, string entityName)
        {
            DeclaringType = declaringType;
            Namespace = @namespace;
            EntityName = entityName;
        }

        public string Namespace { get; }

        public string EntityName { get; }

        public TypeReferenceSpec DeclaringType { get; set; }

        /// <summary>
        /// Matches compares only how many generic arguments there are, never their names.
        /// </summary>
        public IList<string> GenericArguments { get; set; }

        public bool IsArray { get; set; }

        public bool IsPointer { get; set; }

        /// <summary>
        /// Matches compares IsRef, but ToString does not show it.
        /// </summary>
        public bool IsRef { get; set; }

        /// <summary>
        /// Null and empty both count as no namespace.
        /// </summary>
        public bool HasNamespace => !string.IsNullOrEmpty(Namespace);

        /// <summary>
        /// The namespace of the outermost declaring type.
        /// </summary>
        public string DeclaredNamespace => DeclaringType?.DeclaredNamespace ?? Namespace;

        /// <summary>
        /// The name with its declaring types, IL style: "Outer/Inner".
        /// </summary>
        public string TypeQualifiedName => DeclaringType == null ? EntityName : DeclaringType.TypeQualifiedName + "/" + EntityName;

        /// <summary>
        /// The metadata name: "Namespace.Outer+Inner".
        /// </summary>
        public string QualifiedName => WithNamespace(TypeQualifiedName.Replace('/', '+'));

        /// <summary>
        /// Example: Inner declared in Outer`1 of namespace N gives TypeQualifiedName
        /// "Outer`1/Inner", so FullyQualifiedName is "N.Outer.Inner" while QualifiedName is
        /// "N.Outer`1+Inner".
        /// </summary>
        public string FullyQualifiedName => WithNamespace(TypeQualifiedName.ILToSourceCodeName());

        /// <summary>
        /// Uses DeclaredNamespace, so a nested type takes its outermost type's namespace; with
        /// none, the name stays bare.
        /// </summary>
        private string WithNamespace(string name) => string.IsNullOrEmpty(DeclaredNamespace) ? name : DeclaredNamespace + "." + name;

        /// <summary>
        /// A null other never matches; declaring types must match all the way out, and a type with
        /// a declaring type never matches one without.
        /// </summary>
        public bool Matches(TypeReferenceSpec other)
        {
            return other != null
                   && DeclaredNamespace == other.DeclaredNamespace
                   && EntityName == other.EntityName
                   && (DeclaringType == null ? other.DeclaringType == null : DeclaringType.Matches(other.DeclaringType))
                   && (GenericArguments?.Count ?? 0) == (other.GenericArguments?.Count ?? 0)
                   && IsArray == other.IsArray && IsPointer == other.IsPointer && IsRef == other.IsRef;
        }

        /// <summary>
        /// Shows one "[]" for any array and leaves out generic arguments and IsRef.
        /// </summary>
        public override string ToString() => FullyQualifiedName + (IsArray ? "[]" : "") + (IsPointer ? "*" : "");
    }

    public class MemberReferenceSpec
    {
        public const string Wildcard = "*";

        /// <summary>
        /// ParameterTypes is never null: with no parameter types, or a null array, it is empty.
        /// </summary>
        public MemberReferenceSpec(TypeReferenceSpec declaringType, string memberName, TypeReferenceSpec returnType, bool isMethod = false, params TypeReferenceSpec[] parameterTypes)
        {
            DeclaringType = declaringType;
            MemberName = memberName;
            ReturnType = returnType;
            IsMethod = isMethod;
            ParameterTypes = parameterTypes ?? Array.Empty<TypeReferenceSpec>();
        }

        public TypeReferenceSpec DeclaringType { get; }

        public string MemberName { get; }

        public TypeReferenceSpec ReturnType { get; }

        public bool IsMethod { get; }

        public TypeReferenceSpec[] ParameterTypes { get; }

        /// <summary>
        /// Neither Matches nor ToString reads GenericArguments.
        /// </summary>
        public IList<string> GenericArguments { get; set; }

        public bool IsWildcard() => MemberName == Wildcard;

        /// <summary>
        /// Same declaring type, name and kind, and for methods the same parameter types; a return
        /// type given here must match too.
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            // This spec's DeclaringType must be set, since it is dereferenced; parameter types are
            // paired by position, so (int, string) does not match (string, int), and for
            // properties and fields the parameters are not looked at.
            return other != null
                   && DeclaringType.Matches(other.DeclaringType)
                   && MemberName == other.MemberName
                   && IsMethod == other.IsMethod
                   && (ReturnType == null || ReturnType.Matches(other.ReturnType))
                   && (!IsMethod || ParameterTypes.Length == other.ParameterTypes.Length && ParameterTypes.Zip(other.ParameterTypes).All(p => p.First.Matches(p.Second)));
        }

        /// <summary>
        /// Example: Player.Move(int, int) specced with System.Int32 parameters prints
        /// "GameEngine.Player.Move(System.Int32, System.Int32)"; a property prints without
        /// parentheses.
        /// </summary>
        public override string ToString() => $"{DeclaringType}.{MemberName}" + (IsMethod ? $"({string.Join(", ", ParameterTypes.Select(p => p.ToString()))})" : "");
    }

    /// <summary>
    /// Updated builds a new spec from Target and Source.EntityName alone, so a nested Source loses
    /// its declaring types, and array, pointer and ref flags are dropped.
    /// </summary>
    public class MoveToNamespaceConfig
    {
        public TypeReferenceSpec Source { get; set; }

        /// <summary>
        /// The namespace the type moved to.
        /// </summary>
        public string Target { get; set; }

        public bool ForceUpdateRound { get; set; }

        /// <summary>
        /// The Source type in the Target namespace.
        /// </summary>
        public TypeReferenceSpec Updated => new TypeReferenceSpec(null, Target, Source.EntityName);
    }

    public class TypeReferenceUpdateConfig
    {
        public TypeReferenceSpec Source { get; set; }

        public TypeReferenceSpec Target { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class MemberReferenceReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public MemberReferenceSpec Target { get; set; }

        public bool ForceUpdateRound { get; set; }

        /// <summary>
        /// True when both sides are declared on matching types, so only the member name differs;
        /// Source and Target must both be set.
        /// </summary>
        public bool IsSimpleNameReplacement() => Source.DeclaringType.Matches(Target.DeclaringType);

        public override string ToString() => $"{Source} -> {Target}";
    }

    /// <summary>
    /// receiver.Source(arguments) becomes argument.Target(receiver), the argument taken at
    /// ArgumentToReplace.
    /// </summary>
    public class MethodRetargetConfig : MemberReferenceReplacementConfig
    {
        public int ArgumentToReplace { get; set; }
    }

    public class MemberReferenceRemoverConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class MethodSignatureChangeConfig
    {
        public MemberReferenceSpec Source { get; set; }

        /// <summary>
        /// The indexes of the arguments to drop.
        /// </summary>
        public IReadOnlyList<int> Removals { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    public class StringBasedMethodReplacerConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public bool ForceUpdateRound { get; set; }
    }

    /// <summary>
    /// A component property shortcut (Source) that becomes GetComponent&lt;PropertyType&gt;().
    /// </summary>
    public class PropertyReplacementConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public string PropertyType { get; set; }
    }

    public class ConfigurationProvider
    {
        /// <summary>
        /// Every list starts empty, so a kind left out of the JSON still gives an empty list to
        /// iterate.
        /// </summary>
        public IList<MoveToNamespaceConfig> MoveToNamespace { get; set; } = new List<MoveToNamespaceConfig>();

        public IList<MethodRetargetConfig> MethodRetargets { get; set; } = new List<MethodRetargetConfig>();

        public IList<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; set; } = new List<MemberReferenceReplacementConfig>();

        public IList<TypeReferenceUpdateConfig> TypesToReplace { get; set; } = new List<TypeReferenceUpdateConfig>();

        public IList<PropertyReplacementConfig> PropertiesToReplace { get; set; } = new List<PropertyReplacementConfig>();

        public IList<StringBasedMethodReplacerConfig> StringBasedMethodsToReplace { get; set; } = new List<StringBasedMethodReplacerConfig>();

        public IList<MemberReferenceRemoverConfig> MemberReferencesToRemove { get; set; } = new List<MemberReferenceRemoverConfig>();

        public IList<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = new List<MethodSignatureChangeConfig>();
    }
}
