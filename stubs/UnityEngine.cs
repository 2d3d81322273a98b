// Stand-in for the Unity engine, which can't be had here: only the members that the scripts
// call, and what running them needs. Frames are run by whoever plays the engine's part (example/).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace AOT { }
namespace UnityEngine.SocialPlatforms { }
namespace UnityEngine.Windows { }

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour { }
}

namespace UnityEngine
{
    public class Object { }

    public class Component : Object
    {
        public GameObject gameObject;
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Calls the method of that name, of any access, after the delay.</summary>
        public void Invoke(string methodName, float time)
        {
            var method = GetType().GetMethod(methodName, Any);
            // Here the call runs on a background thread once the delay has passed, whereas Unity
            // runs Invoke on the main thread within its frame loop.
            new Thread(() => { Thread.Sleep((int)(time * 1000)); method.Invoke(this, null); }) { IsBackground = true }.Start();
        }

        /// <summary>Steps the routine about once a frame until it ends.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // This stub steps the routine every 16 ms on a background thread and ignores what it
            // yields. Unity steps it on the main thread and honours yielded waits such as
            // WaitForSeconds.
            new Thread(() => { while (routine.MoveNext()) Thread.Sleep(16); }) { IsBackground = true }.Start();
            return new Coroutine();
        }
    }

    public class Coroutine { }

    public class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }

    public class HideInInspectorAttribute : Attribute { }

    public class GameObject : Object
    {
        public string name;
        readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public void SendMessage(string methodName)
        {
            // A method that no component has is skipped silently, whereas Unity's default
            // SendMessage logs an error when there is no receiver.
            foreach (var component in components.ToArray()) Call(component, methodName);
        }

        static void Call(Component component, string methodName)
        {
            var method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method != null) method.Invoke(component, null);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }
        /// <summary>
        /// A zero vector gives NaN components here, whereas Unity returns the zero vector when the
        /// magnitude is very small.
        /// </summary>
        public Vector3 normalized { get { return this * (1 / magnitude); } }
    }

    public class Gradient { }
    public class Material { }
    public class Texture { }

    public enum MeshTopology { Triangles = 0, Lines = 3 }

    /// <summary>A mesh of one submesh.</summary>
    public class Mesh
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        int[] indices = new int[0];
        MeshTopology topology;

        /// <summary>As the engine does, a vertex list shorter than the indices need is refused.</summary>
        public void SetVertices(List<Vector3> inVertices)
        {
            if (indices.Any(i => i >= inVertices.Count)) { Debug.LogError("Mesh.vertices is too small."); return; }
            vertices = inVertices.ToArray();
        }
        public void SetNormals(List<Vector3> inNormals) { normals = inNormals.ToArray(); }
        public void SetTriangles(List<int> triangles, int submesh) { SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh); }
        public void SetIndices(int[] newIndices, MeshTopology newTopology, int submesh)
        {
            indices = newIndices;
            topology = newTopology;
        }
        public int[] GetIndices(int submesh) { return indices; }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; indices = new int[0]; }
        public MeshTopology GetTopology(int submesh) { return topology; }
    }

    public class MeshFilter : Component
    {
        Mesh made;
        public Mesh mesh { get { return made ?? (made = new Mesh()); } }
    }

    public class MeshRenderer : Component { }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static void DeleteKey(string key) { values.Remove(key); }
        /// <summary>
        /// Values live in a static dictionary that is never saved, whereas Unity keeps PlayerPrefs
        /// across runs.
        /// </summary>
        public static string GetString(string key) { string value; return values.TryGetValue(key, out value) ? value : ""; }
    }

    public static class Application
    {
        public static event Action quitting;

        public static string streamingAssetsPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets"); } }

        /// <summary>
        /// Only the event is raised, so the process keeps running unless a handler exits it;
        /// Unity's Quit also ends the player.
        /// </summary>
        public static void Quit() { quitting?.Invoke(); }
    }

    public static class Time
    {
        /// <summary>Seconds since the last frame, set by whoever runs the frames.</summary>
        public static float deltaTime;
    }
}
