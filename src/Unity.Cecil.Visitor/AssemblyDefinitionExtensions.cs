/*
 * Public entry to a walk, since Visitor.Visit(AssemblyDefinition) is internal.
 */
using Mono.Cecil;

namespace Unity.Cecil.Visitor
{
    public static class AssemblyDefinitionExtensions
    {
        public static void Accept(this AssemblyDefinition assembly, Visitor visitor)
        {
            visitor.Visit(assembly);
        }
    }
}
