/*
 * Removes configured parameters from call sites. For a matching call, every argument is stored
 * into a fresh local, only the kept ones are reloaded, and the call is pointed at a cloned
 * reference without the removed parameters. The rewrite runs at PostProcess and throws if the
 * shortened signature does not resolve.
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
    class MethodSignatureChanger : PostProcessAssemblyUpdaterStepBase
    {
		protected override void Visit(MethodReference methodReference, Context context)
		{
			if (context.Role != Role.MethodArgument) return;

			var candidate = methodReference.AsReferenceSpec();
			var config = updateContext.Configuration.MethodSignatureChanges.SingleOrDefault(c => c.Matches(candidate));
			if (config == null) return;

			var ilCall = (Instruction) context.Data;
			if (ilCall.OpCode.Code != Code.Call && ilCall.OpCode.Code != Code.Calli && ilCall.OpCode.Code != Code.Callvirt) return;

			PostProcessors.Add(() =>
			{
				var updated = methodReference.Clone();

				// Indices are removed highest first so earlier removals do not shift later ones;
				// {0, 2} removes 2, then 0.
				var removals = config.Removals.OrderBy(i => i).Reverse().ToList();
				foreach (var removal in removals)
				{
					updated.Parameters.RemoveAt(removal);
				}

				var currentMethodBody = ((MethodDefinition) context.Parent.Data).Body;
				var il = currentMethodBody.GetILProcessor();

				var pops = new List<VariableDefinition>();
				for (var i = methodReference.Parameters.Count - 1; i >= 0; i--)
				{
					var parameter = new VariableDefinition("p_" + ilCall.Offset + "_" + i, methodReference.Parameters[i].ParameterType);
					currentMethodBody.Variables.Add(parameter);

					il.InsertBefore(ilCall, il.Create(OpCodes.Stloc, parameter));
					// A removed index is stored but never reloaded: M(a, b, c) with removal 1
					// stores c, b, a, keeps c and a, and reloads a, c.
					if (!removals.Remove(i))
					{
						pops.Add(parameter);
					}
				}

				foreach (var par in pops.AsEnumerable().Reverse())
				{
					il.InsertBefore(ilCall, il.Create(OpCodes.Ldloc, par));
				}

				if (updated.Resolve() == null)
				{
					throw new Exception($"Failed to resolve method after removing arguments. Original: {methodReference}, Updated: {updated}");
				}

				ilCall.Operand = updated;
			});
		}
    }
}
