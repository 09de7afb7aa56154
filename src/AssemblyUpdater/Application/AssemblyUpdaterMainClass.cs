/*
 * Runs the assembly updater as a command-line tool. It parses options into a CommandLineSpec and
 * reports one of three outcomes by exit code. An assembly that already carries a
 * UnityAPICompatibilityVersionAttribute for the requested API version is reported up to date at
 * once. With the check flag the pipeline runs in Verify mode and only reports whether an update is
 * needed. Otherwise it runs in Apply mode, stamps the compatibility attribute and writes the
 * result, and any exception is printed to standard error and mapped to its own exit code.
 */
using System;
using System.Diagnostics;
using System.Linq;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using AssemblyUpdater.Core;
using Mono.Cecil;
using Mono.Cecil.Rocks;
using APIUpdater.Framework.Configuration;
using System.IO;

namespace AssemblyUpdater.Application
{
    public class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                var config = ParseCommandLine(args);
                // ParseCommandLine returns null when the parser does not produce a parsed result;
                // by then the parser has already written help or errors to the console.
                if (config == null)
                {
                    return ExitCode.CommandLineArgumentError;
                }

                var logger = ConsoleListener();
                LogStartupTime(logger, config.TimeStamp);

                // This reads the assembly once on its own, before any context exists, so an
                // assembly that is already stamped skips resolver setup and the whole pipeline.
                if (AssemblyIsUpToDate(config.Assembly, config.APIVersion, logger))
                    return ExitCode.AssemblyUpToDate;


                if (config.CheckUpdateRequired)
                {
                    // Verify mode returns here, so in this path the attribute is never added and
                    // no file is written.
                    return CheckForObsoleteAPIUsage(config);
                }

                return UpdateAssembly(config, logger);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return ExitCode.UnexpectedException;
            }
        }

        /// <summary>
        /// The order is pipeline, then attribute, then write, all on the in-memory assembly. If a
        /// step sets Cancel, the method returns before anything is stamped or written.
        /// </summary>
        private static int UpdateAssembly(CommandLineSpec config, ConsoleUpdateListener logger)
        {
            var updaterConfiguration = DefaultConfiguration.Provider;
            updaterConfiguration.Target = APIUpdaterType.AssemblyUpdater;

            var context = AssemblyUpdaterContext.From(config.Assembly, 
                                                      updaterConfiguration, 
                                                      SearchPathsFrom(config), 
                                                      UpdaterMode.Apply, 
                                                      logger);
            var updater = new AssemblyUpdaterPipeline();
            updater.Run(context);
            if (context.Cancel)
                return ExitCode.AssemblyExcludedFromProcessing;

            AddAPICompatibilityVersionAttribute(context, config.APIVersion);
            // Without --output the input path is overwritten, and FileMode.Create truncates the
            // existing file before Cecil writes the new image.
            using (var fileStream = File.Open(config.Output ?? config.Assembly, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                context.Assembly.Write(fileStream);
            }
            return ExitCode.Success;
        }

        private static ConsoleUpdateListener ConsoleListener()
        {
            // The value must name a LogLevel member exactly, because Enum.Parse is called without
            // ignoring case. An unknown name throws and ends in Main's unexpected-exception exit
            // code, and an unset or blank variable falls back to Error.
            var threshold = Environment.GetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD");
            if (string.IsNullOrWhiteSpace(threshold))
                threshold = LogLevel.Error.ToString();
            return new ConsoleUpdateListener((LogLevel)Enum.Parse(typeof(LogLevel), threshold), "AssemblyUpdater");
        }

        /// <summary>
        /// Unlike UpdateAssembly, this does not set a Target on the configuration. Windows Runtime
        /// assemblies and assemblies with no UnityEngine or UnityEditor reference report Success
        /// without running the pipeline.
        /// </summary>
        private static int CheckForObsoleteAPIUsage(CommandLineSpec config)
        {
            var context = AssemblyUpdaterContext.From(config.Assembly,
                                                      DefaultConfiguration.Provider,
                                                      SearchPathsFrom(config),
                                                      UpdaterMode.Verify,
                                                      ConsoleListener());
            if (context.Assembly.Name.IsWindowsRuntime)
                return ExitCode.Success;

            if (!ReferencesUnityEngineOrEditor(context.Assembly))
            {
                context.Listener.Log(LogLevel.Info, "Assembly {0} does not reference UnityEngine/UnityEditor", config.Assembly);
                return ExitCode.Success;
            }

            var updater = new AssemblyUpdaterPipeline();
            updater.Run(context);

            // RequireUpdate is raised by steps through ApplyUpdateIfNotInVerifyMode when they meet
            // something that needs changing.
            return context.RequireUpdate ? ExitCode.UpdateRequired : ExitCode.Success;
        }

        /// <summary>
        /// The match is on the simple assembly name, across the references of every module.
        /// </summary>
        private static bool ReferencesUnityEngineOrEditor(AssemblyDefinition assembly)
        {
            return assembly.Modules.SelectMany(m => m.AssemblyReferences)
                .Any(ar => ar.Name == "UnityEngine" || ar.Name == "UnityEditor");
        }

        /// <summary>
        /// Reads UnityEngine.dll, takes the attribute type's constructor with a single string
        /// parameter and imports it into the target's main module. It then appends a new attribute
        /// whose argument is apiVersion; Single throws if the type or that constructor is missing
        /// or occurs twice.
        /// </summary>
        private static void AddAPICompatibilityVersionAttribute(AssemblyUpdaterContext context, string apiVersion)
        {
            string unityEngineAssemblyPath = UnityEngineAssemblyPathFrom(context);
            
            using (var fileStream = File.Open(unityEngineAssemblyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var unityEngine = AssemblyDefinition.ReadAssembly(fileStream);

                // This lookup is by simple type name, whereas GetCompatibilityVersionFrom compares
                // the full name including the UnityEngine namespace.
                var compatVersionAttribute = unityEngine.MainModule.Types.Single(tr=>tr.Name == "UnityAPICompatibilityVersionAttribute");
                var constructor = compatVersionAttribute.GetConstructors().Single(ctor => ctor.HasParameters && ctor.Parameters.Count == 1 && ctor.Parameters[0].ParameterType == unityEngine.MainModule.TypeSystem.String);
                var newAttr = new CustomAttribute(context.Assembly.MainModule.Import(constructor));
                newAttr.ConstructorArguments.Add(new CustomAttributeArgument(context.Assembly.MainModule.TypeSystem.String, apiVersion));

                context.Assembly.CustomAttributes.Add(newAttr);
            }
        }

        private static string UnityEngineAssemblyPathFrom(AssemblyUpdaterContext context)
        {
            // Search paths are tried in the given order. First throws InvalidOperationException
            // when none of them contains UnityEngine.dll.
            return context.SearchPaths.Select(path=> Path.Combine(path, "UnityEngine.dll")).First(File.Exists);
        }

        private static bool AssemblyIsUpToDate(string assemblyPath, string apiVersion, ConsoleUpdateListener logger)
        {
            // Stopping happens only through the finally block's log, so the elapsed time is
            // reported even when reading throws.
            var stopwatch = new Stopwatch();
            try
            {
                stopwatch.Start();
                
                    using (var fileStream = File.Open(assemblyPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    var assembly = AssemblyDefinition.ReadAssembly(fileStream);
                    var compatAttr = GetCompatibilityVersionFrom(assembly, apiVersion);
                    return compatAttr != null;
                }
            }
            finally
            {
                logger.Log(LogLevel.Info, "Time check for API compatibility attribute: {0} ms", stopwatch.ElapsedMilliseconds);
            }
        }

        private static CustomAttribute GetCompatibilityVersionFrom(AssemblyDefinition assembly, string apiVersion)
        {
            if (!assembly.HasCustomAttributes)
                return null;

            // SingleOrDefault yields null when nothing matches and throws when two attributes
            // match. For example, an attribute carrying "5.3" checked against apiVersion "5.4"
            // gives null, so the assembly is not up to date.
            return assembly.CustomAttributes.SingleOrDefault(ca => 
                ca.AttributeType.FullName == "UnityEngine.UnityAPICompatibilityVersionAttribute" &&
                ca.HasConstructorArguments &&
                ca.ConstructorArguments[0].Type == assembly.MainModule.TypeSystem.String &&
                (string) ca.ConstructorArguments[0].Value == apiVersion);
        }

        private static CommandLineSpec ParseCommandLine(string[] args)
        {
            var parser = new CommandLine.Parser((p) => p.HelpWriter = Console.Out);
            var parsed = parser.ParseArguments<CommandLineSpec>(args) as CommandLine.Parsed<CommandLineSpec>;
            if (parsed != null)
            {
                return parsed.Value;
            }
            return null;
        }

        private static string[] SearchPathsFrom(CommandLineSpec config)
        {
            // Empty entries are dropped, so "a,,+b" yields ["a", "+b"]; the '+' prefix is handled
            // later by AssemblyUpdaterContext.
            return config.SearchPath.Split(new [] {','}, StringSplitOptions.RemoveEmptyEntries);
        }

        private static void LogStartupTime(ConsoleUpdateListener logger, long timeStamp)
        {
            // Zero is the option's default and means no timestamp was passed, so nothing is
            // logged.
            if (timeStamp == 0)
                return;

            // A tick is 100 ns, so TicksPerMillisecond is 10,000; a difference of 25,000,000 ticks
            // logs 2500 ms. The caller's value must come from local DateTime.Now ticks for this to
            // be meaningful.
            logger.Log(LogLevel.Info, "Time to start updater: {0} ms", (DateTime.Now.Ticks - timeStamp) / TimeSpan.TicksPerMillisecond);
        }
    }
}
