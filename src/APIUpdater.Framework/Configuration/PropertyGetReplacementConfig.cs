/*
 * Holds only a Source property spec and adds no members.
 */
namespace APIUpdater.Framework.Configuration
{
    public class PropertyGetReplacementConfig : UpdateStepConfig
    {
    }
}
