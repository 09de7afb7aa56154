namespace AssemblyUpdater.Application
{
    public struct ReturnValues
    {
        public const int Success = 0;
        public const int UpToDate = 1;
        public const int RequiresUpdate = 2;
        public const int InvalidCommandLine = -2;
        public const int OperationCancelled = -3;
        public const int InternalError = -4;
    }
}
