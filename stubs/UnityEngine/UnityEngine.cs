// Stand-in for Unity's UnityEngine.dll, which this machine lacks. It is not the engine: it holds just the
// types and members that the shipped update configuration and AssemblyUpdater use, old and new side by side,
// so that old scripts compile against it and updated references resolve.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class UnityAPICompatibilityVersionAttribute : Attribute
    {
        public UnityAPICompatibilityVersionAttribute(string version)
        {
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }

        public Rigidbody rigidbody { get { return GetComponent<Rigidbody>(); } }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.components.OfType<T>().FirstOrDefault();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
    }

    public class GameObject
    {
        internal readonly List<Component> components = new List<Component>();

        public T AddComponent<T>() where T : Component, new()
        {
            return (T) AddComponent(typeof(T));
        }

        public Component AddComponent(string className)
        {
            return AddComponent(Type.GetType(className) ?? Type.GetType(typeof(GameObject).Namespace + "." + className, true));
        }

        public void SampleAnimation(AnimationClip clip, float time)
        {
            clip.SampleAnimation(this, time);
        }

        private Component AddComponent(Type componentType)
        {
            var component = (Component) Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            return component;
        }
    }

    public class AnimationClip
    {
        /// <summary>
        /// This body is empty, so sampling does nothing in this stub, unlike Unity, which applies
        /// the clip's animated values at the given time to the GameObject.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
        }
    }

    public class AudioSource : Component
    {
        public float pan { get { return panStereo; } set { panStereo = value; } }
        public float panStereo { get; set; }
        public float minVolume { get; set; }
        public float priority { get; set; }
    }

    public class Physics
    {
        public static float minPenetrationForPenalty;
        public static float defaultContactOffset;
    }

    public class Application
    {
        public static void LoadLevel(int index)
        {
            SceneManagement.SceneManager.LoadScene(index);
        }
    }

    public class Ping
    {
        public bool isDone { get { return IsDone; } }
        public bool IsDone { get; private set; }
    }

    public class Light : Component
    {
        public void SetShadowResolution(int resolution, bool immediate)
        {
            SetShadowResolution(resolution);
        }

        public void SetShadowResolution(int resolution)
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public class SceneManager
    {
        /// <summary>
        /// Loads nothing in this stub, unlike Unity, which loads the scene at that build index.
        /// </summary>
        public static void LoadScene(int sceneBuildIndex)
        {
        }
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest
    {
    }
}

namespace UnityEngine.Experimental.Networking
{
    public class UnityWebRequest
    {
    }
}

namespace UnityEngineInternal
{
    public class APIUpdaterRuntimeServices
    {
        public static UnityEngine.Component AddComponent(UnityEngine.GameObject go, string sourceInfo, string name)
        {
            return go.AddComponent(name);
        }
    }
}
