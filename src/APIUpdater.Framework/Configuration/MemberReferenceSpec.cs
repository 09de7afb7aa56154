/*
 * Describes a type or member reference as an assembly, namespace, type name, member name, element
 * type, parameter types and generic arguments, where a null, empty or '*' part is a wildcard.
 * Matches compares two specs part by part, so rule specs parsed from text can be tested against
 * specs built from Cecil references. ToString writes the text form that MemberReferenceParser
 * reads.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;

namespace APIUpdater.Framework.Configuration
{
    public class MemberReferenceSpec
    {
        public enum ReferenceSubcomponent
        {
            PropertyName
        }

        /// <summary>
        /// ElementType returns this in place of null, so callers can read its parts without a null
        /// check; all its parts are empty and so act as wildcards.
        /// </summary>
        private static readonly MemberReferenceSpec Wildcard = new MemberReferenceSpec(string.Empty, string.Empty, string.Empty, string.Empty, (MemberReferenceSpec) null);

        private readonly MemberReferenceSpec elementType;
        private readonly IList<string> parameterTypes;

        public MemberReferenceSpec(string definingAssembly, string @namespace, string typeName, string memberName, string elementType, IEnumerable<string> parameterTypes, bool isMethod)
            : this(definingAssembly, @namespace, typeName, memberName, elementType == null ? null : MemberReferenceParser.ParseType(elementType))
        {
            this.parameterTypes = (parameterTypes ?? Enumerable.Empty<string>()).ToList();
            IsMethod = isMethod;
        }

        public MemberReferenceSpec(string definingAssembly, string @namespace, string typeName, string memberName, MemberReferenceSpec elementType)
        {
            DefiningAssembly = definingAssembly;
            Namespace = @namespace;
            TypeName = typeName;
            MemberName = memberName;
            // A wildcard element type is stored as null, so Matches skips the element-type check
            // for it.
            this.elementType = elementType == null || elementType.IsWildcard() ? null : elementType;
            parameterTypes = new List<string>();
        }

        public string DefiningAssembly { get; private set; }
        public string Namespace { get; private set; }
        public string TypeName { get; private set; }
        public string MemberName { get; private set; }
        public MemberReferenceSpec ElementType { get { return elementType ?? Wildcard; } }
        public IEnumerable<string> ParameterTypes { get { return parameterTypes; } }
        public bool IsMethod { get; private set; }
        public IList<string> GenericArguments { get; set; }
        public bool HasGenericArguments { get { return GenericArguments != null && GenericArguments.Count > 0; } }
        public bool IsArray { get; internal set; }

        public MemberReferenceSpec DeclaringType
        {
            // Only the assembly, namespace and type are carried over; with a null member name,
            // ToString prints the type alone.
            get { return new MemberReferenceSpec(DefiningAssembly, Namespace, TypeName, null, (MemberReferenceSpec) null); }
        }

        public string FullyQualifiedName
        {
            get { return string.IsNullOrEmpty(Namespace) ? TypeName : Namespace + "." + TypeName; }
        }

        /// <summary>
        /// Example: the rule "UnityEngine.AudioSource::set_minVolume(System.Single)" has a null
        /// assembly, so it matches a spec from any assembly that has the same namespace, type and
        /// name and one System.Single parameter.
        /// </summary>
        public bool Matches(MemberReferenceSpec other)
        {
            if (!Matches(DefiningAssembly, other.DefiningAssembly) || !Matches(Namespace, other.Namespace) || 
                !Matches(TypeName, other.TypeName) || !Matches(MemberName, other.MemberName))
                return false;

            // Element types are compared only when both sides have one.
            if (elementType != null && other.elementType != null && !elementType.Matches(other.elementType))
                return false;

            // Parameters are compared only when both specs are methods, pair by pair after
            // parsing. So the '*' in "LoadScene(*)" matches any single parameter but not two
            // parameters.
            if (IsMethod && other.IsMethod && (parameterTypes.Count != other.parameterTypes.Count ||
                parameterTypes.Where((type, i) => !MemberReferenceParser.ParseType(type).Matches(MemberReferenceParser.ParseType(other.parameterTypes[i]))).Any()))
                return false;

            // Generic arguments are compared by count alone.
            return !HasGenericArguments || !other.HasGenericArguments || GenericArguments.Count == other.GenericArguments.Count;
        }

        public bool IsWildcard()
        {
            // The assembly is not part of this test.
            return IsWildcard(Namespace) && IsWildcard(TypeName) && IsWildcard(MemberName);
        }

        public bool IsWildcard(ReferenceSubcomponent subcomponent)
        {
            // PropertyName is the only subcomponent, and it maps to MemberName.
            return IsWildcard(MemberName);
        }

        public string ResolveNamespace(string fallback)
        {
            // For "::panStereo" the namespace is empty, so the fallback is returned.
            return IsWildcard(Namespace) ? fallback : Namespace;
        }

        public TypeReference AsTypeReference(ModuleDefinition module, IMetadataScope scope)
        {
            // "Outer/Inner" becomes a reference to Inner with an empty namespace, whose
            // DeclaringType is Outer in Namespace; both use the same module and scope.
            var names = TypeName.Split('/');
            var type = new TypeReference(Namespace, names[0], module, scope);
            foreach (var name in names.Skip(1))
            {
                type = new TypeReference(string.Empty, name, module, scope) { DeclaringType = type };
            }
            return type;
        }

        public override string ToString()
        {
            // Example: "System.Single UnityEngine.AudioSource::priority" prints back as the same
            // text, and a method with no parameters ends in "()".
            var text = elementType == null ? string.Empty : elementType + " ";
            if (!string.IsNullOrEmpty(DefiningAssembly))
                text += "[" + DefiningAssembly + "]";
            text += FullyQualifiedName + (IsArray ? "[]" : string.Empty);
            if (MemberName == null)
                return text;

            text += "::" + MemberName;
            if (HasGenericArguments)
                text += "<" + string.Join(",", GenericArguments) + ">";
            return IsMethod ? text + "(" + string.Join(",", parameterTypes) + ")" : text;
        }

        private static bool Matches(string component, string otherComponent)
        {
            return IsWildcard(component) || IsWildcard(otherComponent) || component == otherComponent;
        }

        private static bool IsWildcard(string component)
        {
            return string.IsNullOrEmpty(component) || component == "*";
        }
    }
}
