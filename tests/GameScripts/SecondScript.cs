/*
 * A Unity component that creates a new, empty animation clip when it starts.
 */
using UnityEngine;

public class SecondScript : MonoBehaviour
{
    public void Start()
    {
        var clip = new AnimationClip();
    }
}
