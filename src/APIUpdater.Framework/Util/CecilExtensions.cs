/*
 * Bridges Mono.Cecil objects and MemberReferenceSpec. Type, method and property references become
 * specs by parsing their Cecil full names, so they can be tested against rule specs with Matches.
 * It also handles accessor names by their get_ or set_ prefix, and copies method and field
 * references under a new name or return type. It also formats an instruction's source position for
 * messages.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace APIUpdater.Framework.Util
{
    public static class CecilExtensions
    {
        public static MemberReferenceSpec AsReferenceSpec(this TypeReference typeReference)
        {
            // Cecil full names carry no assembly, so the spec's assembly is a wildcard.
            // "Ns.List`1<System.Int32>" gives the type List`1, and "Ns.Outer/Inner" keeps the '/'
            // path.
            return typeReference.FullName.ParseType();
        }

        public static MemberReferenceSpec AsReferenceSpec(this MethodReference methodReference)
        {
            // The return type becomes the element type, which matches rule text such as
            // "System.Single Type::member"; parameters keep their Cecil full names.
            var type = methodReference.DeclaringType.AsReferenceSpec();
            return new MemberReferenceSpec(type.DefiningAssembly, type.Namespace, type.TypeName, methodReference.Name, 
                methodReference.ReturnType.FullName, methodReference.Parameters.Select(p => p.ParameterType.FullName), true);
        }

        public static MemberReferenceSpec AsReferenceSpec(this PropertyDefinition propertyDefinition)
        {
            // A property spec is not a method, so Matches ignores parameters for it; its element
            // type is the property type.
            var type = propertyDefinition.DeclaringType.AsReferenceSpec();
            return new MemberReferenceSpec(type.DefiningAssembly, type.Namespace, type.TypeName, propertyDefinition.Name, 
                propertyDefinition.PropertyType.FullName, null, false);
        }

        public static string HierarchicalName(this TypeReference typeReference)
        {
            // Gives "Outer/Inner" for a nested type, without the namespace.
            return typeReference.DeclaringType == null ? typeReference.Name : typeReference.DeclaringType.HierarchicalName() + "/" + typeReference.Name;
        }

        public static string ExtractPropertyName(this MethodReference methodReference)
        {
            // Both prefixes are four characters long: "get_isDone" gives "isDone", and any other
            // name gives null.
            return IsAccessor(methodReference) ? methodReference.Name.Substring(4) : null;
        }

        public static string FixMethodName(this MethodReference methodReference, string newName)
        {
            // Keeps the accessor prefix: "get_isDone" with the new name "IsDone" gives
            // "get_IsDone".
            return IsAccessor(methodReference) ? methodReference.Name.Substring(0, 4) + newName : newName;
        }

        public static string FullMethodName(this MethodReference methodReference)
        {
            var propertyName = methodReference.ExtractPropertyName();
            // Example: "System.Boolean UnityEngine.Ping::get_isDone()" becomes "System.Boolean
            // UnityEngine.Ping::isDone()".
            return propertyName == null ? methodReference.FullName : methodReference.FullName.Replace("::" + methodReference.Name, "::" + propertyName);
        }

        public static MethodReference CloneWithName(this MethodReference methodReference, string name)
        {
            return Clone(methodReference, name, methodReference.ReturnType);
        }

        public static MethodReference CloneWithReturnType(this MethodReference methodReference, TypeReference returnType)
        {
            return Clone(methodReference, methodReference.Name, returnType);
        }

        public static MethodReference Clone(this MethodReference methodReference)
        {
            return Clone(methodReference, methodReference.Name, methodReference.ReturnType);
        }

        public static FieldReference CloneWithName(this FieldReference fieldReference, string name)
        {
            return new FieldReference(name, fieldReference.FieldType, fieldReference.DeclaringType);
        }

        public static bool IsExtensionMethod(this MethodDefinition methodDefinition)
        {
            // The attribute is compared by its full name, so its type never needs resolving.
            return methodDefinition.IsStatic && methodDefinition.CustomAttributes.Any(ca => ca.AttributeType.FullName == "System.Runtime.CompilerServices.ExtensionAttribute");
        }

        public static string DebugInfo(this Instruction instruction)
        {
            var sequencePoint = instruction.SequencePoint;
            // Sequence points come from debug symbols; without one, the instruction's own text is
            // used in place of "file(line,column)".
            if (sequencePoint == null)
                return instruction.ToString();

            return string.Format("{0}({1},{2})", sequencePoint.Document.Url, sequencePoint.StartLine, sequencePoint.StartColumn);
        }

        private static bool IsAccessor(MethodReference methodReference)
        {
            return methodReference.Name.StartsWith("get_") || methodReference.Name.StartsWith("set_");
        }

        private static MethodReference Clone(MethodReference methodReference, string name, TypeReference returnType)
        {
            // The copy keeps the declaring type and parameter types, but gets new
            // ParameterDefinition objects that carry only the type.
            var clone = new MethodReference(name, returnType, methodReference.DeclaringType)
            {
                HasThis = methodReference.HasThis,
                ExplicitThis = methodReference.ExplicitThis,
                CallingConvention = methodReference.CallingConvention
            };
            foreach (var parameter in methodReference.Parameters)
            {
                clone.Parameters.Add(new ParameterDefinition(parameter.ParameterType));
            }
            return clone;
        }
    }
}
