/*
 * Rewrites method and field references held by IL instructions according to configured
 * member-replacement rules. Each visited reference is turned into a spec and matched against the
 * configuration. A field match or a plain method rename is applied by swapping the instruction's
 * operand in place. Other method matches have their target type and method resolved through Cecil,
 * building a reference from the configured signature and taking any wildcard parts from the
 * original call. The IL edits for those are queued on PostProcessors rather than done during the
 * visit, and every update passes through ApplyUpdateIfNotInVerifyMode, while an unresolvable type
 * sets the context's Cancel flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MemberReferenceReplacer : PostProcessAssemblyUpdaterStepBase
	{
		/// <summary>
		/// Strips an accessor prefix directly after "::" and any parenthesized argument list, so
		/// "System.Int32 N.T::get_P()" becomes "System.Int32 N.T::P"; both named groups are
		/// replaced with empty text.
		/// </summary>
		private static Regex extraPropertyInfoRegex = new Regex(@"(?:(?<=::)(?<prop_method>get_|set_))|(?<args>\(.*\))", RegexOptions.Compiled);

		/// <summary>
		/// Virtual so a subclass can supply its own rule set; every lookup below reads it afresh.
		/// </summary>
		protected virtual IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates => updateContext.Configuration.MemberReferencesToReplace;

		public MemberReferenceReplacer() :
			base()
		{
		}

		protected override void Visit(MethodReference methodReference, Context context)
		{
			// Only references reached as an instruction operand are rewritten; any other context
			// data is ignored.
			var inst = context.Data as Instruction;
			if (inst == null) return;

			var replacement = MemberReferenceReplacementFor(methodReference);
			if (replacement == null) return;

			//Either apply our update, or note it as required to complete migration in "verify" mode
			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var betterNameSameType = methodReference.FixMethodName(replacement.Target.MemberName);

				// Fast path: a non-generic call whose rule only renames, and whose return type
				// name equals the target's (or whose target type is blank), keeps its declaring
				// type and signature, so cloning with the new name suffices and nothing is
				// resolved.
				if (!methodReference.IsGenericInstance && replacement.IsSimpleNameReplacement() && 
					(methodReference.ReturnType.Name == replacement.Target.ElementType.TypeName || string.IsNullOrWhiteSpace(replacement.Target.ElementType.TypeName)))
				{
					inst.Operand = methodReference.CloneWithName(betterNameSameType);
					return;
				}

				// A failed type resolution has already logged and cancelled; a null method here is
				// only logged, with the calling method and instruction.
				var resolvedTargetType = ResolvedTargetType(replacement, methodReference);
				var resolvedReplacement = ResolveReplacement(replacement, resolvedTargetType, methodReference);
				if(resolvedReplacement == null)
				{
					updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve replacement method {0} in{3}{1}{3}\t{2}", replacement.Target, MethodBodyFrom(context).Method.FullName, inst.DebugInfo(), Environment.NewLine);
					return;
				}

				ApplyReplacement(methodReference, replacement, context, resolvedReplacement, inst);
			});
		}

		protected override void Visit(FieldReference fieldReference, Context context)
		{

			var inst = context.Data as Instruction;
			if (inst == null) return;

			var other = fieldReference.DeclaringType.AsReferenceSpec();
			// SingleOrDefault throws if two rules match the same declaring type and field name;
			// field rules only rename, so the declaring type stays the same.
			var replacement = ConfiguredUpdates.SingleOrDefault(c => c.Source.DeclaringType.Matches(other) && c.Source.MemberName == fieldReference.Name);
			if (replacement == null) return;
			if (fieldReference.Name != replacement.Source.MemberName) return;

			//Either apply our update, or note it as required to complete migration in "verify" mode
			ApplyUpdateIfNotInVerifyMode(() =>
			{
				var betterName = replacement.Target.MemberName;
				inst.Operand = fieldReference.CloneWithName(betterName);
			});
		}

		/// <summary>
		/// Returns the single rule whose source matches the reference; accessor names are matched
		/// only against property rules, and all other names only against method rules.
		/// </summary>
		private MemberReferenceReplacementConfig MemberReferenceReplacementFor(MethodReference methodReference)
		{
			//For some reason, extra args sometimes still make it to these handlers,
			//and therefore match the configured ones. Probably should make these fail
			//somehow, but they at least shouldn't match correctly
			if (methodReference.Name.StartsWith("get_") || methodReference.Name.StartsWith("set_"))
			{
				// The accessor becomes a property spec such as N.T::P, so one rule written against
				// the property matches both its getter and setter.
				var prop = extraPropertyInfoRegex.Replace(methodReference.FullName, m => m.Groups["prop_method"].Success || m.Groups["args"].Success ? "" : m.Value).Parse();
				return ConfiguredUpdates.Where(c => !c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(prop));
			}
			else
			{
				// A generic instance call is reduced to its element method, so rules match on
				// generic parameter names such as "T" rather than on the concrete arguments at
				// each call site; return and parameter types that are generic parameters are also
				// matched by name.
				methodReference = methodReference.GetElementMethod();
				var method = new MemberReferenceSpec(
					null,
					methodReference.DeclaringType.Namespace,
					methodReference.DeclaringType.Name,
					methodReference.Name,
					methodReference.ReturnType.IsGenericParameter ? methodReference.ReturnType.Name : methodReference.ReturnType.FullName,
					methodReference.Parameters.Select(p => p.ParameterType.IsGenericParameter ? p.ParameterType.Name : p.ParameterType.FullName.Replace("0...", string.Empty)),
					true);
				if (methodReference.HasGenericParameters)
				{
					// Generic parameter names are attached so that rules declaring generic
					// arguments can match.
					method.GenericArguments = methodReference.GenericParameters.Select(ga => ga.Name).ToList();
				}
				return ConfiguredUpdates.Where(c => c.Source.IsMethod).SingleOrDefault(c => c.Source.Matches(method));
			}
		}

		/// <summary>
		/// Validation runs at once and may throw; the IL edits are queued on PostProcessors and
		/// later run against the caller's body, found through the context.
		/// </summary>
		protected virtual void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
		{
			var resolved = replacement.Resolve();

			ValidateReplacement(configuredReplacement, resolved);

			PostProcessors.Add(() =>
			{
				var ilProcessor = MethodBodyFrom(context).GetILProcessor();

				// Instance call mapped onto a plain static method: the receiver lies below the
				// arguments, so the arguments are spilled to new locals (last argument first,
				// since it is on top), the receiver is popped and the arguments are reloaded in
				// order. For obj.M(a, b) this inserts stloc b', stloc a', pop, ldloc a', ldloc b'.
				if (methodReference.HasThis && resolved.IsStatic && !resolved.IsExtensionMethod())
				{
					// ldftn takes no arguments, so no locals are made; the pop removes the object
					// pushed ahead of it, and ReplaceInstanceMemberWithStatic pushes null in its
					// place.
					var args = inst.OpCode == OpCodes.Ldftn ? new VariableDefinition[0] : methodReference.Parameters.Reverse().Select(p => new VariableDefinition(p.ParameterType)).ToArray();
					foreach (var arg in args)
					{
						ilProcessor.Body.Variables.Add(arg);
						ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Stloc, arg));
					}
					ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Pop));
					foreach (var arg in args.Reverse())
						ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldloc, arg));
					// inst is reassigned because a call is swapped for a new instruction, and the
					// stack and conversion steps below must act on that new instruction.
					inst = ReplaceInstanceMemberWithStatic(inst, ilProcessor, replacement);
				}
				else
				{
					// Same-shape case: only the operand changes, to the replacement imported into
					// the main module, and the opcode is kept.
					inst.Operand = updateContext.Assembly.MainModule.Import(replacement);
				}

				RebalanceStackIfNeeded(methodReference, replacement, ilProcessor, inst);
				InjectNumericConversions(methodReference, configuredReplacement, MethodBodyFrom(context), inst);
			});

		}

		private void RebalanceStackIfNeeded(MethodReference methodReference, MethodReference resolvedReplacement, ILProcessor il, Instruction insertPoint)
		{
			var voidType = updateContext.Assembly.MainModule.TypeSystem.Void;
			// The original returned void, so the surrounding code expects nothing on the stack; a
			// replacement that returns a value gets a pop inserted right after the call.
			if (methodReference.ReturnType.FullName == voidType.FullName && resolvedReplacement.ReturnType.FullName != voidType.FullName)
			{
				il.InsertAfter(insertPoint, Instruction.Create(OpCodes.Pop));
			}
		}

		private Instruction ReplaceInstanceMemberWithStatic(Instruction inst, ILProcessor ilProcessor, MethodReference resolvedTarget)
		{
			if (inst.OpCode == OpCodes.Ldftn)
			{
				// The null pushed before ldftn becomes the delegate's target object, as a delegate
				// over a static method takes a null target.
				ilProcessor.InsertBefore(inst, Instruction.Create(OpCodes.Ldnull));
				inst.Operand = updateContext.Assembly.MainModule.Import(resolvedTarget);
			}
			else
			{
				// A fresh call instruction takes the old one's place via ILProcessor.Replace, so
				// callvirt also becomes call; the new instruction is returned to the caller.
				var newInst = Instruction.Create(OpCodes.Call, updateContext.Assembly.MainModule.Import(resolvedTarget));
				ilProcessor.Replace(inst, newInst);
				inst = newInst;
			}
			return inst;
		}

		protected void InjectNumericConversions(MethodReference methodReference, MemberReferenceReplacementConfig replacement, MethodBody caller, Instruction inst)
		{
			// A wildcard target type keeps the original return type, so no conversion can be
			// needed.
			if (replacement.Target.ElementType.IsWildcard()) return;

			ImplicitNumericConversionUpdater.InjectConversionsIfRequired(updateContext, caller, replacement, inst, methodReference, replacement.Target.ElementType.FullyQualifiedName);
		}

		protected static MethodBody MethodBodyFrom(Context context)
		{
			// The parent of an instruction's context is the method definition whose body is being
			// visited; the cast throws if it is anything else.
			return ((MethodDefinition)context.Parent.Data).Body;
		}

		private void ValidateReplacement(MemberReferenceReplacementConfig configuredReplacement, MethodDefinition replacement)
		{
			// Rejects an instance replacement declared on a type other than the configured target
			// when the rule names a target type; since this runs before queueing, the exception
			// surfaces during the visit.
			if (!replacement.IsStatic && replacement.DeclaringType.FullName != configuredReplacement.Target.DeclaringType.FullyQualifiedName && !string.IsNullOrWhiteSpace(configuredReplacement.Target.TypeName))
			{
				throw new Exception($"Non static member replacement ('{configuredReplacement.Target}') is not supported in current version.");
			}
		}

		private TypeDefinition ResolvedTargetType(MemberReferenceReplacementConfig replacement, MethodReference originalMethod)
		{
			// Namespace and scope are derived from the configured target together with the
			// original declaring type's namespace and scope; a pure rename takes the source type's
			// updated name from the configuration instead of the target's type name.
			var @namespace = replacement.Target.ResolveNamespace(originalMethod.DeclaringType.Namespace);
			var resolvingScope = ResolveResolvingScope(replacement.Target, originalMethod.DeclaringType.Scope);
			var simpleTypeName = replacement.IsSimpleNameReplacement() ? replacement.UpdatedSourceTypeName(updateContext.Configuration) : replacement.Target.TypeName;

			return ResolveTypeDefinition(@namespace, simpleTypeName, originalMethod.Module, resolvingScope);
		}

		private TypeDefinition ResolveTypeDefinition(string @namespace, string simpleTypeName, ModuleDefinition module, IMetadataScope resolvingScope)
		{
			var targetTypeReference = new TypeReference(@namespace, simpleTypeName, module, resolvingScope);
			// Resolve returns null when the type cannot be found, which logs a warning, sets
			// updateContext.Cancel and hands null back to every caller.
			TypeDefinition resolvedTarget = targetTypeReference.Resolve();

			if(resolvedTarget != null) return resolvedTarget;

			updateContext.Listener.Log(LogLevel.Warning, "Failed to resolve type '{0}'", targetTypeReference.FullName);
			updateContext.Cancel = true;
			return null;
		}

		private MethodReference ResolveReplacement(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod)
		{
			if (resolvedTargetType == null) return null;

			//Check for property first
			var targetProperty = resolvedTargetType.Properties.SingleOrDefault(p => replacement.Target.Matches(p.AsReferenceSpec()));
			if (targetProperty != null)
			{
				return originalMethod.ReturnType == TypeSystem.Void ? targetProperty.SetMethod : targetProperty.GetMethod;
			}

			var newName = replacement.Target.MemberName;

			if (replacement.Target.HasGenericArguments)
			{
				return ResolveGenericMethod(replacement, resolvedTargetType, originalMethod, newName);
			}

			var targetTypeSpec = replacement.Target.ElementType;
			// A wildcard return type keeps the original call's return type; other types are
			// resolved, honouring any defining assembly. Import followed by Resolve yields the
			// definition, or null when no method with this name and signature exists.
			var reference = new MethodReference(
				newName,
				targetTypeSpec.IsWildcard() ? originalMethod.ReturnType : TypeReferenceFor(targetTypeSpec, resolvedTargetType),
				resolvedTargetType
			);
			AddParametersToReference(reference, originalMethod, replacement, resolvedTargetType);

			var imported = updateContext.Assembly.MainModule.Import(reference);
			return imported.Resolve();
		}
		/// <summary>
		/// Order matters: generic parameters are added first because SetReturnType and
		/// AddParametersToReference index into them, and GenericReturnTypeFor inspects the original
		/// return type set here at construction.
		/// </summary>
		private MethodReference ResolveGenericMethod(MemberReferenceReplacementConfig replacement, TypeDefinition resolvedTargetType, MethodReference originalMethod, string newName)
		{
			var method = new MethodReference(
				newName, 
				originalMethod.ReturnType,
				resolvedTargetType
			);
			AddGenericArgumentsTo(method, replacement.Target.GenericArguments);
			SetReturnType(method, replacement, resolvedTargetType, originalMethod);
			AddParametersToReference(method, originalMethod, replacement, resolvedTargetType);

			return MakeGenericInstanceMethod(method, originalMethod);
		}
		private GenericInstanceMethod MakeGenericInstanceMethod(MethodReference method, MethodReference originalMethod)
		{
			var resolvedMethod = updateContext.Assembly.MainModule.Import(method).Resolve();
			if(resolvedMethod == null) return null;

			var genericInst = new GenericInstanceMethod(resolvedMethod);

			// The original must be a GenericInstanceMethod or the cast throws; its concrete
			// arguments are copied in order, so a call to M<int> becomes N<int>.
			var oldMethodInst = ((GenericInstanceMethod) originalMethod);
			foreach (var genericArg in oldMethodInst.GenericArguments)
			{
				genericInst.GenericArguments.Add(genericArg);
			}
			return genericInst;
		}

		private void SetReturnType(MethodReference method, IUpdateWithTarget update, TypeDefinition resolvedTargetType, IMethodSignature originalMethod)
		{
			var type = update.Target.ElementType;
			// GetElementType strips array and by-ref wrappers, so a return type of T[] is still
			// recognised as generic.
			var oldType = originalMethod.ReturnType.GetElementType() ?? originalMethod.ReturnType;

			method.ReturnType = oldType.IsGenericParameter ?
							GenericReturnTypeFor(method, update.Target) :
							type.IsWildcard() ? originalMethod.ReturnType : TypeReferenceFor(type, resolvedTargetType);
		}

		private static TypeReference GenericReturnTypeFor(MethodReference method, MemberReferenceSpec target)
		{
			if (target.ElementType.IsWildcard()) return (GenericParameter) method.ReturnType;
			// Example: target generic arguments ["T", "U"] with element type "U" pick
			// GenericParameters[1], and an array original return wraps it as U[]. The element type
			// name must be one of the generic argument names.
			var generic = method.GenericParameters[target.GenericArguments.IndexOf(target.ElementType.TypeName)];
			if(method.ReturnType.IsArray) return generic.MakeArrayType();
			return generic;
		}

		private static void AddGenericArgumentsTo(MethodReference reference, IEnumerable<string> genericArguments)
		{
			var generics = genericArguments.Select(name => new GenericParameter(name, reference));

			foreach (var generic in generics) reference.GenericParameters.Add(generic);
		}
		
		//It's tricky to express extension method calls from new method, since the target type for the method
		//will be defined as wildcard *. We need to be able to specify that the parameter after the '*' is intended
		//to be the target of the extension method
		private void AddParametersToReference(MethodReference reference, MethodReference originalMethod, IUpdateWithTarget replacement, TypeDefinition resolvedTargetType)
		{
			// Walks the configured parameter types, consuming one original parameter for each
			// except an extension target. Config ["N.T", "System.Int32"] for N.T::M(int) gives
			// (N.T, int), with the first taken from the declaring type.
			var paramTypes = replacement.Target.ParameterTypes.ToArray();
			var parameters = originalMethod.Parameters.GetEnumerator();

			for (int i = 0; i < paramTypes.Length; i++)
			{
				TypeReference ptype;
				if (IsExtensionMethodTarget(originalMethod, i, paramTypes))
				{
					ptype = originalMethod.DeclaringType;
				}
				else
				{
					parameters.MoveNext();
					ptype = parameters.Current.ParameterType;

					if (ptype.IsGenericParameter)
					{
						// An original parameter whose type is a generic parameter always becomes
						// the reference's first generic parameter, whatever its position.
						reference.Parameters.Add(new ParameterDefinition(reference.GenericParameters[0]));
						continue;
					}
				}
				var param = ParameterDefinitionFor(paramTypes[i], resolvedTargetType, ptype);
				reference.Parameters.Add(param);
			}
		}

		private static bool IsExtensionMethodTarget(MethodReference originalMethod, int paramIndex, string[] paramTypes)
		{
			//It gets weird when the method being replaced is an extension method and the type
			//of the new method we've been asked to replace it with has had its namespace changed
			//since we can't know that the namespace should be changed in the spec unless 
			//we're 'like' the new method in some way.

			//We know this is an extension method because the number of specified parameter types
			//is one more than the actual number of parameters of the the method being called
			return paramIndex == 0 && paramTypes.Length == originalMethod.Parameters.Count + 1 &&
					paramTypes[paramIndex] == originalMethod.DeclaringType.FullName;
		}

		private ParameterDefinition ParameterDefinitionFor(string typeName, TypeDefinition resolutionScope, TypeReference originalParamType)
		{
			var targetType = MemberReferenceParser.ParseType(typeName);
			// A wildcard keeps the call's own parameter type at that position; any other name is
			// resolved as a type.
			var reference = (targetType.IsWildcard()) ? originalParamType : TypeReferenceFor(targetType, resolutionScope);
			return new ParameterDefinition(reference);
		}

		private TypeReference TypeReferenceFor(MemberReferenceSpec typeSpec, TypeDefinition resolutionScope)
		{
			// A configured defining assembly is looked up by name among the resolution type's
			// module's assembly references; otherwise the resolution type's own scope is used.
			var resolvingScope = !string.IsNullOrWhiteSpace(typeSpec.DefiningAssembly) ?
				resolutionScope.Module.AssemblyReferences.FirstOrDefault(ar => ar.Name == typeSpec.DefiningAssembly) :
				resolutionScope.Scope;
			var type = ResolveTypeDefinition(typeSpec.Namespace, typeSpec.TypeName, updateContext.Assembly.MainModule, resolvingScope);
			// Array types are built from the resolved element type.
			return typeSpec.IsArray ? type.MakeArrayType() : type;
		}
	}
}
