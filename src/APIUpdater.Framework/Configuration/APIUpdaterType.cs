/*
 * Names the updater a configuration targets; AssemblyUpdater is its only value.
 */
namespace APIUpdater.Framework.Configuration
{
    public enum APIUpdaterType
    {
        AssemblyUpdater
    }
}
