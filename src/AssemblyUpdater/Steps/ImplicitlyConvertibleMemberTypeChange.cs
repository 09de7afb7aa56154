/*
 * Retargets calls to configured members so that the called method reference returns a new type. It
 * then queues an action that inserts numeric conversions after the call. Only call, callvirt and
 * calli instructions are handled. When no entry matches exactly, a wider lookup with a wildcard
 * component finds related references and logs them as errors without changing them.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class ImplicitlyConvertibleMemberTypeChange : PostProcessAssemblyUpdaterStepBase
	{
	    protected override void Visit(MethodReference methodReference, Context context)
	    {
	        base.Visit(methodReference, context);
	        var inst = context.Data as Instruction;
	        // Other instructions that reference a method, such as ldftn, are logged at Info level
	        // and left unchanged.
	        if (inst == null || inst.OpCode != OpCodes.Call && inst.OpCode != OpCodes.Callvirt && inst.OpCode != OpCodes.Calli)
	        {
                updateContext.Listener.Log(LogLevel.Info, "Reference to method {0} ignored in {1}", methodReference.FullName, context.Data);
                return;
            }
            var other = methodReference.FullMethodName().Parse();
            // SingleOrDefault throws if more than one configuration entry matches the parsed
            // reference.
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault(c => c.Matches(other));
	        if (config == null)
	        {
                LogIfPropertySetterForUpdatedProperty(methodReference, context, other, inst);
	            return;
	        }

	        ApplyUpdateIfNotInVerifyMode(() =>
	            {
	                // The target type is imported into the main module so the cloned reference is
	                // valid in the assembly being updated.
	                inst.Operand = methodReference.CloneWithReturnType(updateContext.Assembly.MainModule.Import(config.TargetType));
	                // Conversion injection is queued instead of run here. It receives the original
	                // reference so the conversion maps back to the old return type.
	                PostProcessors.Add(() => ImplicitNumericConversionUpdater.InjectConversionsIfRequired(
	                    updateContext, MethodBodyFrom(context), config, inst, methodReference, config.TargetType.FullName));
	            });
	    }

        private void LogIfPropertySetterForUpdatedProperty(MethodReference methodReference, Context context, MemberReferenceSpec other, Instruction inst)
        {
            // Copies the assembly, namespace, type and member name, with "*" as the fifth
            // component and null as the sixth, so an entry that matches regardless of those
            // components is found.
            var setter = new MemberReferenceSpec(other.DefiningAssembly, other.Namespace, other.TypeName, other.MemberName, "*", null, false);
            var config = updateContext.Configuration.ImplicitlyConvertibleMemberTypesToChange.SingleOrDefault(c => c.Matches(setter));
            if (config == null)
                return;
            updateContext.Listener.Log(LogLevel.Error, "Assigment to property {0} ignored in {1} IL offset {2} in assembly {3} ({4}: {5})", 
                methodReference.FullName,
                context.Parent.Data,
                inst.Offset, 
                context.Parent.Parent.Parent.Data,
                config.GetType().Name,
                config);
        }

        private static MethodBody MethodBodyFrom(Context context)
        {
            // Assumes the parent context holds the calling method's definition; any other parent
            // data fails the cast.
            return ((MethodDefinition)context.Parent.Data).Body;
        }

    }
}
