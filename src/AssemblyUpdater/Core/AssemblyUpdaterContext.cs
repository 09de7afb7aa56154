/*
 * Builds the state shared by every pipeline step: the loaded Cecil assembly, its path, search
 * paths, configuration, listener and mode. It also holds the Cancel and RequireUpdate flags that
 * steps set. Loading sets up a DefaultAssemblyResolver with the assembly's own folder and each
 * expanded search path. For .NETCore targets it adds a reference-assemblies folder under Program
 * Files, and it reads symbols when a .pdb or .mdb file is found beside the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using APIUpdater.Framework.Log;
using APIUpdater.Framework.Util;
using Mono.Cecil;
using CustomAttribute = Mono.Cecil.CustomAttribute;

namespace AssemblyUpdater.Core
{
    public class AssemblyUpdaterContext
    {
        /// <summary>
        /// A search path starting with this prefix also has all of its subdirectories, at any
        /// depth, added to the resolver.
        /// </summary>
        public const string RecursiveSearchMarker = "+";
        public string[] SearchPaths { get; private set; }
        public string AssemblyPath { get; private set; }
        public IAPIUpdaterListener Listener { get; private set; }
        public AssemblyDefinition Assembly { get; private set; }
        /// <summary>
        /// Steps set Cancel to stop the pipeline. Main then treats the assembly as excluded and
        /// writes nothing.
        /// </summary>
        public bool Cancel { get; set; }
        public UpdaterMode Mode { get; private set; }
        public bool RequireUpdate { get; set; }
        public IConfigurationProvider Configuration { get; private set; }

        private AssemblyUpdaterContext(AssemblyDefinition assembly, UpdaterMode mode, IAPIUpdaterListener listener)
        {
            Assembly = assembly;
            // A NullUpdaterListener stands in when none is given, so steps can log without
            // checking for null.
            Listener = listener ?? new NullUpdaterListener();
            Mode = mode;
        }

        /// <summary>
        /// Wraps an already loaded assembly in Apply mode; SearchPaths and Configuration stay null.
        /// </summary>
        public static AssemblyUpdaterContext From(AssemblyDefinition assembly)
        {
            return new AssemblyUpdaterContext(assembly, UpdaterMode.Apply, null) {AssemblyPath = "N/A"};
        }

        public static AssemblyUpdaterContext From(string assemblyPath, 
            IConfigurationProvider configuration, 
            string[] assemblySearchPaths, 
            UpdaterMode mode = UpdaterMode.Apply, 
            IAPIUpdaterListener listener = null)
        {
            var logger = listener ?? new NullUpdaterListener();
            // In Apply mode the file is opened ReadWrite, so it must already be writable at load
            // time; Verify needs only read access.
            var access = mode == UpdaterMode.Apply ? FileAccess.ReadWrite : FileAccess.Read;
            var ctx = new AssemblyUpdaterContext(ReadAssembly(assemblyPath, logger, access, assemblySearchPaths), mode, logger);
            ctx.AssemblyPath = assemblyPath;
            ctx.Configuration = configuration;
            ctx.SearchPaths = assemblySearchPaths;
            return ctx;
        }

        private static AssemblyDefinition ReadAssembly(string assemblyPath, IAPIUpdaterListener listener, FileAccess access, params string[] searchPaths)
        {
            // With no FileShare argument File.Open uses FileShare.None, so other openers are
            // blocked while the assembly is read.
            using (var fileStream = File.Open(assemblyPath, FileMode.Open, access))
            {
                var resolver = new DefaultAssemblyResolver();
                // The assembly's own folder is added before the configured paths.
                resolver.AddSearchDirectory(Path.GetDirectoryName(assemblyPath));
                foreach (var searchPath in ExpandSearchPaths(searchPaths))
                {
                    resolver.AddSearchDirectory(searchPath);
                }

                var readerParameters = new ReaderParameters
                {
                    AssemblyResolver = resolver
                };

                var symbolFile = Path.ChangeExtension(assemblyPath, ".pdb");
                // Symbols are read when either name.pdb (extension replaced) or name.dll.mdb
                // (suffix appended) exists.
                if (File.Exists(symbolFile) || File.Exists(assemblyPath + ".mdb"))
                {
                    readerParameters.ReadSymbols = true;
                }
                
                var assemblyDefinition = AssemblyDefinition.ReadAssembly(fileStream, readerParameters);
                // This runs after reading because it needs the assembly's attributes. It changes
                // the resolver already attached to the reader, so later resolution also sees the
                // added folder.
                AddFrameworkFolderToSearchPath(assemblyDefinition, resolver, listener);

                return assemblyDefinition;
            }
        }

        private static void AddFrameworkFolderToSearchPath(AssemblyDefinition assemblyDefinition, 
                                                            DefaultAssemblyResolver resolver, 
                                                            IAPIUpdaterListener listener)
        {
            // SingleOrDefault throws if more than one attribute type name contains
            // "TargetFramework".
            var targetFrameworkAttribute = assemblyDefinition.CustomAttributes.SingleOrDefault(ca => ca.AttributeType.FullName.Contains("TargetFramework"));
            if (targetFrameworkAttribute == null)
                return;
            // If no string argument contains ".NETCore", SingleOrDefault gives a default argument
            // whose Value is null, and the method returns. For example, ".NETCore,Version=v4.5" is
            // used as is.
            var frameworkName = targetFrameworkAttribute.ConstructorArguments.SingleOrDefault(arg => arg.Type.FullName == typeof(string).FullName && ((string) arg.Value).Contains(".NETCore")).Value as string;
            if (string.IsNullOrWhiteSpace(frameworkName))
                return;

            // Falls back to ProgramFiles when the x86 variable is unset, for example on a 32-bit
            // system.
            var programFilesX86 =  Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (string.IsNullOrWhiteSpace(programFilesX86))
                programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles");

            if (string.IsNullOrWhiteSpace(programFilesX86))
            {
                listener.Log(LogLevel.Warning, "Could not resolve program files folder. No framework assembly reference path will be added to the search path.");
                return;
            }

            // The Replace turns ".NETCore,Version=v4.5" into ".NETCore\v4.5", giving ...\Reference
            // Assemblies\Microsoft\Framework\.NETCore\v4.5.
            var refDir = Path.Combine(programFilesX86, @"Reference Assemblies\Microsoft\Framework\" + frameworkName.Replace(",Version=","\\"));

            if(Directory.Exists(refDir))
            {
                listener.Log(LogLevel.Info, "Added '{0}' to assembly search path.", refDir);
                resolver.AddSearchDirectory(refDir);   
            }
            else
            {
                // A missing folder is logged as an error, but loading still continues without it.
                listener.Log(LogLevel.Error, "Assembly reference folder does not exist: '{0}'", refDir);   
            }
        }

        /// <summary>
        /// Each entry is unquoted first. A plain entry is kept as it is, while "+lib" adds lib and
        /// then its subdirectories, for example lib, lib\a, lib\a\b.
        /// </summary>
        private static IEnumerable<string> ExpandSearchPaths(IEnumerable<string> searchPaths)
        {
            var results = new List<string>();

            foreach (var path in searchPaths.Select(path => path.Unquote()))
            {
                if (!path.StartsWith(RecursiveSearchMarker))
                {
                    results.Add(path);
                    continue;
                }

                var origPath = path.Substring(RecursiveSearchMarker.Length);
                results.Add(origPath);
                CollectDirectoriesRecursively(results, origPath);
            }

            return results;
        }

        /// <summary>
        /// Walks depth first, adding each parent before its children. Directory.GetDirectories
        /// throws if the path does not exist.
        /// </summary>
        private static void CollectDirectoriesRecursively(List<string> result, string path)
        {
            foreach (var childPath in Directory.GetDirectories(path))
            {
                result.Add(childPath);
                CollectDirectoriesRecursively(result, childPath);
            }
        }
    }
}
