/*
 * Exercises AssemblyUpdaterPipeline directly on Cecil assemblies read from sample copies, with
 * contexts built from an AssemblyDefinition alone. The first two tests call Reset and then Add
 * their own steps before Run. The last runs the default pipeline in Apply mode with a
 * ReplayListener and checks the recorded log text.
 */
using System;
using System.IO;
using System.Linq;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Core;
using AssemblyUpdater.Steps;
using Mono.Cecil;
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class PipelineTests
    {
        [Fact]
        public void MoveToNamespaceMovesTheType()
        {
            var assembly = AssemblyDefinition.ReadAssembly(Sample.Copy());
            var context = AssemblyUpdaterContext.From(assembly);
            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Reset();
            pipeline.Add(new MoveToNamespace("Game", "SecondScript"));
            pipeline.Run(context);

            // RequireUpdate records that a step changed the assembly.
            Assert.True(context.RequireUpdate);
            Assert.Equal("Game.SecondScript", assembly.MainModule.Types.Single(t => t.Name == "SecondScript").FullName);
        }

        [Fact]
        public void UpdateAssemblyReferenceRunsLastAndRetargetsTheEngineReference()
        {
            var assembly = AssemblyDefinition.ReadAssembly(Sample.Copy());
            assembly.MainModule.Types.Remove(assembly.MainModule.GetType("OldScript"));
            var pipeline = new AssemblyUpdaterPipeline();
            pipeline.Reset();
            pipeline.Add(new UpdateAssemblyReference("UnityEngine", new Version(5, 5, 0, 0)));
            pipeline.Add(new MoveToNamespace("Game", "SecondScript"));
            pipeline.Run(AssemblyUpdaterContext.From(assembly));

            // UpdateAssemblyReference was added first yet is the last step, so the pipeline orders
            // it after the others.
            Assert.IsType<UpdateAssemblyReference>(pipeline.Steps.Last());
            // Round-tripped through a stream so the assertions see the written metadata, not just
            // the in-memory model.
            var stream = new MemoryStream();
            assembly.Write(stream);
            stream.Position = 0;
            var written = AssemblyDefinition.ReadAssembly(stream).MainModule;
            Assert.Equal(new Version(5, 5, 0, 0), written.AssemblyReferences.Single(r => r.Name == "UnityEngine").Version);
            // After the move the base type still resolves through the engine reference whose
            // version was updated.
            Assert.Equal("UnityEngine", written.GetType("Game", "SecondScript").BaseType.Scope.Name);
        }

        [Fact]
        public void ReplayListenerRecordsThePipelineLog()
        {
            var listener = new ReplayListener();
            var context = AssemblyUpdaterContext.From(Sample.Copy(), DefaultConfiguration.Provider, new[] { Sample.BinFolder }, UpdaterMode.Apply, listener);
            new AssemblyUpdaterPipeline().Run(context);

            // The listener captures per-step progress lines such as this one.
            Assert.Contains("Applying step AssemblyUpdater.Steps.MethodSignatureChanger", listener.Log);
        }
    }
}
