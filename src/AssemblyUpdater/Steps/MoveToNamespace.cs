/*
 * Moves types matched by a parsed member spec into a new namespace, renaming both their
 * definitions and every reference to them, and flags the assembly as needing an update whenever a
 * match is renamed.
 */
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using Unity.Cecil.Visitor;

namespace AssemblyUpdater.Steps
{
    public class MoveToNamespace : AssemblyUpdaterStepBase
    {
        private readonly string @namespace;
        private readonly MemberReferenceSpec source;

        public MoveToNamespace(string @namespace, string source)
        {
            this.@namespace = @namespace;
            this.source = MemberReferenceParser.Parse(source);
        }

        protected override void Visit(TypeDefinition typeDefinition, Context context)
        {
            base.Visit(typeDefinition, context);

            var candidate = typeDefinition.FullName.ParseType();
            if (source.Matches(candidate))
            {
                updateContext.RequireUpdate = true;
                typeDefinition.Namespace = @namespace;
            }
        }

        protected override void Visit(TypeReference typeReference, Context context)
        {
            base.Visit(typeReference, context);

            // Definitions are skipped here because the TypeDefinition overload already renames
            // them.
            if (!typeReference.IsDefinition && source.Matches(typeReference.FullName.ParseType()))
            {
                updateContext.RequireUpdate = true;
                typeReference.Namespace = @namespace;
            }
        }
    }
}
