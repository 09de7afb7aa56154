/*
 * Rewrites calls to a configured property getter into calls to a generic GetComponent<T>() on the
 * getter's declaring type, with T set to the getter's return type, and logs each replacement at
 * debug level. The configuration names the property, so matching builds a spec whose member name
 * is get_ plus that name.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class ReplacePropertyGetWithGenericMethod : AssemblyUpdaterStepBase
    {
        public ReplacePropertyGetWithGenericMethod()
        {
            
        }

        protected override void Visit(MethodReference methodReference, Context context)
        {
            var other = methodReference.AsReferenceSpec();
            var config =
                updateContext.Configuration.PropertiesToReplace.SingleOrDefault(
                    c => MemberToReplaceFor(c, "get_" + c.Source.MemberName).Matches(other));
            if (config == null) return;

            ApplyUpdateIfNotInVerifyMode(() =>
            {
                var instruction = (Instruction)context.Data;
                // Only the operand changes, so whatever the getter call took from the stack is now
                // passed to GetComponent<T>.
                instruction.Operand = updateContext.Assembly.MainModule.Import(GetGetComponentMethodFor(methodReference));

                var definingMethod = (MethodDefinition)context.Parent.Data;
                updateContext.Listener.Log(APIUpdater.Framework.Log.LogLevel.Debug, 
                    "Property access to '{0}' in '{1}' replaced with '{2}'.", methodReference.FullName, definingMethod.FullName, instruction.Operand);
            });
        }

        private GenericInstanceMethod GetGetComponentMethodFor(MethodReference originalMethod)
        {
            var definingType = originalMethod.DeclaringType.Resolve();
            // Only methods declared on the resolved type itself are searched; none throws below,
            // and more than one generic GetComponent makes SingleOrDefault throw.
            var getComponentMethod = definingType.Methods.SingleOrDefault(m => m.Name == "GetComponent" && m.HasGenericParameters);
            if (getComponentMethod == null)
            {
                throw new Exception("Cannot find method GetComponent<T>() on " + definingType.FullName);
            }

            var getComponentInst = new GenericInstanceMethod(getComponentMethod);
            getComponentInst.GenericArguments.Add(originalMethod.ReturnType);
            return getComponentInst;
        }

        private static MemberReferenceSpec MemberToReplaceFor(PropertyGetReplacementConfig config,
            string propertyGetterMethod)
        {
            return new MemberReferenceSpec(config.Source.DefiningAssembly, config.Source.Namespace,
                config.Source.TypeName, propertyGetterMethod, config.Source.ElementType);
        }
    }
}
