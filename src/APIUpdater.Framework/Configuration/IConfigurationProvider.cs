/*
 * Lists the rule sets an updater reads, plus a settable Target. Each rule set is a sequence of
 * step configs keyed by a Source spec. DefaultConfiguration supplies a fixed set.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public interface IConfigurationProvider
    {
        APIUpdaterType Target { get; set; }
        /// <summary>
        /// MemberReferencesToReplace and MethodRetargets share one config type and differ only by
        /// the list they sit in.
        /// </summary>
        IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; }
        IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; }
        IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace { get; }
        IEnumerable<UpdateStepConfig> PropertiesToFixCasing { get; }
        IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace { get; }
        IEnumerable<TypeReferenceUpdateConfig> TypesToReplace { get; }
        IEnumerable<UpdateStepConfig> MemberReferencesToRemove { get; }
        IEnumerable<MemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; }
        IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; }
    }
}
