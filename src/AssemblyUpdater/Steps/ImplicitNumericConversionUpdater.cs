/*
 * Inserts IL conversion opcodes directly after a call whose return type has been changed. They
 * convert the value the call leaves on the stack back to the original primitive return type that
 * the following code expects. Void and generic return types return false with no change. Other
 * non-primitive return types are logged as errors and cancel the update.
 */
using AssemblyUpdater.Core;
using APIUpdater.Framework.Configuration;
using Mono.Cecil;
using Mono.Cecil.Cil;
using System;

namespace AssemblyUpdater.Steps
{
    public class ImplicitNumericConversionUpdater
    {
        public static bool InjectConversionsIfRequired(AssemblyUpdaterContext context, MethodBody caller, UpdateStepConfig config, Instruction inst, MethodReference originalMethod, string targetType)
        {
            if (originalMethod.ReturnType.Equals(context.Assembly.MainModule.TypeSystem.Void) || originalMethod.ReturnType.IsGenericParameter)
                return false;
            if (!originalMethod.ReturnType.IsValueType || !originalMethod.ReturnType.IsPrimitive)
            {
                context.Listener.Log(APIUpdater.Framework.Log.LogLevel.Error,
                    "Member type change not supported: {0} in {1} IL offset {2} in assembly {3}", config,
                    caller.Method.FullName, inst.Offset, context.Assembly);
                context.Cancel = true;
                return false;
            }

            // Maps from the new target type to the original return type. For example, target Int32
            // with original Int64 yields conv.i8.
            var conversions = IntegralTypeConversions.MapConversion(Type.GetType(targetType), Type.GetType(originalMethod.ReturnType.FullName));

            var ilProcessor = caller.GetILProcessor();
            var afterInst = inst;
            foreach (var op in conversions)
            {
                var newInst = Instruction.Create(op);
                // afterInst moves to each inserted opcode, so a pair such as conv.r.un, conv.r4
                // stays in order after the call.
                ilProcessor.InsertAfter(afterInst, newInst);
                afterInst = newInst;
            }
            return true;
        }
    }
}
