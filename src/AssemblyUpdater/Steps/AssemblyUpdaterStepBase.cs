/*
 * Base class for pipeline steps. Apply stores the context and walks the assembly with the Cecil
 * visitor, so overridden visit methods can use updateContext. The helpers record a needed change,
 * cancelling instead of applying in Verify mode, and resolve the assembly a configured member
 * should come from.
 */
using System;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class AssemblyUpdaterStepBase : Visitor, IAssemblyUpdaterStep
    {
        protected AssemblyUpdaterContext updateContext;
        protected TypeSystem TypeSystem { get { return updateContext.Assembly.MainModule.TypeSystem; } }

        public virtual void Apply(AssemblyUpdaterContext context)
        {
            updateContext = context;
            updateContext.Assembly.Accept(this);
        }

        protected void ApplyUpdateIfNotInVerifyMode(Action action)
        {
            // RequireUpdate is set in both modes. In Verify mode Cancel also stops the pipeline at
            // the first needed change, which is all CheckForObsoleteAPIUsage needs.
            updateContext.RequireUpdate = true;
            if (updateContext.Mode == UpdaterMode.Apply)
            {
                action.Invoke();
            }
            else
            {
                updateContext.Cancel = true;
            }
        }

        /// <summary>
        /// A blank DefiningAssembly keeps the source scope. A name that cannot be resolved is
        /// logged, cancels processing and returns null, so callers must check for null.
        /// </summary>
        protected IMetadataScope ResolveResolvingScope(MemberReferenceSpec target, IMetadataScope sourceScope)
        {
            if (string.IsNullOrWhiteSpace(target.DefiningAssembly))
                return sourceScope;

            var resolvingScope = updateContext.Assembly.MainModule.AssemblyResolver.Resolve(target.DefiningAssembly);
            if (resolvingScope == null)
            {
                updateContext.Listener.Log(LogLevel.Error, 
                    "Could not resolve assembly '{0}' referenced in configuration: {1}",
                    target.DefiningAssembly,
                    target);
                updateContext.Cancel = true;
                return null;
            }
            return resolvingScope.MainModule;
        }
    }
}
