// Stand-in for the Unity engine's scene objects (UnityEngine, UnityEngine.UI,
// UnityEngine.SceneManagement): game objects, components, transforms and the few engine services
// that the project's scripts call. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BigGustave;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public class Object
    {
        string objectName = string.Empty;
        public virtual string name { get => objectName; set => objectName = value; }

        public static void Destroy(Object obj)
        {
            // Removal is immediate and touches only this object; Unity defers destruction to the
            // end of the frame and also destroys the object's children.
            if (obj is GameObject go) PlayerLoop.Remove(go);
            else if (obj is Component c) c.gameObject.components.Remove(c);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            components.Add(t);
            PlayerLoop.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { active = value; }

        /// <summary>The first active object of that name, or null.</summary>
        public static GameObject Find(string name) =>
            PlayerLoop.Objects.FirstOrDefault(go => go.name == name && go.activeInHierarchy);

        /// <summary>
        /// The primitive gets only a name and a Transform; Unity also adds a mesh, a renderer and a
        /// collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) => new GameObject(type.ToString());

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c.GetType().Name == typeName);

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal IEnumerable<Component> Components => components.ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>Components of type T on this object and every object below it.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                parentTransform?.children.Add(this);
                position = p;
                rotation = r;
            }
        }

        public Vector3 position
        {
            // Parent scale is not applied to local positions here, while Unity's world position is
            // also scaled by the parents' scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 up => rotation * Vector3.up;

        /// <summary>Rotates by the Euler angles about the object's own axes.</summary>
        public void Rotate(Vector3 eulers) { localRotation = localRotation * Quaternion.Euler(eulers); }

        /// <summary>The direct child of that name, active or not, or null.</summary>
        public Transform FindChild(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);

        static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);
    }

    public class RectTransform : Component
    {
        public Vector2 sizeDelta;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal object waitingOn;
        internal float resumeAt;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
    }

    public class WaitForFixedUpdate { }
    public class WaitForEndOfFrame { }
    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class Canvas : Behaviour { }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        /// <summary>There is no sound device.</summary>
        public void Play() { }
    }

    public class Texture2D : Object
    {
        public int width { get; private set; }
        public int height { get; private set; }
        byte[] rgba;

        public Texture2D(int width, int height) { Resize(width, height); }

        void Resize(int w, int h) { width = w; height = h; rgba = new byte[w * h * 4]; }

        /// <summary>Copies the screen, which is blank (opaque black) as nothing is rendered.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && y + destY < height; y++)
                for (int x = 0; x < (int)source.width && x + destX < width; x++)
                    rgba[((y + destY) * width + x + destX) * 4 + 3] = 255;
        }

        /// <summary>
        /// The pixels stay in the rgba array that EncodeToPNG reads, so this does nothing; in
        /// Unity, Apply uploads the changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        public byte[] EncodeToPNG()
        {
            PngBuilder builder = PngBuilder.Create(width, height, true);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int i = (y * width + x) * 4;
                    builder.SetPixel(new Pixel(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3], false), x, height - 1 - y);
                }
            using MemoryStream stream = new MemoryStream();
            builder.Save(stream);
            return stream.ToArray();
        }

        public bool LoadImage(byte[] data)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            Resize(png.Width, png.Height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Pixel p = png.GetPixel(x, height - 1 - y);
                    int i = (y * width + x) * 4;
                    rgba[i] = p.R; rgba[i + 1] = p.G; rgba[i + 2] = p.B; rgba[i + 3] = p.A;
                }
            return true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed size that can be written; in Unity these values are read-only and report the
        /// actual window.
        /// </summary>
        public static int width = 640;
        public static int height = 360;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
    }

    public static class Application
    {
        /// <summary>The Assets folder of the project: "Assets" under the working directory.</summary>
        public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static void Quit() { PlayerLoop.quitRequested = true; }
    }

    public static class Time
    {
        public static float realtimeSinceStartup => PlayerLoop.time;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine("ERROR: " + message); }
    }
}

namespace UnityEngine.UI
{
    public class Text : Behaviour
    {
        public string text = string.Empty;
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Scenes are built by the host program here; nothing in the scripts loads one.</summary>
    public static class SceneManager { }
}
