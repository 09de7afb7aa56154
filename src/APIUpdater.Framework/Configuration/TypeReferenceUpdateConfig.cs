/*
 * Maps a Source type spec to a Target type spec, and can derive the rule for a type nested inside
 * the source type.
 */
namespace APIUpdater.Framework.Configuration
{
    public class TypeReferenceUpdateConfig : UpdateStepConfig
    {
        public MemberReferenceSpec Target { get; set; }

        public TypeReferenceUpdateConfig ForInnerType(string @namespace, string hierarchicalName)
        {
            // hierarchicalName must start with Source.TypeName. For "UnityWebRequest/Inner",
            // innerName is "/Inner", and the target type name becomes the Target type name
            // followed by "/Inner".
            var innerName = hierarchicalName.Substring(Source.TypeName.Length);
            return new TypeReferenceUpdateConfig
            {
                Source = new MemberReferenceSpec(Source.DefiningAssembly, @namespace, hierarchicalName, null, (MemberReferenceSpec) null),
                Target = new MemberReferenceSpec(Target.DefiningAssembly, Target.Namespace, Target.TypeName + innerName, null, (MemberReferenceSpec) null)
            };
        }
    }
}
