/*
 * Renames configured properties so that their first letter is upper case, both where a property is
 * declared and where IL calls its accessors. Each visit looks up the single PropertiesToFixCasing
 * entry whose declaring type matches and whose property name matches or is a wildcard. A matching
 * declaration is renamed in place. At a call site, the instruction instead gets a cloned method
 * reference that carries the new name.
 */
using System;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class CamelCasePropertyName : AssemblyUpdaterStepBase
    {
        protected override void Visit(MethodReference methodReference, Context context)
	    {
            // Only references reached from an IL instruction are rewritten, because the new
            // reference is written into that instruction's operand; any other context data is
            // skipped.
            var inst = context.Data as Mono.Cecil.Cil.Instruction;
	        if (inst == null) return;
            var name = methodReference.ExtractPropertyName();
            var other = this.MatchingConfigurationFor(methodReference.DeclaringType, name);
            if (other == null) return;
            if (name == null)
                return;
            if (!other.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.PropertyName) &&
                name != other.MemberName)
                return;
            this.ApplyUpdateIfNotInVerifyMode(() =>
                {
                    var newName = methodReference.FixMethodName(ToCamelCase(name));
                    inst.Operand = methodReference.CloneWithName(newName);
                });
	    }

        protected override void Visit(PropertyDefinition propertyDefinition, Context context)
        {
            base.Visit(propertyDefinition, context);
            var propertyRef = MatchingConfigurationFor(propertyDefinition.DeclaringType, propertyDefinition.Name);
            // A declaration is renamed only when the configured member name equals its name
            // exactly, so a wildcard entry leaves it unchanged.
            if (propertyRef == null || propertyDefinition.Name != propertyRef.MemberName)
                return;
            // A virtual accessor stops the run with an exception instead of being renamed. A
            // missing accessor counts as not virtual.
            if (IsVirtual(propertyDefinition.GetMethod) || IsVirtual(propertyDefinition.SetMethod))
            {
                throw new NotImplementedException("Virtual properties are not supported. " + propertyDefinition.FullName);
            }
            this.ApplyUpdateIfNotInVerifyMode(() => propertyDefinition.Name = ToCamelCase(propertyRef.MemberName));
        }

        private MemberReferenceSpec MatchingConfigurationFor(TypeReference declaringType, string name)
        {
            var other = declaringType.AsReferenceSpec();
            // SingleOrDefault returns null when nothing matches, and it throws when two entries
            // match the same type and name.
            return this.updateContext.Configuration.PropertiesToFixCasing.Where(c => c.Source.DeclaringType.Matches(other) && (c.Source.IsWildcard(MemberReferenceSpec.ReferenceSubcomponent.PropertyName) || c.Source.MemberName == name)).Select(c => c.Source).SingleOrDefault();
        }

        private static bool IsVirtual(MethodDefinition methodDefinition)
        {
            return methodDefinition != null && methodDefinition.IsVirtual;
        }

        private string ToCamelCase(string name)
        {
            // Upper-cases only the first character, using the invariant culture, so position
            // becomes Position; an empty string throws on name[0].
            return char.ToUpperInvariant(name[0]) + name.Substring(1);
        }

    }
}
