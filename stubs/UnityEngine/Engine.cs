// Stand-in for the Unity engine: the player loop that the host drives, frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// The host's side of the stand-in: it registers scene builders, loads a scene and steps
    /// frames. One frame is one fixed step.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        static bool loading, inFrame;
        internal static string activeScene, pendingScene;

        // Set by Application.Quit; the host stops after that frame
        public static bool quit;

        public static void AddScene(string name, Action builder)
        {
            scenes[name] = builder;
        }

        // Drops the old scene, builds the new one, then wakes its components in creation order
        internal static void Load(string name)
        {
            components.Clear();
            coroutines.Clear();
            activeScene = name;
            Time.timeSinceLevelLoad = 0f;
            loading = true;
            try
            {
                scenes[name]();
            }
            finally
            {
                loading = false;
            }
            foreach (Component c in components.ToArray())
                Awake(c);
        }

        internal static void Awake(Component component)
        {
            if (!loading && component is MonoBehaviour behaviour)
                behaviour.Send("Awake");
        }

        public static void Frame(IDictionary<string, float> input)
        {
            Input.NextFrame(input);
            inFrame = true;
            Send("FixedUpdate");
            Physics.Step();
            // In this stub each coroutine resumes once per frame after the physics step, whatever
            // it yielded. Unity instead waits according to the yielded object, such as a
            // WaitForSeconds.
            foreach (IEnumerator routine in coroutines.ToArray())
                if (!routine.MoveNext())
                    coroutines.Remove(routine);
            Send("Update");
            Gizmos.shapes.Clear();
            Send("OnDrawGizmos");
            Time.time += Time.deltaTime;
            Time.timeSinceLevelLoad += Time.deltaTime;
            inFrame = false;
            if (pendingScene != null)
            {
                string name = pendingScene;
                pendingScene = null;
                Load(name);
            }
        }

        internal static void RequestLoad(string name)
        {
            if (inFrame)
                pendingScene = name;
            else
                Load(name);
        }

        static void Send(string message)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour behaviour && behaviour.enabled)
                    behaviour.Send(message);
        }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
        /// <summary>
        /// Always the fixed step: timeScale is not applied here, unlike Unity, where deltaTime
        /// scales with it.
        /// </summary>
        public static float deltaTime { get { return fixedDeltaTime; } }
        public static float timeScale = 1f;
        public static float time { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
    }

    public enum KeyCode { Escape, Mouse0 }

    /// <summary>
    /// Reads what the host set for this frame, by input name or KeyCode name. A "down" is held
    /// this frame and not the frame before.
    /// </summary>
    public static class Input
    {
        static Dictionary<string, float> current = new Dictionary<string, float>();
        static Dictionary<string, float> previous = new Dictionary<string, float>();

        internal static void NextFrame(IDictionary<string, float> input)
        {
            previous = current;
            current = new Dictionary<string, float>(input);
        }

        static float Value(Dictionary<string, float> frame, string name)
        {
            return frame.TryGetValue(name, out float value) ? value : 0f;
        }

        /// <summary>
        /// Returns the value set this frame with no smoothing, and 0 for a name never set. Unity
        /// smooths keyboard axes and throws for an axis that is not defined.
        /// </summary>
        public static float GetAxis(string axisName) { return Value(current, axisName); }
        public static float GetAxisRaw(string axisName) { return Value(current, axisName); }
        public static bool GetButton(string buttonName) { return Value(current, buttonName) != 0f; }
        public static bool GetButtonDown(string buttonName) { return GetButton(buttonName) && Value(previous, buttonName) == 0f; }
        public static bool GetKeyDown(KeyCode key) { return GetButtonDown(key.ToString()); }
        public static bool GetMouseButtonDown(int button) { return GetButtonDown("Mouse" + button); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible = true;
        public static CursorLockMode lockState = CursorLockMode.None;
    }

    public static class Application
    {
        // A player build
        public static bool isEditor { get { return false; } }

        public static void Quit()
        {
            Engine.quit = true;
        }
    }

    public static class Debug
    {
        // There is no renderer
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default) { }
    }

    public class GizmoShape
    {
        public string kind;
        public Color color;
        public Vector3 from, to;
        public float radius;
    }

    // Records what is drawn in the current frame, for the host to read
    public static class Gizmos
    {
        public static Color color;
        public static readonly List<GizmoShape> shapes = new List<GizmoShape>();

        static void Add(string kind, Vector3 from, Vector3 to, float radius)
        {
            shapes.Add(new GizmoShape { kind = kind, color = color, from = from, to = to, radius = radius });
        }

        public static void DrawWireSphere(Vector3 center, float radius) { Add("WireSphere", center, center, radius); }
        public static void DrawSphere(Vector3 center, float radius) { Add("Sphere", center, center, radius); }
        public static void DrawRay(Vector3 from, Vector3 direction) { Add("Ray", from, from + direction, 0f); }
        public static void DrawLine(Vector3 from, Vector3 to) { Add("Line", from, to, 0f); }
    }
}
