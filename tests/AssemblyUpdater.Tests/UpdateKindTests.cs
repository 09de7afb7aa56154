/*
 * Checks the default update rules against OldScript.UseOldApis, one rule per data row.
 * UpdatedSample is an xunit class fixture that copies, updates and renders the method once, and
 * every row reuses that text. Each row gives text that must appear after the update and text of
 * the old API that must be gone.
 */
using Xunit;

namespace AssemblyUpdater.Tests
{
    public class UpdatedSample
    {
        public readonly string Body;

        public UpdatedSample()
        {
            var path = Sample.Copy();
            // The exit code is ignored; the rows themselves fail if the update did not happen.
            Sample.Update(path);
            Body = Sample.MethodBody(path, "OldScript", "UseOldApis");
        }
    }

    public class UpdateKindTests : IClassFixture<UpdatedSample>
    {
        private readonly string body;

        public UpdateKindTests(UpdatedSample sample)
        {
            body = sample.Body;
        }

        [Theory]
        [InlineData("newobj System.Void UnityEngine.Networking.UnityWebRequest::.ctor()", "Experimental")]
        [InlineData("callvirt System.Single UnityEngine.AudioSource::get_panStereo()", "_pan(")]
        [InlineData("stsfld System.Single UnityEngine.Physics::defaultContactOffset", "minPenetrationForPenalty")]
        [InlineData("call System.Void UnityEngine.SceneManagement.SceneManager::LoadScene(System.Int32)", "LoadLevel")]
        [InlineData("callvirt System.Void UnityEngine.AnimationClip::SampleAnimation(UnityEngine.GameObject,System.Single)", "GameObject::SampleAnimation")]
        [InlineData("call !!0 UnityEngine.Component::GetComponent<UnityEngine.Rigidbody>()", "get_rigidbody")]
        [InlineData("callvirt !!0 UnityEngine.GameObject::AddComponent<UnityEngine.Rigidbody>()", "ldstr \"Rigidbody\"")]
        [InlineData("call UnityEngine.Component UnityEngineInternal.APIUpdaterRuntimeServices::AddComponent(UnityEngine.GameObject,System.String,System.String)", "AddComponent(System.String)")]
        [InlineData("callvirt System.Boolean UnityEngine.Ping::get_IsDone()", "get_isDone")]
        [InlineData("callvirt System.Int32 UnityEngine.AudioSource::get_priority()\nconv.r4", "System.Single UnityEngine.AudioSource::get_priority")]
        [InlineData("callvirt System.Void UnityEngine.Light::SetShadowResolution(System.Int32)", "SetShadowResolution(System.Int32,System.Boolean)")]
        [InlineData("ret", "set_minVolume")]
        [InlineData("UnityEngine.Networking.UnityWebRequest[]&", "UnityWebRequest&")]
        public void OldApiIsRewritten(string updated, string old)
        {
            Assert.Contains(updated, body);
            Assert.DoesNotContain(old, body);
        }
    }
}
