/*
 * Stand-in for the Unity engine, which cannot be had here: the members the plug-in calls, plus
 * what a host needs to drive them. Objects live in a list until Object.Destroy takes them out at
 * once; SetActive switches them; SceneManager.LoadScene loads a scene by name and unloads the old
 * one with its objects; Engine.RunFrame runs one frame of MonoBehaviour messages (Awake on add,
 * Start before the first Update, Update while active in the hierarchy, OnDestroy on destroy).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => _instanceId;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Plain reference equality, so a destroyed object's Equals(null) is false here, while
        /// Unity's Equals compares the way its == operator does and gives true.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _instanceId;

        /// <summary>Destroys at once: a GameObject with its children and components, or one component.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
                go.transform.parent = null;
                GameObject.live.Remove(go);
            }
            else if (obj is Component component)
            {
                (component as MonoBehaviour)?.Send("OnDestroy");
                // Destroying a Transform here removes it like any other component, while Unity
                // refuses to destroy a GameObject's Transform component.
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        /// <summary>Moves a root object into the scene that survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? ((Component)target).gameObject;
            go.ownScene = SceneManager.dontDestroyOnLoad;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        }

        /// <summary>
        /// Only components are collected, so asking for GameObject returns an empty array here,
        /// while Unity's FindObjectsByType returns the GameObjects themselves.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return GameObject.live
                .Where(go => findObjectsInactive == FindObjectsInactive.Include || go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<T>())
                .ToArray();
        }
    }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal Scene ownScene;

        public GameObject(string name)
        {
            this.name = name;
            ownScene = SceneManager.GetActiveScene();
            live.Add(this);
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>A child lives in the scene of its root.</summary>
        public Scene scene => transform.parent == null ? ownScene : transform.parent.gameObject.scene;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>Finds an active object by name.</summary>
        public static GameObject Find(string name) => live.FirstOrDefault(go => go.activeInHierarchy && go.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        /// <summary>
        /// Inactive parents are searched as well, while Unity's parameterless GetComponentInParent
        /// looks only at active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) return default;
            var found = GetComponent<T>();
            if (found != null) return found;
            foreach (var child in transform.children)
            {
                found = child.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>World position; a child does not move with its parent.</summary>
        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>Calls the message method of the most derived class that declares it, if any.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }
    }

    /// <summary>The host's side of the engine: runs frames and clears the world.</summary>
    public static class Engine
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            var behaviours = GameObject.live.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var behaviour in behaviours)
            {
                if (behaviour == null || !behaviour.gameObject.activeInHierarchy) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    behaviour.Send("Start");
                }
                behaviour.Send("Update");
            }
        }

        /// <summary>Destroys every object and sets the frame count back to 0.</summary>
        public static void Reset()
        {
            foreach (var go in GameObject.live.Where(go => go.transform.parent == null).ToArray()) Object.Destroy(go);
            Time.frameCount = 0;
        }
    }

    public struct Vector3 : IFormattable
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public override string ToString() => ToString("F2", CultureInfo.InvariantCulture);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return $"({x.ToString(format, formatProvider)}, {y.ToString(format, formatProvider)}, {z.ToString(format, formatProvider)})";
        }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>Every object of the type, inactive ones too.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // Only components on live scene objects are returned, while Unity's
            // FindObjectsOfTypeAll also returns GameObjects and loaded assets such as prefabs.
            return Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name { get; internal set; }

        /// <summary>True while the scene is loaded.</summary>
        public bool IsValid() => SceneManager.loaded.Contains(handle);
    }

    public static class SceneManager
    {
        internal static readonly HashSet<int> loaded = new HashSet<int>();
        private static int _nextHandle = 1;
        internal static readonly Scene dontDestroyOnLoad = Load("DontDestroyOnLoad");
        private static Scene _active = Load("");

        public static Scene GetActiveScene() => _active;

        /// <summary>Loads a new scene by name and unloads the active one with its objects.</summary>
        public static void LoadScene(string sceneName)
        {
            // The switch happens at once and any name is accepted, while Unity loads the scene on
            // the next frame and refuses a scene missing from the build settings.
            var old = _active;
            _active = Load(sceneName);
            foreach (var go in GameObject.live.Where(go => go.transform.parent == null && go.ownScene.handle == old.handle).ToArray())
                Object.Destroy(go);
            loaded.Remove(old.handle);
        }

        private static Scene Load(string sceneName)
        {
            var scene = new Scene { handle = _nextHandle++, name = sceneName };
            loaded.Add(scene.handle);
            return scene;
        }
    }
}
