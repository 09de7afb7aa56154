/*
 * Shared test helpers: copying the sample assembly to a unique temp folder, calling Program.Main
 * with console output captured, and rendering a method body as comparable text. The assembly
 * attribute turns off xunit parallel execution, which the tests need because Run swaps the
 * process-wide Console.Out and other tests change environment variables and the current directory.
 */
using System;
using System.IO;
using System.Linq;
using AssemblyUpdater.Application;
using Mono.Cecil;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AssemblyUpdater.Tests
{
    static class Sample
    {
        /// <summary>
        /// Test output folder; it holds GameScripts.dll and is passed as the assembly search path.
        /// </summary>
        public static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        public static string Copy()
        {
            // A GUID folder per call keeps tests from sharing or overwriting each other's copies.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "GameScripts.dll");
            File.Copy(Path.Combine(BinFolder, "GameScripts.dll"), path);
            return path;
        }

        public static int Run(out string output, params string[] args)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                // Restored in finally so the console is back and the output captured even when
                // Main throws.
                Console.SetOut(console);
                output = writer.ToString();
            }
        }

        public static int Update(string path, params string[] options)
        {
            string output;
            // Options are appended, so Update(path, "-c") runs "-a path -s bin -v 5.5.0f1 -c".
            return Run(out output, new[] { "-a", path, "-s", BinFolder, "-v", "5.5.0f1" }.Concat(options).ToArray());
        }

        public static string MethodBody(string path, string type, string method)
        {
            var assembly = AssemblyDefinition.ReadAssembly(path);
            var body = assembly.MainModule.GetType(type).Methods.Single(m => m.Name == method).Body;
            // Cecil prints instructions as "IL_0003: ldc.i4.1"; cutting after the first space
            // leaves "ldc.i4.1", so expectations do not depend on offsets.
            var instructions = body.Instructions.Select(i => i.ToString().Substring(i.ToString().IndexOf(' ') + 1));
            return string.Join("\n", body.Variables.Select(v => v.VariableType.FullName).Concat(instructions));
        }
    }
}
