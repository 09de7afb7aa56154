/*
 * Declares two step contracts: one applied against a shared updater context, and one with a
 * parameterless post-processing hook.
 */
using AssemblyUpdater.Core;

namespace AssemblyUpdater.Steps
{
    public interface IAssemblyUpdaterStep
    {
        void Apply(AssemblyUpdaterContext context);
    }

    public interface IPostProcessAssemblyUpdaterStep
    {
        void PostProcess();
    }
}
