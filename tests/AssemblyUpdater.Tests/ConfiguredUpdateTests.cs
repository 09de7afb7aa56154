/*
 * Runs the update pipeline with a hand-built configuration instead of the default one, one rule
 * kind at a time, and inspects the rewritten IL of a sample method. Configuration implements
 * IConfigurationProvider with every rule list defaulting to empty, so a test sets only the list it
 * exercises. Its Update copies the sample, builds a context with the bin folder as search path,
 * runs the pipeline, writes over the copy and returns the Sample.MethodBody text. That text lists
 * variable types, then one offset-free instruction per line, which is the form the expected
 * substrings match.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Configuration;
using AssemblyUpdater.Core;
using Xunit;

namespace AssemblyUpdater.Tests
{
    class Configuration : IConfigurationProvider
    {
        public APIUpdaterType Target { get; set; }
        public IEnumerable<MemberReferenceReplacementConfig> MemberReferencesToReplace { get; set; } = new MemberReferenceReplacementConfig[0];
        public IEnumerable<MemberReferenceReplacementConfig> MethodRetargets { get; set; } = new MemberReferenceReplacementConfig[0];
        public IEnumerable<PropertyGetReplacementConfig> PropertiesToReplace { get; set; } = new PropertyGetReplacementConfig[0];
        public IEnumerable<UpdateStepConfig> PropertiesToFixCasing { get; set; } = new UpdateStepConfig[0];
        public IEnumerable<StringBasedMethodReplacementConfig> StringBasedMethodsToReplace { get; set; } = new StringBasedMethodReplacementConfig[0];
        public IEnumerable<TypeReferenceUpdateConfig> TypesToReplace { get; set; } = new TypeReferenceUpdateConfig[0];
        public IEnumerable<UpdateStepConfig> MemberReferencesToRemove { get; set; } = new UpdateStepConfig[0];
        public IEnumerable<MemberTypeChangeConfig> ImplicitlyConvertibleMemberTypesToChange { get; set; } = new MemberTypeChangeConfig[0];
        public IEnumerable<MethodSignatureChangeConfig> MethodSignatureChanges { get; set; } = new MethodSignatureChangeConfig[0];

        public string Update(string type, string method)
        {
            var path = Sample.Copy();
            var context = AssemblyUpdaterContext.From(path, this, new[] { Sample.BinFolder });
            new AssemblyUpdaterPipeline().Run(context);
            // Written back to the same path because MethodBody reads the assembly from disk, not
            // from the in-memory context.
            context.Assembly.Write(path);
            return Sample.MethodBody(path, type, method);
        }
    }

    public class ConfiguredUpdateTests
    {
        [Fact]
        public void InstanceMethodReplacedByStaticDropsTheInstanceBelowItsArguments()
        {
            // Instance Add(int,int) becomes static Count, whose wildcard parameters take the
            // source's types.
            var replacement = new MemberReferenceReplacementConfig { Source = "Counter::Add(System.Int32,System.Int32)".Parse(), Target = "Counter::Count(*,*)".Parse() };
            var body = new Configuration { MemberReferencesToReplace = new[] { replacement } }.Update("Counter", "Use");

            // Trace: ldarg.0 pushes the instance, then 1 and 2; the arguments are stored
            // last-first (V_0=2, V_1=1), pop drops the now-exposed instance, and V_1, V_0 reload
            // 1, 2 in order for the static call.
            Assert.Contains("ldarg.0\nldc.i4.1\nldc.i4.2\nstloc V_0\nstloc V_1\npop\nldloc V_1\nldloc V_0\ncall System.Void Counter::Count(System.Int32,System.Int32)", body);
        }

        [Fact]
        public void RetargetMovesTheFirstArgumentToTheTargetWithAnyNumberOfArguments()
        {
            // One rule per Give overload, so the one-argument and three-argument shapes are both
            // exercised.
            var retargets = new[]
            {
                new MemberReferenceReplacementConfig { Source = "Counter::Give(Counter)".Parse(), Target = "Counter::Take(Counter)".Parse() },
                new MemberReferenceReplacementConfig { Source = "Counter::Give(Counter,System.Int32,System.Int32)".Parse(), Target = "Counter::Take(Counter,*,*)".Parse() }
            };
            var body = new Configuration { MethodRetargets = retargets }.Update("Counter", "Use");

            // Stack is this, other: V_0 takes other and V_1 takes this, then reloading V_0 before
            // V_1 makes other the receiver of Take and the old instance its argument.
            Assert.Contains("ldarg.1\nstloc V_0\nstloc V_1\nldloc V_0\nldloc V_1\ncall System.Void Counter::Take(Counter)", body);
            // Stack is this, other, 3, 4: stored as V_2=4, V_3=3, V_4=other, V_5=this and reloaded
            // as other, this, 3, 4, so only the first two swap while the trailing arguments keep
            // their order.
            Assert.Contains("ldc.i4.4\nstloc V_2\nstloc V_3\nstloc V_4\nstloc V_5\nldloc V_4\nldloc V_5\nldloc V_3\nldloc V_2\ncall System.Void Counter::Take(Counter,System.Int32,System.Int32)", body);
        }

        [Fact]
        public void RemovedStaticCallKeepsNoInstance()
        {
            var removal = new UpdateStepConfig { Source = "UnityEngine.Application::LoadLevel(System.Int32)".Parse() };
            var body = new Configuration { MemberReferencesToRemove = new[] { removal } }.Update("OldScript", "UseOldApis");

            // Only the argument is consumed into a local and nops take the call site's place;
            // nothing is popped for an instance because LoadLevel is static.
            Assert.Contains("ldc.i4.1\nstloc V_5\nnop\nnop\nldarg.0", body);
            Assert.DoesNotContain("UnityEngine.Application", body);
        }

        [Fact]
        public void CasingIsFixedWithTwoPropertiesOfOneTypeConfigured()
        {
            // Two properties of the same type are configured together; the isDone getter must
            // still come out as IsDone.
            var properties = new[] { new UpdateStepConfig { Source = "UnityEngine.Ping::isDone".Parse() }, new UpdateStepConfig { Source = "UnityEngine.Ping::time".Parse() } };
            var body = new Configuration { PropertiesToFixCasing = properties }.Update("OldScript", "UseOldApis");

            Assert.Contains("callvirt System.Boolean UnityEngine.Ping::get_IsDone()", body);
        }
    }
}
