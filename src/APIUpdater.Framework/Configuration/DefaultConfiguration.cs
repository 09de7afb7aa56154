/*
 * Supplies the built-in update rules as fixed arrays, one for each rule set IConfigurationProvider
 * asks for. Each rule is written as text and parsed into a MemberReferenceSpec by
 * MemberReferenceParser when the instance is built. None of the strings names an assembly, so
 * every rule matches its type in any assembly.
 */
using System.Collections.Generic;

namespace APIUpdater.Framework.Configuration
{
    public class DefaultConfiguration : IConfigurationProvider
    {
        /// <summary>
        /// Builds a new instance on each read, so a Target set through one read is not seen by the
        /// next read.
        /// </summary>
        public static IConfigurationProvider Provider
        {
            get { return new DefaultConfiguration(); }
        }

        /// <summary>
        /// Left unset, this is AssemblyUpdater, the enum's default and only value.
        /// </summary>
        public APIUpdaterType Target { get; set; }

        public IEnumerable<TypeReferenceUpdateConfig> TypesToReplace { get; } = new[]
        {
            new TypeReferenceUpdateConfig
            {
                Source = "UnityEngine.Experimental.Networking.UnityWebRequest".ParseType(),
                Target = "UnityEngine.Networking.UnityWebRequest".ParseType()
            }
        };

        /// <summary>
        /// A target that starts with '::' has no type, so IsSimpleNameReplacement is true and only
        /// the member name changes. The '*' in LoadScene(*) matches any type for its single
        /// parameter.
        /// </summary>
        public IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; } = new[]
        {
            new MemberReferenceReplacementConfig { Source = "UnityEngine.AudioSource::pan".Parse(), Target = "::panStereo".Parse() },
            new MemberReferenceReplacementConfig { Source = "UnityEngine.Physics::minPenetrationForPenalty".Parse(), Target = "::defaultContactOffset".Parse() },
            new MemberReferenceReplacementConfig
            {
                Source = "UnityEngine.Application::LoadLevel(System.Int32)".Parse(),
                Target = "UnityEngine.SceneManagement.SceneManager::LoadScene(*)".Parse()
            }
        };

        public IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; } = new[]
        {
            new MemberReferenceReplacementConfig
            {
                // The target puts the method on AnimationClip with UnityEngine.GameObject as the
                // first of two parameters, and '*' matches any type for the second.
                Source = "UnityEngine.GameObject::SampleAnimation(UnityEngine.AnimationClip,System.Single)".Parse(),
                Target = "UnityEngine.AnimationClip::SampleAnimation(UnityEngine.GameObject,*)".Parse()
            }
        };

        public IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace { get; } = new[]
        {
            new PropertyGetReplacementConfig { Source = "UnityEngine.Component::rigidbody".Parse() }
        };

        public IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace { get; } = new[]
        {
            new StringBasedMethodReplacementConfig { Source = "UnityEngine.GameObject::AddComponent(System.String)".Parse(), TargetNamespace = "UnityEngine" }
        };

        public IEnumerable<UpdateStepConfig> PropertiesToFixCasing { get; } = new[]
        {
            new UpdateStepConfig { Source = "UnityEngine.Ping::isDone".Parse() }
        };

        public IEnumerable<UpdateStepConfig> MemberReferencesToRemove { get; } = new[]
        {
            new UpdateStepConfig { Source = "UnityEngine.AudioSource::set_minVolume(System.Single)".Parse() }
        };

        /// <summary>
        /// The leading System.Single becomes the spec's element type, which Matches compares with a
        /// reference's own element type, such as a property type.
        /// </summary>
        public IEnumerable<MemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; } = new[]
        {
            new MemberTypeChangeConfig { Source = "System.Single UnityEngine.AudioSource::priority".Parse(), TargetType = typeof(int) }
        };

        public IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; } = new[]
        {
            new MethodSignatureChangeConfig
            {
                Source = "UnityEngine.Light::SetShadowResolution(System.Int32,System.Boolean)".Parse(),
                Removals = new[] { 1 }
            }
        };
    }
}
