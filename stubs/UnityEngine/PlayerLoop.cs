// Stand-in for the Unity engine's frame loop and input (UnityEngine): each frame calls Start once
// and then Update on every active component, and runs coroutines as Unity does. Time is simulated:
// each frame advances it by a fixed step. The input of a frame is set from outside.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        public const float frameTime = 0.02f;
        internal static float time;
        public static bool quitRequested;
        static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Every object of the scene, in the order they were made.</summary>
        public static IEnumerable<GameObject> Objects => objects.ToArray();
        internal static void Add(GameObject go) { objects.Add(go); }
        internal static void Remove(GameObject go)
        {
            objects.Remove(go);
            foreach (Transform child in go.transform.children.ToArray()) Remove(child.gameObject);
        }

        /// <summary>Forgets every object, coroutine and input: a new, empty scene.</summary>
        public static void Reset()
        {
            objects.Clear();
            coroutines.Clear();
            time = 0;
            quitRequested = false;
            Input.Set(null, null, null, null);
        }

        /// <summary>Coroutines still running.</summary>
        public static int Running => coroutines.Count;

        /// <summary>Runs one frame with the input set for it, then clears that input.</summary>
        public static void Frame()
        {
            time += frameTime;
            foreach (MonoBehaviour mb in ActiveBehaviours().Where(mb => !mb.started))
            {
                mb.started = true;
                Call(mb, "Start");
            }
            Resume(c => c.waitingOn is WaitForFixedUpdate);
            foreach (MonoBehaviour mb in ActiveBehaviours()) Call(mb, "Update");
            Resume(c => c.waitingOn == null || (c.waitingOn is WaitForSeconds && time >= c.resumeAt)
                        || (c.waitingOn is Coroutine nested && nested.done));
            Resume(c => c.waitingOn is WaitForEndOfFrame);
            Input.Set(null, null, null, null);
        }

        static IEnumerable<MonoBehaviour> ActiveBehaviours() =>
            objects.ToArray().Where(go => go.activeInHierarchy)
                   .SelectMany(go => go.Components.OfType<MonoBehaviour>()).Where(mb => mb.enabled);

        static void Call(MonoBehaviour mb, string method)
        {
            if (!mb.gameObject.activeInHierarchy) return;
            MethodInfo info = mb.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null);
            if (info == null) return;
            try
            {
                object result = info.Invoke(mb, null);
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine, owner = owner };
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                c.done = true;
                return c;
            }
            coroutines.Add(c);
            Step(c);
            return c;
        }

        // Runs the coroutine to its next yield. A dead coroutine counts as done to whoever waits on it.
        static void Step(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext())
                {
                    c.done = true;
                }
                else
                {
                    c.waitingOn = c.routine.Current;
                    if (c.waitingOn is WaitForSeconds wait) c.resumeAt = time + wait.seconds;
                    if (c.waitingOn is IEnumerator nested) c.waitingOn = Start(c.owner, nested);
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.GetType().Name + ": " + e.Message);
                c.done = true;
            }
            if (c.done) coroutines.Remove(c);
        }

        static void Resume(Func<Coroutine, bool> due)
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                // Unity stops the coroutines of an object that is deactivated.
                if (!c.owner.gameObject.activeInHierarchy) { c.done = true; coroutines.Remove(c); continue; }
                if (!c.done && due(c)) Step(c);
            }
        }
    }

    public enum KeyCode
    {
        None, Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        static HashSet<string> buttons = new HashSet<string>();
        static Dictionary<string, float> axes = new Dictionary<string, float>();
        static HashSet<KeyCode> keys = new HashSet<KeyCode>();

        /// <summary>The text typed this frame.</summary>
        public static string inputString { get; private set; } = string.Empty;

        /// <summary>Sets the input of the next frame: buttons pressed, axis values, keys pressed, text typed.</summary>
        public static void Set(IEnumerable<string> buttonsDown, IDictionary<string, float> axisValues, IEnumerable<KeyCode> keysDown, string text)
        {
            buttons = new HashSet<string>(buttonsDown ?? Array.Empty<string>());
            axes = new Dictionary<string, float>(axisValues ?? new Dictionary<string, float>());
            keys = new HashSet<KeyCode>(keysDown ?? Array.Empty<KeyCode>());
            inputString = text ?? string.Empty;
        }

        public static bool GetButtonDown(string buttonName) => buttons.Contains(buttonName);
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
    }
}
