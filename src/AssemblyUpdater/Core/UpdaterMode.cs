/*
 * Enumerates the two modes an updater run can operate in.
 */
namespace AssemblyUpdater.Core
{
    public enum UpdaterMode
    {
        Verify,
        Apply
    }
}
