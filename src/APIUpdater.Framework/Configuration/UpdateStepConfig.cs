/*
 * Base for every rule: a Source spec, to which matching and printing are passed on.
 */
namespace APIUpdater.Framework.Configuration
{
    public class UpdateStepConfig
    {
        public MemberReferenceSpec Source { get; set; }

        public bool Matches(MemberReferenceSpec spec)
        {
            return Source.Matches(spec);
        }

        public override string ToString()
        {
            return Source.ToString();
        }
    }
}
