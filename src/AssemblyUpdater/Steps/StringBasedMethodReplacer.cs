/*
 * Replaces calls to configured methods that take a type name as a string. When an ldstr just
 * before the call names a type that resolves, the call becomes the same-named generic method
 * instantiated with that type, and the ldstr is dropped at post-processing. Otherwise the call
 * goes to a same-named method on a UnityEngine runtime helper class, which also receives a message
 * naming the assembly path and calling method. Lookup tries the callee's scope before the
 * caller's, the name as given before a UnityEngine-prefixed one, and the parsed namespace before
 * the configured one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class StringBasedMethodReplacer : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec();
            var config = updateContext.Configuration.StringBasedMethodsToReplace.SingleOrDefault(c => c.Matches(other));
            
            if (config == null) return;

            var inst = context.Data as Instruction;
            if (inst == null) return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var body = ((MethodDefinition) context.Parent.Data).Body;
                // Anything but a literal string right before the call, or a name that resolves in
                // no scope, falls back to the helper.
                var typeFromPreviousLoadstr = (inst.Previous.OpCode == OpCodes.Ldstr) ? ResolveTypeFromString(config.TargetNamespace, (string)inst.Previous.Operand, methodReference, context) : null;

                if (typeFromPreviousLoadstr == null)
                {
                    UpdateUnresolvedComponentType(methodReference, body, inst);
                }
                else
                {
                    var genericInstance = new GenericInstanceMethod(ResolveGenericMethod(methodReference));
                    genericInstance.GenericArguments.Add(typeFromPreviousLoadstr);

                    inst.Operand = updateContext.Assembly.MainModule.Import(genericInstance);
                    // Removal is deferred and stops the literal being pushed for the generic call;
                    // inst.Previous is read only when the post-processor runs.
                    PostProcessors.Add(() => body.Instructions.Remove(inst.Previous));
                }
            });
        }

        private void UpdateUnresolvedComponentType(MethodReference methodReference, MethodBody body, Instruction inst)
        {
            PostProcessors.Add(() =>
            {
                var unityEngine = updateContext.Assembly.MainModule.AssemblyReferences.Single(ar => ar.Name == "UnityEngine");
                var helperClass = ScriptUpdatingConstants.RuntimeHelperClass;
                var typeReference = new TypeReference(helperClass.Namespace, helperClass.Name, updateContext.Assembly.MainModule, unityEngine);
                var type = updateContext.Assembly.MainModule.Import(typeReference).Resolve();
                // The helper is picked by name and by a first parameter typed as the original
                // declaring type; Single throws if none or several match.
                var helperMethodReference = updateContext.Assembly.MainModule.Import(type.Methods.Single(m => m.Name == methodReference.Name && m.Parameters[0].ParameterType.FullName == methodReference.DeclaringType.FullName));

                var precedingVar = new VariableDefinition(methodReference.DeclaringType);
                body.Variables.Add(precedingVar);
                var formatVar = new VariableDefinition(TypeSystem.String);
                body.Variables.Add(formatVar);

                var il = body.GetILProcessor();

                // On entry the stack holds the receiver, then the string argument; both are
                // spilled so the message can be built between them, leaving receiver, message,
                // original string for the helper.
                il.InsertBefore(inst, il.Create(OpCodes.Stloc, formatVar));
                il.InsertBefore(inst, il.Create(OpCodes.Stloc, precedingVar));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, precedingVar));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, "Assembly: {0} Method: {1}"));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_2));
                // The two-element array fills Format's array parameter, yielding "Assembly: <path>
                // Method: <caller full name>".
                il.InsertBefore(inst, il.Create(OpCodes.Newarr, TypeSystem.String));
                il.InsertBefore(inst, il.Create(OpCodes.Dup));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_0));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, updateContext.AssemblyPath));
                il.InsertBefore(inst, il.Create(OpCodes.Stelem_Ref));
                il.InsertBefore(inst, il.Create(OpCodes.Dup));
                il.InsertBefore(inst, il.Create(OpCodes.Ldc_I4_1));
                il.InsertBefore(inst, il.Create(OpCodes.Ldstr, body.Method.FullName));
                il.InsertBefore(inst, il.Create(OpCodes.Stelem_Ref));
                il.InsertBefore(inst, il.Create(OpCodes.Call, StringFormatMethod()));
                il.InsertBefore(inst, il.Create(OpCodes.Ldloc, formatVar));
                il.Replace(inst, il.Create(OpCodes.Call, helperMethodReference));
            });
        }

        private TypeReference ResolveTypeFromString(string configuredNamespace, string typeName, MethodReference methodReference, Context context)
        {
            var resolutionScopes = CollectCandidateScopes(methodReference, context.Parent.Data as MethodDefinition).ToArray();

            // For "Foo" this tries Foo, then UnityEngine.Foo, each across both scopes.
            return
                ResolveTypeFromStringInternal(configuredNamespace, typeName, resolutionScopes) ??
                ResolveTypeFromStringInternal(configuredNamespace, "UnityEngine." + typeName, resolutionScopes);
        }

        private TypeReference ResolveTypeFromStringInternal(string configuredNamespace, string typeName, IEnumerable<IMetadataScope> resolutionScopes)
        {
            var typeSpec = typeName.ParseType();
            // Select is lazy, so FirstOrDefault stops at the first scope that resolves.
            return resolutionScopes.Select(scope => ResolveTypeReferenceIn(configuredNamespace, typeSpec, scope))
                .FirstOrDefault(resolved => resolved != null);
        }

        private IEnumerable<IMetadataScope> CollectCandidateScopes(MethodReference callee, MethodDefinition caller)
        {
            // The callee's scope comes first, so a type there wins over one in the calling
            // assembly.
            yield return callee.DeclaringType.Scope;
            yield return caller.DeclaringType.Scope;
        }

        private MethodReference ResolveGenericMethod(MethodReference method)
        {
            var type = method.DeclaringType.Resolve();
            // Returns null when the type declares no generic method of that name; several make
            // SingleOrDefault throw.
            return type.Methods.SingleOrDefault(m => m.Name == method.Name && m.HasGenericParameters);
        }

        private TypeReference ResolveTypeReferenceIn(string configuredNamespace, MemberReferenceSpec typeSpec, IMetadataScope scope)
        {
            var typeRef = new TypeReference(typeSpec.Namespace, typeSpec.TypeName, updateContext.Assembly.MainModule, scope);
            var typeDef = typeRef.Resolve();
            if (typeDef == null)
            {
                // The fallback keeps the parsed type name but uses the configured namespace.
                typeRef = new TypeReference(configuredNamespace, typeSpec.TypeName, updateContext.Assembly.MainModule, scope);
                typeDef = typeRef.Resolve();
            }

            // Yields the resolved definition or null, never an unresolved reference.
            return typeDef;
        }

        private MethodReference StringFormatMethod()
        {
            // Selects the Format overload taking a format string and an array.
            return updateContext.Assembly.MainModule.Import(TypeSystem.String.Resolve().Methods.Single(m => m.Name == "Format" && m.Parameters.Count == 2 && m.Parameters[1].ParameterType.IsArray));
        }
    }
}
