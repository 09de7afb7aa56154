/*
 * Swaps the receiver and first argument of configured instance calls, so a.M(b, c) becomes b.N(a,
 * c), with the retarget list taken from the configuration. The rewrite is queued as a
 * post-processor. When it runs, it stores the arguments and then the receiver into new locals just
 * before the call, reloads them in swapped order, and points the call at the imported replacement.
 */
using System.Collections.Generic;
using System.Linq;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
	public class MethodRetargeter : MemberReferenceReplacer
	{
    	protected override IEnumerable<MemberReferenceReplacementConfig> ConfiguredUpdates
	    {
    		get
	    	{
    			return updateContext.Configuration.MethodRetargets;
	    		}
    		}

    	public MethodRetargeter()
		{
		}

    	protected override void ApplyReplacement(MethodReference methodReference, MemberReferenceReplacementConfig configuredReplacement, Context context, MethodReference replacement, Instruction inst)
		{
    		PostProcessors.Add(() =>
			{
			var body = MethodBodyFrom(context);
			var replacementMethodDef = replacement.Resolve();
			// Only instance-to-instance retargets are rewritten; if the original call has no this
			// or the replacement is static, the body is left as it is.
			if (!methodReference.HasThis || replacementMethodDef.IsStatic)
				return;

				var il = body.GetILProcessor();

				var poppedArgs = PopArgumentsFromStack(methodReference, inst, il);
				var methodInstanceVariable = PopCallTargetReferenceFromStack(methodReference, inst, il);

				// poppedArgs is ordered last parameter first, so its final entry is the first
				// argument and is loaded first as the new receiver; the original needs at least
				// one parameter.
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, poppedArgs[poppedArgs.Count - 1]));
				il.InsertBefore(inst, il.Create(OpCodes.Ldloc, methodInstanceVariable));
				foreach (var poppedArg in poppedArgs.Take(poppedArgs.Count - 1).Reverse())
					il.InsertBefore(inst, il.Create(OpCodes.Ldloc, poppedArg));

				inst.Operand = updateContext.Assembly.MainModule.Import(replacement);
			});
		}

		static VariableDefinition PopCallTargetReferenceFromStack(MethodReference methodReference, Instruction inst,
		                                                          ILProcessor il)
		{
			return PopFromStackStoringInLocalVar(methodReference.DeclaringType, inst, il, "newTarget");
		}

		private static List<VariableDefinition> PopArgumentsFromStack(MethodReference methodReference, Instruction inst, ILProcessor il)
		{
			var poppedArgs = new List<VariableDefinition>();
			// Reverse order matches the stack, where the last argument sits on top and must be
			// stored first.
			foreach (var parameter in methodReference.Parameters.Reverse())
			{
				var poppedArg = PopFromStackStoringInLocalVar(parameter.ParameterType, inst, il);
				poppedArgs.Add(poppedArg);
			}
			return poppedArgs;
		}

		private static VariableDefinition PopFromStackStoringInLocalVar(TypeReference variableType, Instruction insertionPoint, ILProcessor il, string varName = null)
		{
			var newVar = new VariableDefinition(varName ?? string.Empty, variableType);
			il.Body.Variables.Add(newVar);
			il.InsertBefore(insertionPoint, il.Create(OpCodes.Stloc, newVar));

			return newVar;
		}
	}
}
