// Stand-in for the Unity engine (UnityEngine, its Input System and TextMeshPro), which can't be had
// here: only what ShopPreorder and the other stand-ins call, so that the plug-in runs. Host drives
// its frames.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        /// <summary>Every GameObject not yet destroyed, in the order they were made.</summary>
        internal static readonly List<GameObject> Live = new();

        internal bool destroyed;
        public string name;
        public HideFlags hideFlags;

        internal virtual bool Alive => !destroyed;

        /// <summary>As in Unity, a missing or destroyed object is false.</summary>
        public static implicit operator bool(Object o) => o != null && o.Alive;

        public static void Destroy(Object o)
        {
            if (o == null) return;
            o.destroyed = true;
            if (o is Component c) c.gameObject.components.Remove(c);
            if (o is not GameObject go) return;
            Live.Remove(go);
            // Children go with their parent.
            foreach (var child in Live.Where(g => g.transform.parent == go.transform).ToList()) Destroy(child);
        }

        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? (GameObject)o).keptOnLoad = true;

        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        /// <summary>Survives Host's level loads.</summary>
        internal bool keptOnLoad;

        public Transform transform { get; }

        public GameObject(string name = "")
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        /// <summary>Runs the component's Awake at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            component.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        internal override bool Alive => !destroyed && gameObject;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        /// <summary>Calls a message method such as Awake or Update; like Unity, logs its exception and goes on.</summary>
        internal void Call(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(this, null);
            }
            catch (TargetInvocationException e) { System.Console.WriteLine(e.InnerException); }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }

    public class RectTransform : Transform { }

    public class ScriptableObject : Object { }

    public class MonoBehaviour : Component
    {
        /// <summary>Coroutines not yet finished, in the order they started; Host resumes them.</summary>
        internal static readonly List<Coroutine> Running = new();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Running.Add(coroutine);
            // Unity runs a new coroutine up to its first yield at once.
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Running.Remove(routine);
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Step()
        {
            if (!owner || !routine.MoveNext()) { MonoBehaviour.Running.Remove(this); return; }
            // Anything but WaitForSeconds waits for the next frame.
            resumeAt = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)System.Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f);
        public static Color red => new(1f, 0f, 0f);
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();

        /// <summary>min inclusive, max exclusive.</summary>
        public static int Range(int min, int max) => max > min ? Rng.Next(min, max) : min;
        public static float Range(float min, float max) => min + (float)Rng.NextDouble() * (max - min);
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Escape }

    public class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new();

        /// <summary>The key that Host presses for one frame.</summary>
        internal Key pressed;

        public KeyControl this[Key key] => new() { wasPressedThisFrame = key != Key.None && key == pressed };
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text = "";
    }

    public class TextMeshProUGUI : TMP_Text { }
}
