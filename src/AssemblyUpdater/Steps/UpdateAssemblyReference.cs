/*
 * Retargets one referenced assembly to a new version. Apply swaps the module's existing reference
 * of that name for a fresh AssemblyNameReference, flags the context as needing an update, then
 * walks the assembly. During the walk, Visit rebinds base types and member declaring types still
 * scoped to another version of that assembly.
 */
using System;
using System.Linq;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class UpdateAssemblyReference : Visitor, IAssemblyUpdaterStep
    {
        private readonly AssemblyNameReference newVersion;

        public UpdateAssemblyReference(string assemblyName, Version version)
        {
            newVersion = new AssemblyNameReference(assemblyName, version);
        }

        public void Apply(AssemblyUpdaterContext context)
        {
            var references = context.Assembly.MainModule.AssemblyReferences;
            // Single throws unless exactly one reference has this name.
            var currentVersion = references.Single(anr => anr.Name == newVersion.Name);
            references.Remove(currentVersion);
            references.Add(newVersion);

            context.RequireUpdate = true;

            context.Assembly.Accept(this);
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            // Nested parts are visited before this reference is checked.
            base.Visit(typeReference, context);

            var assemblyReference = typeReference.Scope as AssemblyNameReference;

            if (assemblyReference == null)
                return;

            // Skips references to other assemblies and those already at the new version.
            if (assemblyReference.Name != newVersion.Name || assemblyReference.Version == newVersion.Version)
                return;

            switch (context.Role)
            {
                case Role.BaseType:
                    var type = context.Data as TypeDefinition;
                    // The replacement keeps only namespace and name and is scoped to the reference
                    // object added in Apply.
                    type.BaseType = new TypeReference(typeReference.Namespace, typeReference.Name, type.Module,
                        newVersion);
                    break;
                case Role.TypeCast:
                    var forAssignment = context.Data as MemberReference;
                    forAssignment.DeclaringType = new TypeReference(typeReference.Namespace, typeReference.Name,
                        forAssignment.Module, newVersion);
                    break;
                // Variable types are left unchanged.
                case Role.Variable:
                    break;
                default:
                    // Any other role aborts the walk with NotSupportedException.
                    throw new NotSupportedException(String.Format("Role: {0} Data: {1}", context.Role, context.Data));
            }
        }
    }
}
