/*
 * Pairs a Source spec with a Target spec that replaces the references it matches.
 */
using System.Linq;

namespace APIUpdater.Framework.Configuration
{
    public class MemberReferenceReplacementConfig : UpdateStepConfig, IUpdateWithTarget
    {
        public MemberReferenceSpec Target { get; set; }

        public bool IsSimpleNameReplacement()
        {
            return string.IsNullOrEmpty(Target.TypeName);
        }

        public string UpdatedSourceTypeName(IConfigurationProvider configuration)
        {
            // SingleOrDefault throws if more than one type rule matches; if none matches, the
            // source's own type name is kept.
            var typeUpdate = configuration.TypesToReplace.SingleOrDefault(c => c.Matches(Source.DeclaringType));
            return typeUpdate == null ? Source.TypeName : typeUpdate.Target.TypeName;
        }
    }
}
