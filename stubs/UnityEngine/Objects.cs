// Stands in for Unity's UnityEngine: objects, game objects and components. Components are kept live by
// the stand-in's PlayerLoop, which runs Awake when one is added and sends the other messages by name.
using System.Collections;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; } = string.Empty;

        public static T FindAnyObjectByType<T>() where T : Object { return PlayerLoop.Components.OfType<T>().FirstOrDefault(); }

        // The stand-in loads no other scene, so every object already outlives the first one.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        public string tag = "Untagged";

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this, name = name };
            PlayerLoop.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) { PlayerLoop.StartCoroutine(routine); }
    }

    public enum CameraClearFlags { SolidColor }

    public sealed class Camera : Behaviour
    {
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;
        public float depth;
        public bool orthographic;
        public float orthographicSize;
        public bool allowHDR;
        public bool allowMSAA;
    }

    public sealed class AudioListener : Behaviour { }

    public enum RuntimeInitializeLoadType { AfterSceneLoad }

    [System.AttributeUsage(System.AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : System.Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}
