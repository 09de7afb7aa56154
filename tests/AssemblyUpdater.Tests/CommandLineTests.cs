/*
 * Drives the command-line entry point end to end through Sample and checks that each scenario maps
 * to the expected ExitCode. Checking, failing and cancelling runs must also leave the target
 * assembly's bytes unchanged. Each test works on a fresh temp copy of the sample assembly, so no
 * write touches the build output. Some tests change process-wide state, such as an environment
 * variable or the current directory, and restore it in finally blocks. That depends on Sample.cs
 * disabling parallel test execution.
 */
using System;
using System.IO;
using AssemblyUpdater.Application;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class CommandLineTests
    {
        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            string output;
            Assert.Equal(ExitCode.CommandLineArgumentError, Sample.Run(out output));
            // With no arguments at all, the parser reports the required assembly option as missing
            // and the run ends as an argument error.
            Assert.Contains("Required option 'a, assembly' is missing.", output);
        }

        [Fact]
        public void MissingAssemblyIsAnUnexpectedException()
        {
            // A path that does not exist is reported as UnexpectedException rather than
            // CommandLineArgumentError.
            Assert.Equal(ExitCode.UnexpectedException, Sample.Update(Path.Combine(Path.GetTempPath(), "missing.dll")));
        }

        [Fact]
        public void CheckPassesAssemblyWithoutUnityReferenceAndLogsAtThreshold()
        {
            // Mono.Cecil.dll sits in the bin folder and has no engine reference, so check mode
            // (-c) passes it with Success.
            var args = new[] { "-c", "-a", Path.Combine(Sample.BinFolder, "Mono.Cecil.dll"), "-s", Sample.BinFolder, "-v", "5.5.0f1" };
            string quiet, verbose;
            Assert.Equal(ExitCode.Success, Sample.Run(out quiet, args));
            // Raising the threshold to Info is what makes the skip message appear; the first run
            // used the default and printed nothing, as the empty quiet output confirms.
            Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", "Info");
            try
            {
                Assert.Equal(ExitCode.Success, Sample.Run(out verbose, args));
            }
            finally
            {
                // Cleared even on failure so later tests run with the default log threshold.
                Environment.SetEnvironmentVariable("UNITY_ASSEMBLYUPDATE_LOGTHRESHOLD", null);
            }
            Assert.Equal(string.Empty, quiet);
            Assert.Contains("does not reference UnityEngine/UnityEditor", verbose);
        }

        [Fact]
        public void CheckReportsRequiredUpdateAndLeavesTheAssembly()
        {
            var path = Sample.Copy();
            var before = File.ReadAllBytes(path);
            // Check mode only reports UpdateRequired; the byte comparison proves nothing was
            // written.
            Assert.Equal(ExitCode.UpdateRequired, Sample.Update(path, "-c"));
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void UpdatedAssemblyIsUpToDate()
        {
            var path = Sample.Copy();
            Assert.Equal(ExitCode.Success, Sample.Update(path));
            // Once updated, a second run finds nothing to change, in both apply mode and check
            // mode.
            Assert.Equal(ExitCode.AssemblyUpToDate, Sample.Update(path));
            Assert.Equal(ExitCode.AssemblyUpToDate, Sample.Update(path, "-c"));
        }

        [Fact]
        public void OutputOptionWritesTheUpdateToThatFile()
        {
            var path = Sample.Copy();
            var before = File.ReadAllBytes(path);
            var output = Path.Combine(Path.GetDirectoryName(path), "Updated.dll");
            // With -o the result goes to the named file, so the source stays byte-identical and
            // the output alone carries the renamed getter.
            Assert.Equal(ExitCode.Success, Sample.Update(path, "-o", output));
            Assert.Equal(before, File.ReadAllBytes(path));
            Assert.Equal(ExitCode.AssemblyUpToDate, Sample.Update(output));
            Assert.Contains("callvirt System.Single UnityEngine.AudioSource::get_panStereo()", Sample.MethodBody(output, "OldScript", "UseOldApis"));
        }

        [Fact]
        public void FailingUpdateLeavesTheAssembly()
        {
            var path = Sample.Copy();
            var before = File.ReadAllBytes(path);
            string output;
            // A search path given as "+" followed by the bin folder's parent makes the run end in
            // UnexpectedException; the test checks that such a failure rewrites nothing.
            Assert.Equal(ExitCode.UnexpectedException, Sample.Run(out output, "-a", path, "-s", "+" + Path.Combine(Sample.BinFolder, ".."), "-v", "5.5.0f1"));
            Assert.Equal(before, File.ReadAllBytes(path));
        }

        [Fact]
        public void UnresolvableTargetCancelsTheUpdate()
        {
            var path = Sample.Copy();
            var before = File.ReadAllBytes(path);
            // An empty UnityEngine 1.0 assembly with no types, written beside the copy before the
            // current directory is moved there.
            var engine = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("UnityEngine", new Version(1, 0)), "UnityEngine", ModuleKind.Dll);
            engine.Write(Path.Combine(Path.GetDirectoryName(path), "UnityEngine.dll"));
            var current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Path.GetDirectoryName(path);
            try
            {
                Assert.Equal(ExitCode.AssemblyExcludedFromProcessing, Sample.Update(path));
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave later tests in the temp
                // folder.
                Environment.CurrentDirectory = current;
            }
            Assert.Equal(before, File.ReadAllBytes(path));
        }
    }
}
