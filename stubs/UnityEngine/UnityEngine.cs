/*
 * Stand-in for the Unity engine API (UnityEngine), which cannot be had here. It holds only what
 * BrireNo and the other stand-ins use: objects, components and behaviours on game objects
 * (AddComponent calls Awake, Destroy calls OnDestroy, as Unity does), Time, Input, Cursor, Screen,
 * Vector3, Mathf, Rect, Color and an IMGUI that records what is drawn and lets the host press a
 * button by its label. Frame.Run is the engine's own loop: it advances Time and calls every live
 * behaviour's Update, then OnGUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;
        internal static readonly List<Object> s_live = new List<Object>();

        public virtual string name { get => m_name; set => m_name = value; }

        public static T[] FindObjectsOfType<T>() where T : Object
            => s_live.OfType<T>().Where(o => !o.m_destroyed).ToArray();

        /// <summary>Destroys a game object with its components (OnDestroy runs), or one component.</summary>
        public static void Destroy(Object obj)
        {
            // Destruction happens at once here, OnDestroy included; Unity defers it to the end of
            // the current frame and also destroys child objects, which this loop leaves alive.
            if (obj is null || obj.m_destroyed) return;
            var go = obj as GameObject;
            foreach (var c in go != null ? go.m_components.ToArray() : new[] { (Component)obj })
            {
                c.m_destroyed = true;
                if (c is MonoBehaviour) Behaviour.Call(c, "OnDestroy");
                s_live.Remove(c);
            }
            if (go != null) { go.m_destroyed = true; s_live.Remove(go); }
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            s_live.Add(this);
            var t = new Transform();
            Attach(t);
        }

        public Transform transform => (Transform)m_components[0];

        private void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            s_live.Add(c);
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            // Only Awake runs here; Unity follows it with OnEnable and calls Start before the
            // behaviour's first Update, which Frame.Run never does.
            if (c is MonoBehaviour) Behaviour.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>(m_components.Where(c => !c.m_destroyed).OfType<T>());
            foreach (var child in transform.m_children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.m_parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// A plain stored value here, so setting a parent moves nothing; in Unity, position is in
        /// world space and follows the parent.
        /// </summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => m_parent;
            set { m_parent?.m_children.Remove(this); m_parent = value; value?.m_children.Add(this); }
        }
    }

    public class Behaviour : Component
    {
        internal static void Call(object target, string method)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(target, null); return; }
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>The engine's frame loop: Update on every live behaviour, then OnGUI with the given event.</summary>
    public static class Frame
    {
        /// <summary>
        /// Unity may call OnGUI several times a frame, once per event such as Layout and Repaint;
        /// here it runs once with the given event, and no LateUpdate or FixedUpdate runs.
        /// </summary>
        public static void Run(float deltaTime = 0.1f, Event guiEvent = null)
        {
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var b in behaviours) if (!b.m_destroyed) Behaviour.Call(b, "Update");
            GUI.BeginFrame();
            Event.current = guiEvent ?? new Event { type = EventType.Repaint };
            foreach (var b in behaviours) if (!b.m_destroyed) Behaviour.Call(b, "OnGUI");
            Event.current = null;
            Input.EndFrame();
        }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    public enum KeyCode { None = 0, Escape = 27, E = 101, LeftShift = 304, LeftAlt = 308, LeftControl = 306 }

    /// <summary>Keys held and pressed this frame; the host holds and presses them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static readonly HashSet<int> MousePressed = new HashSet<int>();

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => MousePressed.Contains(button);
        internal static void EndFrame() { Pressed.Clear(); MousePressed.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; }
    }

    public enum EventType { MouseDown = 0, KeyDown = 4, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is settable here and defaults to 1920 by 1080; in Unity these values report
        /// the real window and are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }
    }

    public sealed class GUILayoutOption { }

    /// <summary>Immediate-mode GUI: each frame's drawn items are recorded; a pressed label clicks once.</summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        /// <summary>What the last frame drew, e.g. "Window:Tag Chest", "Button:Seeds", "Label:...".</summary>
        public static readonly List<string> Drawn = new List<string>();
        private static string s_press;

        public static Color backgroundColor { get; set; }

        /// <summary>The host clicks the button with this label during the next frame's OnGUI.</summary>
        public static void Press(string label) { s_press = label; }

        /// <summary>
        /// This does nothing here, and GUILayout.Window returns the rect unchanged, so windows
        /// never move; in Unity, dragging the window changes the returned rect.
        /// </summary>
        public static void DragWindow() { }

        internal static void BeginFrame() { Drawn.Clear(); }
        internal static void Record(string what) { Drawn.Add(what); }

        internal static bool Click(string label)
        {
            Record("Button:" + label);
            if (s_press != label) return false;
            s_press = null;
            return true;
        }
    }

    public static class GUILayout
    {
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Record("Window:" + text);
            func(id);
            return screenRect;
        }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Click(text);
        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("Label:" + text); }
        /// <summary>
        /// Layout calls and options do nothing here; Unity uses them to size and place controls.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Space(float pixels) { }
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption();
    }
}
