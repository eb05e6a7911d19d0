// Stand-in of the Unity engine (not Unity's code): live GameObjects with components, the message
// methods (Awake, OnEnable, Start, Update, OnDisable, OnDestroy...) found by name, coroutines,
// delayed destruction and Instantiate. EngineHost holds the host's calls: frames and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        /// <summary>
        /// A component has its own name field here, null unless set, whereas Unity's Component.name
        /// is the name of its GameObject.
        /// </summary>
        public string name;
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.destroyed, bNull = (object)b == null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override string ToString() { return name + " (" + GetType().Name + ")"; }

        public static T Instantiate<T>(T original) where T : Object
        {
            var root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = EngineHost.Copy(root);
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.components[root.components.IndexOf((Component)(Object)original)];
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original);
            var transform = copy is GameObject go ? go.transform : ((Component)(Object)copy).transform;
            // Position and rotation are set after the copy's Awake and OnEnable have already run,
            // while in Unity those methods already see the given position and rotation.
            transform.position = position;
            transform.rotation = rotation;
            return copy;
        }

        public static void Destroy(Object obj, float t = 0f) { EngineHost.pending.Add(Tuple.Create(obj, Time.time + t)); }

        public static void DestroyImmediate(Object obj) { EngineHost.DestroyNow(obj); }

        /// <summary>
        /// Marks the whole root hierarchy as kept even when given a child, while Unity applies
        /// DontDestroyOnLoad only to root GameObjects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            (target as GameObject ?? ((Component)target).gameObject).Root.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return EngineHost.objects.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.components.Cast<Object>().Prepend(go)).OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        internal bool active = true, asset, kept;
        public Transform transform { get; }

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            EngineHost.objects.Add(this);
        }

        internal GameObject Root { get { return transform.parent == null ? this : transform.parent.gameObject.Root; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null ? !asset : transform.parent.gameObject.activeInHierarchy); }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy) EngineHost.Wake(component);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }

        public void SetActive(bool value)
        {
            if (value == active) return;
            var subtree = EngineHost.Subtree(this).Where(go => go.activeInHierarchy).ToList();
            active = value;
            if (value) foreach (var go in EngineHost.Subtree(this).Where(go => go.activeInHierarchy)) go.components.ForEach(EngineHost.Wake);
            else foreach (var go in subtree) go.components.OfType<Behaviour>().Where(b => b.enabled).ToList().ForEach(b => EngineHost.Call(b, "OnDisable"));
        }

        public void SendMessage(string methodName, SendMessageOptions options)
        {
            SendMessage(methodName, null, options);
        }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            bool received = false;
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToList())
                received |= EngineHost.Call(behaviour, methodName, value);
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        internal bool awake, started;

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }

        public void SendMessage(string methodName, SendMessageOptions options) { gameObject.SendMessage(methodName, options); }

        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            gameObject.SendMessage(methodName, value, options);
        }
    }

    public class Transform : Component
    {
        Transform parentTransform;
        readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// A plain world position with no local space: moving a parent does not move its children
        /// here, unlike Unity.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        public void SetParent(Transform value)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = value;
            if (value != null) value.children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        bool isEnabled = true;

        public bool enabled
        {
            get { return isEnabled; }
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (awake && gameObject.activeInHierarchy) EngineHost.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal int frame;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine, frame = EngineHost.frame };
            // Yielded values are ignored, so each later step runs one frame after the last,
            // whereas Unity waits on what is yielded, such as a time delay or another coroutine.
            if (routine.MoveNext()) EngineHost.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public static class EngineHost
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Tuple<Object, float>> pending = new List<Tuple<Object, float>>();
        internal static int frame;
        static string sceneToLoad;

        /// <summary>Raised when a scene has been loaded, for the host to build its objects.</summary>
        public static event Action<string> SceneLoaded;

        /// <summary>Runs one frame: Start, Update, coroutines, then the destructions that are due.</summary>
        public static void RunFrame(float deltaTime)
        {
            frame++;
            Time.time += deltaTime;
            DestroyDue();
            foreach (var behaviour in Live<MonoBehaviour>().Where(b => !b.started))
            {
                if (!behaviour.started && Runs(behaviour))
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            }
            // No LateUpdate or FixedUpdate is ever sent here, though Unity sends both.
            foreach (var behaviour in Live<MonoBehaviour>().Where(b => b.started)) if (Runs(behaviour)) Call(behaviour, "Update");
            foreach (var coroutine in coroutines.Where(c => c.frame < frame).ToList())
            {
                // A coroutine is dropped for good once its behaviour is disabled or its object is
                // inactive, while in Unity disabling the behaviour alone does not stop it.
                if (!Runs(coroutine.owner)) { coroutines.Remove(coroutine); continue; }
                try { if (!coroutine.routine.MoveNext()) coroutines.Remove(coroutine); }
                catch (Exception e) { coroutines.Remove(coroutine); Debug.LogError(e); }
            }
            DestroyDue();
            if (sceneToLoad != null) Load();
        }

        /// <summary>A prefab: an object outside the scene, as an asset is.</summary>
        public static GameObject Prefab(string name) { return new GameObject(name) { asset = true }; }

        internal static void LoadScene(string name) { sceneToLoad = name; }

        static void Load()
        {
            SceneManagement.SceneManager.activeScene = new SceneManagement.Scene { name = sceneToLoad };
            sceneToLoad = null;
            foreach (var go in objects.Where(go => go.transform.parent == null && !go.kept && !go.asset).ToList()) DestroyNow(go);
            if (SceneLoaded != null) SceneLoaded(SceneManagement.SceneManager.activeScene.name);
            foreach (var behaviour in Live<MonoBehaviour>()) if (behaviour.gameObject.activeInHierarchy) Call(behaviour, "OnLevelWasLoaded");
        }

        internal static void Quit()
        {
            foreach (var behaviour in Live<MonoBehaviour>()) if (behaviour.gameObject.activeInHierarchy) Call(behaviour, "OnApplicationQuit");
        }

        static bool Runs(MonoBehaviour b) { return b != null && b.enabled && b.awake && b.gameObject.activeInHierarchy; }

        static List<T> Live<T>() { return objects.SelectMany(go => go.components).OfType<T>().ToList(); }

        static void DestroyDue()
        {
            foreach (var item in pending.Where(p => p.Item2 <= Time.time).ToList())
            {
                pending.Remove(item);
                DestroyNow(item.Item1);
            }
        }

        internal static IEnumerable<GameObject> Subtree(GameObject go)
        {
            yield return go;
            for (int i = 0; i < go.transform.childCount; i++)
                foreach (var child in Subtree(go.transform.GetChild(i).gameObject)) yield return child;
        }

        internal static void Wake(Component component)
        {
            if (!component.awake)
            {
                component.awake = true;
                Call(component, "Awake");
            }
            if (component is Behaviour behaviour && behaviour.enabled && !component.destroyed && component.gameObject.activeInHierarchy)
                Call(component, "OnEnable");
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is Component component)
            {
                if (component is Behaviour b && b.enabled && b.awake && b.gameObject.activeInHierarchy) Call(b, "OnDisable");
                if (component.awake) Call(component, "OnDestroy");
                component.destroyed = true;
                component.gameObject.components.Remove(component);
                return;
            }
            var go = (GameObject)obj;
            var subtree = Subtree(go).ToList();
            foreach (var behaviour in subtree.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<Behaviour>().ToList())
                if (behaviour.enabled && behaviour.awake) Call(behaviour, "OnDisable");
            foreach (var c in subtree.SelectMany(g => g.components).ToList()) if (c.awake) Call(c, "OnDestroy");
            go.transform.SetParent(null);
            foreach (var g in subtree)
            {
                g.destroyed = true;
                g.components.ForEach(c => c.destroyed = true);
                objects.Remove(g);
            }
        }

        /// <summary>Calls a message method by name, private ones and those of base classes too.</summary>
        internal static bool Call(Component target, string methodName, object value = null)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
                if (method == null) continue;
                try
                {
                    var result = method.Invoke(target, method.GetParameters().Length == 0 ? null : new[] { value });
                    if (result is IEnumerator routine) ((MonoBehaviour)target).StartCoroutine(routine);
                }
                catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
                return true;
            }
            return false;
        }

        internal static GameObject Copy(GameObject original)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, null, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                // Every instance field of the component's own classes is copied, private ones
                // included, and lists or arrays end up shared with the original, while Unity
                // copies only serialized fields and gives the copy its own serialized collections.
                for (var type = pair.Key.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var value = field.GetValue(pair.Key);
                        field.SetValue(pair.Value, value is Object o && map.ContainsKey(o) ? map[o] : value);
                    }
                }
            }
            foreach (var go in Subtree(copy).Where(g => g.activeInHierarchy).ToList()) go.components.ForEach(Wake);
            return copy;
        }

        static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { active = original.active };
            copy.transform.SetParent(parent);
            copy.transform.position = original.transform.position;
            copy.transform.rotation = original.transform.rotation;
            map[original] = copy;
            map[original.transform] = copy.transform;
            foreach (var component in original.components.Where(c => !(c is Transform)))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType());
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[component] = clone;
            }
            for (int i = 0; i < original.transform.childCount; i++) CopyTree(original.transform.GetChild(i).gameObject, copy.transform, map);
            return copy;
        }
    }
}
