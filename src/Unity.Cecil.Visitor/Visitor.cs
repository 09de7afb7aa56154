/*
 * Walks an assembly depth first: modules, then top-level types, then each type's base type,
 * interfaces, generic parameters, nested types, fields, properties and methods. In method bodies
 * it walks the locals and the method, field and type operands of each instruction. Each step
 * passes a new Context whose Role says why the object was reached and whose Parent links back to
 * the assembly. Subclasses override the protected virtual Visit overloads; an override that does
 * not call the base overload stops the walk below that object.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;

namespace Unity.Cecil.Visitor
{
    public class Visitor
    {
        internal void Visit(AssemblyDefinition assembly)
        {
            var assemblyContext = new Context(Role.Definition, assembly, null);
            foreach (var module in assembly.Modules)
            {
                var moduleContext = new Context(Role.Definition, module, assemblyContext);
                // module.Types holds only top-level types; nested types are reached through
                // Visit(TypeDefinition).
                foreach (var type in module.Types)
                    Visit(type, new Context(Role.Definition, type, moduleContext));
            }
        }

        protected virtual void Visit(TypeDefinition typeDefinition, Context context)
        {
            // BaseType can be null, as it is for interfaces and System.Object.
            if (typeDefinition.BaseType != null)
                VisitType(typeDefinition.BaseType, new Context(Role.BaseType, typeDefinition, context));
            foreach (var @interface in typeDefinition.Interfaces)
                VisitType(@interface, new Context(Role.Interface, typeDefinition, context));
            // Generic parameters are visited with themselves as Data, which lets
            // Visit(GenericParameter) walk their constraints.
            foreach (var genericParameter in typeDefinition.GenericParameters)
                Visit(genericParameter, new Context(Role.Definition, genericParameter, context));
            foreach (var nestedType in typeDefinition.NestedTypes)
                Visit(nestedType, new Context(Role.Definition, nestedType, context));
            foreach (var field in typeDefinition.Fields)
                Visit(field, new Context(Role.Definition, field, context));
            // Only the property type is visited here; the get_ and set_ methods are walked as part
            // of the type's Methods.
            foreach (var property in typeDefinition.Properties)
                Visit(property, new Context(Role.Definition, property, context));
            foreach (var method in typeDefinition.Methods)
                Visit(method, new Context(Role.Definition, method, context));
        }

        protected virtual void Visit(TypeReference typeReference, Context context)
        {
            var typeSpecification = typeReference as TypeSpecification;
            // Array, pointer, by-reference and other wrapped types recurse to their element type
            // under the same context; a plain reference ends the walk.
            if (typeSpecification != null)
                VisitType(typeSpecification.ElementType, context);
        }

        protected virtual void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            VisitType(genericInstanceType.ElementType, context);
            foreach (var argument in genericInstanceType.GenericArguments)
                VisitType(argument, new Context(Role.GenericArgument, genericInstanceType, context));
        }

        protected virtual void Visit(GenericParameter genericParameter, Context context)
        {
            // Constraints are walked only where the parameter is declared, because at each use
            // Data is another object. Returning here stops a constraint such as T : IComparable<T>
            // from recursing without end.
            if (context.Data != genericParameter)
                return;
            foreach (var constraint in genericParameter.Constraints)
                VisitType(constraint, new Context(Role.Constraint, genericParameter, context));
        }

        protected virtual void Visit(FieldDefinition fieldDefinition, Context context)
        {
            VisitType(fieldDefinition.FieldType, new Context(Role.MemberType, fieldDefinition, context));
        }

        protected virtual void Visit(FieldReference fieldReference, Context context)
        {
            // Field operands come through here: the declaring type gets Role.TypeCast and the
            // field type gets Role.MemberType.
            VisitType(fieldReference.DeclaringType, new Context(Role.TypeCast, fieldReference, context));
            VisitType(fieldReference.FieldType, new Context(Role.MemberType, fieldReference, context));
        }

        protected virtual void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            VisitType(propertyDefinition.PropertyType, new Context(Role.MemberType, propertyDefinition, context));
        }

        protected virtual void Visit(MethodDefinition methodDefinition, Context context)
        {
            VisitType(methodDefinition.ReturnType, new Context(Role.MemberType, methodDefinition, context));
            foreach (var parameter in methodDefinition.Parameters)
                Visit(parameter, new Context(Role.Definition, parameter, context));
            foreach (var genericParameter in methodDefinition.GenericParameters)
                Visit(genericParameter, new Context(Role.Definition, genericParameter, context));
            // Abstract and extern methods have no body, so only their signature is walked.
            if (!methodDefinition.HasBody)
                return;

            foreach (var variable in methodDefinition.Body.Variables)
                Visit(variable, new Context(Role.Definition, variable, context));
            foreach (var instruction in methodDefinition.Body.Instructions)
                VisitOperand(instruction, context);
        }

        protected virtual void Visit(MethodReference methodReference, Context context)
        {
            // Called for every method operand, even one that is a MethodDefinition, because the
            // overload is chosen by static type; so a called method's body is not walked again
            // from the call site.
            VisitType(methodReference.DeclaringType, new Context(Role.TypeCast, methodReference, context));
            VisitType(methodReference.ReturnType, new Context(Role.MemberType, methodReference, context));
            foreach (var parameter in methodReference.Parameters)
                Visit(parameter, new Context(Role.Definition, parameter, context));

            var genericInstance = methodReference as GenericInstanceMethod;
            if (genericInstance == null)
                return;
            foreach (var argument in genericInstance.GenericArguments)
                VisitType(argument, new Context(Role.GenericArgument, genericInstance, context));
        }

        protected virtual void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            VisitType(parameterDefinition.ParameterType, new Context(Role.MemberType, parameterDefinition, context));
        }

        protected virtual void Visit(VariableDefinition variableDefinition, Context context)
        {
            VisitType(variableDefinition.VariableType, new Context(Role.Variable, variableDefinition, context));
        }

        private void VisitOperand(Instruction instruction, Context methodContext)
        {
            // An operand is at most one of these three kinds, so at most one branch runs; method
            // and field operands both get Role.MethodArgument with the instruction as Data.
            var methodReference = instruction.Operand as MethodReference;
            if (methodReference != null)
                Visit(methodReference, new Context(Role.MethodArgument, instruction, methodContext));

            var fieldReference = instruction.Operand as FieldReference;
            if (fieldReference != null)
                Visit(fieldReference, new Context(Role.MethodArgument, instruction, methodContext));

            var typeReference = instruction.Operand as TypeReference;
            if (typeReference != null)
                VisitType(typeReference, new Context(Role.OperandType, instruction, methodContext));
        }

        private void VisitType(TypeReference typeReference, Context context)
        {
            // Dispatches on the runtime type, since C# picks overloads by static type;
            // GenericInstanceType is tested first because it is also a TypeSpecification.
            var genericInstanceType = typeReference as GenericInstanceType;
            var genericParameter = typeReference as GenericParameter;
            if (genericInstanceType != null)
                Visit(genericInstanceType, context);
            else if (genericParameter != null)
                Visit(genericParameter, context);
            else
                Visit(typeReference, context);
        }
    }
}
