/*
 * Removes calls to configured methods from IL while keeping the evaluation stack balanced. For
 * each matching reference, it queues an action that pops the call's arguments, and the instance
 * receiver if there is one, into newly added local variables. The action then replaces the call
 * itself with either a nop or the store of the receiver.
 */
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    internal class MemberReferenceRemover : PostProcessAssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.FullName.Parse();
            // SingleOrDefault throws if more than one removal entry matches the parsed reference.
            var config = updateContext.Configuration.MemberReferencesToRemove.SingleOrDefault(c => c.Matches(other));
            if (config == null)
                return;
            this.ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var inst = context.Data as Instruction;
                    var methodDefinition = context.Parent.Data as MethodDefinition;
                    var methodBody = methodDefinition.Body;
                    var ilProcessor = methodBody.GetILProcessor();
                    this.PostProcessors.Add(() =>
                        {
                            // Arguments are pushed left to right, so the last one is on top of the
                            // stack. Iterating the parameters in reverse and inserting each store
                            // before the call pops them in order: for Foo(a, b), the stores run b,
                            // then a.
                            foreach (var parameter in methodReference.Parameters.Reverse())
                            {
                                var variableDefinition = new VariableDefinition(VarNameFor(methodReference.Name, inst.SequencePoint), parameter.ParameterType);
                                methodBody.Variables.Add(variableDefinition);
                                var storeArgument = Instruction.Create(OpCodes.Stloc, variableDefinition);
                                ilProcessor.InsertBefore(inst, storeArgument);
                            }
                            // Static methods have no receiver, so once the arguments are stored
                            // the call becomes a nop.
                            if (!methodReference.HasThis)
                            {
                                ilProcessor.Replace(inst, Instruction.Create(OpCodes.Nop));
                                return;
                            }
                            var varDef = new VariableDefinition(VarNameFor(methodReference.Name, inst.SequencePoint), methodReference.DeclaringType);
                            methodBody.Variables.Add(varDef);
                            var clearVar = Instruction.Create(OpCodes.Stloc, varDef);
                            // For instance methods, the call itself becomes the store of the
                            // receiver, which is the last operand left on the stack.
                            ilProcessor.Replace(inst, clearVar);
                        });
                });
        }

        private string VarNameFor(string name, Mono.Cecil.Cil.SequencePoint sequencePoint)
        {
            // Without a sequence point, a new one with a null document is used, so its default
            // line and column feed the generated name.
            var sp = sequencePoint ?? new Mono.Cecil.Cil.SequencePoint(null);
            return UniqueNameProvider.Instance.MakeName(name, sp.StartLine, sp.StartColumn);
        }
    }
}
