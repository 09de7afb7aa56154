/*
 * Rewrites type references throughout an assembly to replacement types taken from the
 * configuration's TypesToReplace list. Each Visit override checks one place a type can appear:
 * field types and declaring types, generic arguments and constraints, method return and declaring
 * types, property, parameter and local types, and instruction operands. It asks
 * MatchingConfigurationFor for a rule and passes the change as a delegate to
 * ApplyUpdateIfNotInVerifyMode. ApplyTypeReferenceUpdating builds the target reference, resolves
 * it and imports it into the main module, keeping by-ref shape. FixArrayTypeIfNeeded restores the
 * array shape that GetElementType strips before matching.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class TypeReferenceUpdater : AssemblyUpdaterStepBase
    {
        public TypeReferenceUpdater()
        {
        }

        /// <summary>
        /// Matches on the declaring type only; when a rule applies, the base visit is skipped for
        /// this reference.
        /// </summary>
        protected override void Visit(FieldReference fieldReference, Context context)
        {
            var declaringType = fieldReference.DeclaringType;
            var config = MatchingConfigurationFor(declaringType);
            if (config == null)
            {
                base.Visit(fieldReference, context);
                return;
            }

            ApplyUpdateIfNotInVerifyMode(() => fieldReference.DeclaringType = ApplyTypeReferenceUpdating(config, declaringType));
        }

        protected override void Visit(FieldDefinition fieldDefinition, Context context)
        {
            var fieldType = fieldDefinition.FieldType;
            // Matching uses the element type, so T[] and ref T fields match a rule for T; the
            // original FieldType is passed to FixArrayTypeIfNeeded to rebuild the array.
            var config = MatchingConfigurationFor(fieldType.GetElementType());
            if (config == null)
            {
                base.Visit(fieldDefinition, context);
                return;
            }

            ApplyUpdateIfNotInVerifyMode(
                () => fieldDefinition.FieldType = FixArrayTypeIfNeeded(ApplyTypeReferenceUpdating(config, fieldType), fieldType));
        }

        protected override void Visit(GenericInstanceType genericInstanceType, Context context)
        {
            for (var i = 0; i < genericInstanceType.GenericArguments.Count; i++)
            {
                var config = MatchingConfigurationFor(genericInstanceType.GenericArguments[i]);
                if (config == null)
                    continue;
                // A per-iteration copy is needed because the delegate captures the variable, and
                // the single loop variable would hold Count if the delegate ran after the loop.
                var currentIndex = i;
                ApplyUpdateIfNotInVerifyMode(() => genericInstanceType.GenericArguments[currentIndex] = ApplyTypeReferenceUpdating(config, genericInstanceType.GenericArguments[currentIndex]));
            }
        }

        protected override void Visit(MethodDefinition methodDefinition, Context context)
        {
            // Children are visited before the return type is checked.
            base.Visit(methodDefinition, context);
            var config = MatchingConfigurationFor(methodDefinition.ReturnType.GetElementType());
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(
                () =>
                {
                    var updatedType = ApplyTypeReferenceUpdating(config, methodDefinition.ReturnType);
                    methodDefinition.ReturnType = FixArrayTypeIfNeeded(updatedType, methodDefinition.ReturnType);
                });
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            // Generic method instances that are not definitions go to the base visitor with their
            // return and declaring types untouched.
            if (methodReference.IsGenericInstance && !methodReference.IsDefinition)
            {
                base.Visit(methodReference, context);
                return;
            }

            // Matched against the full return type, not its element type as in the definition
            // visits.
            var config = MatchingConfigurationFor(methodReference.ReturnType);
            if (config != null)
            {
                // Copied because config is reassigned below for the declaring type; a delegate
                // capturing config directly would see that later value if run afterwards.
                var localConfig = config;
                ApplyUpdateIfNotInVerifyMode(() =>
                methodReference.ReturnType = ApplyTypeReferenceUpdating(localConfig, methodReference.ReturnType));
            }

            config = MatchingConfigurationFor(methodReference.DeclaringType);
            if (config != null)
            {
                ApplyUpdateIfNotInVerifyMode(
                    () => methodReference.DeclaringType = ApplyTypeReferenceUpdating(config, methodReference.DeclaringType));
            }
            base.Visit(methodReference, context);
        }

        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            base.Visit(propertyDefinition, context);
            var config = MatchingConfigurationFor(propertyDefinition.PropertyType.GetElementType());
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(
                () =>
                {
                    var updatedType = ApplyTypeReferenceUpdating(config, propertyDefinition.PropertyType);
                    propertyDefinition.PropertyType = FixArrayTypeIfNeeded(updatedType, propertyDefinition.PropertyType);
                });
        }

        protected override void Visit(ParameterDefinition parameterDefinition, Context context)
        {
            var config = MatchingConfigurationFor(parameterDefinition.ParameterType.GetElementType());
            if (config == null)
            {
                base.Visit(parameterDefinition, context);
                return;
            }

            // Computed outside the delegate, so resolution and any error logging happen whether or
            // not the delegate is invoked.
            var newType = ApplyTypeReferenceUpdating(config, parameterDefinition.ParameterType);

            ApplyUpdateIfNotInVerifyMode(() => parameterDefinition.ParameterType = FixArrayTypeIfNeeded(newType, parameterDefinition.ParameterType));
        }

        protected override void Visit(VariableDefinition variableDefinition, Context context)
        {
            var config = MatchingConfigurationFor(variableDefinition.VariableType.GetElementType());
            if (config == null)
            {
                base.Visit(variableDefinition, context);
                return;
            }

            var newType = ApplyTypeReferenceUpdating(config, variableDefinition.VariableType);
            ApplyUpdateIfNotInVerifyMode(() => variableDefinition.VariableType = FixArrayTypeIfNeeded(newType, variableDefinition.VariableType));
        }

        protected override void Visit(GenericParameter genericParameter, Context context)
        {
            for (var i = 0; i < genericParameter.Constraints.Count; i++)
            {
                var config = MatchingConfigurationFor(genericParameter.Constraints[i]);
                if (config == null)
                    continue;
                // Copied for the same closure reason as in the generic argument loop.
                var currentIndex = i;
                ApplyUpdateIfNotInVerifyMode(
                    () => genericParameter.Constraints[currentIndex] = ApplyTypeReferenceUpdating(config, genericParameter.Constraints[currentIndex]));
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Only type operands of IL instructions are handled; for that role context.Data
            // carries the Instruction whose operand is replaced.
            if (context.Role != Role.OperandType)
                return;

            var config = MatchingConfigurationFor(typeReference);
            if (config == null)
                return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var instruction = (Instruction)context.Data;
                instruction.Operand = ApplyTypeReferenceUpdating(config, typeReference);
            });
        }

        private TypeReference ApplyTypeReferenceUpdating(TypeReferenceUpdateConfig config, TypeReference typeReference)
        {
            // The target reference is created in the original reference's module, then resolved to
            // confirm the type exists.
            var scope = ResolveResolvingScope(config.Target, typeReference.Scope);
            var tr = config.Target.AsTypeReference(typeReference.Module, scope);
            var resolved = tr.Resolve();
            // On failure the error is logged and the original reference is returned, so the site
            // keeps its old type.
            if (resolved == null)
            {
                updateContext.Listener.Log(LogLevel.Error, "Failed to resolve type '{0}' referenced in configuration: {1}", typeReference, config);
                return typeReference;
            }

            var imported = updateContext.Assembly.MainModule.Import(resolved);

            // By-ref is reapplied because the target is built without it; array shape is left to
            // FixArrayTypeIfNeeded.
            return typeReference.IsByReference ? imported.MakeByReferenceType() : imported;
        }

        /// <summary>
        /// Walks outward through declaring types so a nested type is caught by a rule for an
        /// enclosing type. Example: for Outer/Inner with a rule only for Outer, Inner fails, Outer
        /// matches, and the result is config.ForInnerType(Outer's namespace, Inner's hierarchical
        /// name). Returns null when no level matches.
        /// </summary>
        private TypeReferenceUpdateConfig MatchingConfigurationFor(TypeReference type)
        {
            var original = type;
            while (type != null)
            {
                var other = type.AsReferenceSpec();

                // SingleOrDefault throws if two rules match the same spec, so rules must not
                // overlap.
                var config = updateContext.Configuration.TypesToReplace.SingleOrDefault(c => c.Matches(other));
                if (config != null)
                    return original != type
                        ? config.ForInnerType(type.Namespace,
                                              original.HierarchicalName())
                        : config;

                type = type.DeclaringType;
            }
            return null;
        }

        /// <summary>
        /// Rebuilds array and by-ref-array wrappers around the updated type. Example: original ref
        /// T[] with updated ref T2; the by-ref branch takes T2, recurses with T[] to get T2[], and
        /// wraps it as ref T2[]. A plain T[] becomes T2[]; anything else is returned as is.
        /// </summary>
        private TypeReference FixArrayTypeIfNeeded(TypeReference updatedType, TypeReference originalType)
        {
            if (originalType.IsByReference && ((ByReferenceType) originalType).ElementType.IsArray)
                return FixArrayTypeIfNeeded(updatedType.GetElementType(), ((ByReferenceType) originalType).ElementType).MakeByReferenceType();
            return originalType.IsArray ? updatedType.MakeArrayType() : updatedType;
        }
    }
}
