/*
 * Declares the command-line options for the CommandLine parser library; Main uses the parsed
 * instance to choose between the up-to-date check, verification and update.
 */
using System;
using CommandLine;

namespace AssemblyUpdater.Application
{
    class CommandLineSpec
    {
        [Option('a', "assembly", Required = true, HelpText = "Full path of the assembly to be updated")]
        public string Assembly { get; set; }

        [Option('o', "output", HelpText = "File path to save the updated assembly.")]
        public string Output { get; set; }

        [Option('c', "check-update-required", HelpText = "Check if the assembly needs to be updated but don't change anything.")]
        public bool CheckUpdateRequired { get; set; }

        [Option('u', "update",
            Default = false,
            HelpText = "Applies the updates to the assembly.")]
        public bool Update { get; set; }

        [Option('v', "api-version", HelpText = "Specifies the current version of Unity API")]
        public string APIVersion { get; set; }

        /// <summary>
        /// Main splits this value on commas. AssemblyUpdaterContext then removes quotes and the '+'
        /// prefix and adds every subdirectory of a prefixed path.
        /// </summary>
        [Option('s', "searchPath", HelpText = "List of comma separated paths where to look when resolving types/assemblies (prefix a path with '+' to signal that resolution should recurse into this path).")]
        public string SearchPath { get; set; }

        /// <summary>
        /// At startup this is subtracted from DateTime.Now.Ticks to log the launch delay.
        /// </summary>
        [Option('t', "timestamp", Default = 0, HelpText = "DateTime.ticks just before invoking the updater (used for performance measurement).")]
        public long TimeStamp { get; set; }
    }
}
