/*
 * Game script compiled against old engine APIs. Each statement in UseOldApis touches one obsolete
 * member, so the default update rules and the configured-rule tests each find their case in one
 * method body.
 */
using UnityEngine;
using UnityEngine.Experimental.Networking;

public class OldScript : MonoBehaviour
{
    public void UseOldApis(AudioSource audio, Light light, Ping ping, AnimationClip clip, string componentName, ref UnityWebRequest[] requests)
    {
        var body = rigidbody;
        gameObject.AddComponent("Rigidbody");
        gameObject.AddComponent(componentName);
        audio.pan = audio.pan + 1;
        Physics.minPenetrationForPenalty = 0.1f;
        Application.LoadLevel(1);
        gameObject.SampleAnimation(clip, 0.5f);
        var done = ping.isDone;
        var request = new UnityWebRequest();
        ref var all = ref requests;
        audio.minVolume = 0.2f;
        float priority = audio.priority;
        light.SetShadowResolution(2, true);
    }
}
