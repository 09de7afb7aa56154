/*
 * Adds a TargetNamespace string to a Source method spec.
 */
namespace APIUpdater.Framework.Configuration
{
    public class StringBasedMethodReplacementConfig : UpdateStepConfig
    {
        public string TargetNamespace { get; set; }
    }
}
