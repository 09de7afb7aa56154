/*
 * Named integer results of Program.Main: zero or positive values report success or update status,
 * and negative values report failures.
 */
namespace AssemblyUpdater.Application
{
    public struct ExitCode
    {
        public const int Success = 0;
        public const int AssemblyUpToDate = 1;
        public const int UpdateRequired = 2;
        public const int CommandLineArgumentError = -2;
        public const int AssemblyExcludedFromProcessing = -3;
        public const int UnexpectedException = -4;
    }
}
