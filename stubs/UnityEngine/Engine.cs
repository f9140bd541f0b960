// Stand-in for UnityEngine (engine core): the native side of the engine, kept plain — the scene list,
// component lifecycle messages, activation, deferred destruction, Instantiate's copy and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the scene as one flat list of GameObjects in registration order and sends lifecycle
    /// messages by reflection. AddComponent, Clone and ApplyActivation bring MonoBehaviours through
    /// Awake and OnEnable. Destruction goes through a pending list that is drained at both ends of
    /// RunFrame, running OnDisable and then OnDestroy. Coroutines are stacks of enumerators that
    /// RunCoroutines resumes after Update. RunFrame sends only Start, Update and LateUpdate, so
    /// FixedUpdate, OnGUI and physics messages are never sent, unlike Unity.
    /// </summary>
    internal static class Engine
    {
        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly Stack<GameObject> s_Constructing = new Stack<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> s_PendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly HashSet<Object> s_Destroying = new HashSet<Object>(ReferenceComparer.Instance);
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, Dictionary<string, MethodInfo>> s_Messages = new Dictionary<Type, Dictionary<string, MethodInfo>>();

        private const BindingFlags DeclaredInstance = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static GameObject ConstructingGameObject => s_Constructing.Count > 0 ? s_Constructing.Peek() : null;

        // ---- Scene list ----

        internal static void Register(GameObject go)
        {
            s_Objects.Add(go);
        }

        // A transform moved to the scene root becomes the last root object, as in Unity.
        internal static void MoveRootToEnd(GameObject go)
        {
            if (s_Objects.Remove(go))
            {
                s_Objects.Add(go);
            }
        }

        internal static int RootIndex(GameObject go)
        {
            int index = 0;
            foreach (GameObject other in s_Objects)
            {
                if (other == go)
                {
                    return index;
                }
                if (other.m_Transform.m_Parent == null)
                {
                    index++;
                }
            }
            return -1;
        }

        internal static List<GameObject> Subtree(GameObject root)
        {
            List<GameObject> result = new List<GameObject>();
            AddSubtree(root.m_Transform, result);
            return result;
        }

        private static void AddSubtree(Transform t, List<GameObject> result)
        {
            result.Add(t.gameObject);
            foreach (Transform child in t.m_Children)
            {
                AddSubtree(child, result);
            }
        }

        internal static bool[] ActiveStates(List<GameObject> objects)
        {
            bool[] states = new bool[objects.Count];
            for (int i = 0; i < objects.Count; i++)
            {
                states[i] = objects[i].activeInHierarchy;
            }
            return states;
        }

        internal static List<Component> Collect(GameObject go, Type type, bool includeInactive, bool firstOnly, bool recursive)
        {
            List<Component> found = new List<Component>();
            CollectInto(go, type, includeInactive, firstOnly, recursive, found);
            return found;
        }

        private static void CollectInto(GameObject go, Type type, bool includeInactive, bool firstOnly, bool recursive, List<Component> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                {
                    found.Add(c);
                    if (firstOnly)
                    {
                        return;
                    }
                }
            }
            if (recursive)
            {
                foreach (Transform child in go.m_Transform.m_Children.ToArray())
                {
                    CollectInto(child.gameObject, type, includeInactive, firstOnly, true, found);
                    if (firstOnly && found.Count > 0)
                    {
                        return;
                    }
                }
            }
        }

        internal static T[] ToArray<T>(List<Component> components)
        {
            T[] result = new T[components.Count];
            for (int i = 0; i < components.Count; i++)
            {
                result[i] = (T)(object)components[i];
            }
            return result;
        }

        internal static Component[] ToArray(List<Component> components) => components.ToArray();

        internal static List<Object> FindObjects(Type type, bool includeInactive, bool firstOnly)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy))
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                else
                {
                    foreach (Component c in go.m_Components)
                    {
                        if (!c.m_Destroyed && type.IsInstanceOfType(c))
                        {
                            found.Add(c);
                        }
                    }
                }
                if (firstOnly && found.Count > 0)
                {
                    break;
                }
            }
            return found;
        }

        // ---- Components and activation ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: '" + type + "' is not a component type that can be added.");
                return null;
            }
            if (go.m_Destroyed)
            {
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(go.m_Transform is RectTransform))
                {
                    ReplaceTransform(go);
                }
                return go.m_Transform;
            }
            Component component = CreateComponent(go, type);
            go.m_Components.Add(component);
            if (component is MonoBehaviour mb && go.activeInHierarchy)
            {
                AwakeAndEnable(mb);
            }
            return component;
        }

        private static Component CreateComponent(GameObject go, Type type)
        {
            s_Constructing.Push(go);
            try
            {
                Component component = (Component)Activator.CreateInstance(type, true);
                component.m_GameObject = go;
                return component;
            }
            finally
            {
                s_Constructing.Pop();
            }
        }

        private static void ReplaceTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            RectTransform rect = new RectTransform();
            rect.m_GameObject = go;
            rect.m_LocalPosition = old.m_LocalPosition;
            rect.m_LocalRotation = old.m_LocalRotation;
            rect.m_LocalScale = old.m_LocalScale;
            rect.m_Parent = old.m_Parent;
            if (old.m_Parent != null)
            {
                List<Transform> siblings = old.m_Parent.m_Children;
                siblings[siblings.IndexOf(old)] = rect;
            }
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rect;
                rect.m_Children.Add(child);
            }
            old.m_Children.Clear();
            go.m_Components[go.m_Components.IndexOf(old)] = rect;
            go.m_Transform = rect;
            old.m_Destroyed = true;
        }

        private static void AwakeAndEnable(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                InvokeMessage(mb, "Awake");
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                InvokeMessage(mb, "OnEnable");
            }
        }

        private static void Disable(MonoBehaviour mb, bool stopCoroutines)
        {
            if (mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = false;
                InvokeMessage(mb, "OnDisable");
            }
            if (stopCoroutines)
            {
                StopAllCoroutines(mb);
            }
        }

        // Calls Awake/OnEnable or OnDisable on every object whose activeInHierarchy changed.
        internal static void ApplyActivation(List<GameObject> objects, bool[] before)
        {
            for (int i = 0; i < objects.Count; i++)
            {
                GameObject go = objects[i];
                if (go.m_Destroyed)
                {
                    continue;
                }
                bool now = go.activeInHierarchy;
                if (now == before[i])
                {
                    continue;
                }
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        if (now && go.activeInHierarchy)
                        {
                            AwakeAndEnable(mb);
                        }
                        else if (!now)
                        {
                            Disable(mb, true);
                        }
                    }
                }
            }
        }

        internal static void OnEnabledChanged(Behaviour behaviour)
        {
            if (!(behaviour is MonoBehaviour mb) || mb.m_Destroyed || !mb.m_Awoken || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy)
            {
                return;
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled)
            {
                mb.m_OnEnableCalled = true;
                InvokeMessage(mb, "OnEnable");
            }
            else if (!mb.m_Enabled)
            {
                Disable(mb, false);
            }
        }

        // ---- Messages ----

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (!s_Messages.TryGetValue(type, out Dictionary<string, MethodInfo> byName))
            {
                byName = new Dictionary<string, MethodInfo>();
                s_Messages[type] = byName;
            }
            if (!byName.TryGetValue(name, out MethodInfo method))
            {
                // The most derived declaration wins, as a derived method hides the base one.
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(name, DeclaredInstance, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        break;
                    }
                }
                byName[name] = method;
            }
            return method;
        }

        internal static object InvokeMessage(MonoBehaviour mb, string name)
        {
            MethodInfo method = FindMessage(mb.GetType(), name);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(mb, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        // ---- Destruction ----

        internal static void DestroyLater(Object obj, float delay)
        {
            if ((object)obj == null || obj.m_Destroyed)
            {
                return;
            }
            s_PendingDestroy.Add(new KeyValuePair<Object, float>(obj, delay > 0f ? Time.time + delay : float.NegativeInfinity));
        }

        internal static void ProcessPendingDestroys()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (KeyValuePair<Object, float> entry in s_PendingDestroy.ToArray())
                {
                    if (entry.Value <= Time.time)
                    {
                        s_PendingDestroy.Remove(entry);
                        DestroyNow(entry.Key);
                        any = true;
                    }
                }
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed || !s_Destroying.Add(obj))
            {
                return;
            }
            try
            {
                if (obj is GameObject go)
                {
                    DestroyGameObject(go);
                }
                else if (obj is Transform)
                {
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                }
                else if (obj is Component component)
                {
                    DestroyComponent(component);
                }
                else
                {
                    obj.m_Destroyed = true;
                }
            }
            finally
            {
                s_Destroying.Remove(obj);
            }
        }

        private static void DestroyGameObject(GameObject go)
        {
            List<GameObject> tree = Subtree(go);
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && !mb.m_Destroyed)
                    {
                        Disable(mb, true);
                    }
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                    {
                        InvokeMessage(mb, "OnDestroy");
                    }
                }
            }
            foreach (GameObject g in tree)
            {
                foreach (Component c in g.m_Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        StopAllCoroutines(mb);
                    }
                    c.m_Destroyed = true;
                }
                g.m_Destroyed = true;
                s_Objects.Remove(g);
            }
            Transform parent = go.m_Transform.m_Parent;
            if (parent != null)
            {
                parent.m_Children.Remove(go.m_Transform);
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour mb)
            {
                Disable(mb, true);
                if (mb.m_Awoken)
                {
                    InvokeMessage(mb, "OnDestroy");
                }
            }
            component.m_Destroyed = true;
            component.m_GameObject?.m_Components.Remove(component);
        }

        // Destroys every object except the ones kept with DontDestroyOnLoad (and their children).
        internal static void DestroyScene()
        {
            foreach (GameObject go in s_Objects.ToArray())
            {
                if (!go.m_Destroyed && go.m_Transform.m_Parent == null && !go.m_DontDestroyOnLoad)
                {
                    DestroyNow(go);
                }
            }
            s_PendingDestroy.RemoveAll(entry => entry.Key.m_Destroyed);
            s_Coroutines.RemoveAll(c => c.m_Done || c.m_Owner.m_Destroyed);
        }

        // ---- Instantiate ----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            // An original that is neither a GameObject nor a Component leaves source null, so
            // CloneTree throws; Unity would copy such an object, a ScriptableObject for example,
            // on its own.
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform))
                {
                    CopyFields(from, (Component)pair.Value, map);
                }
            }
            root.name = source.name + "(Clone)";
            List<GameObject> tree = Subtree(root);
            foreach (GameObject go in tree)
            {
                Register(go);
            }
            Transform t = root.m_Transform;
            Transform sourceTransform = source.m_Transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
                if (worldPositionStays)
                {
                    t.position = sourceTransform.position;
                    t.rotation = sourceTransform.rotation;
                }
            }
            else
            {
                t.m_LocalPosition = sourceTransform.position;
                t.m_LocalRotation = sourceTransform.rotation;
            }
            if (position.HasValue)
            {
                t.position = position.Value;
            }
            if (rotation.HasValue)
            {
                t.rotation = rotation.Value;
            }
            bool[] before = new bool[tree.Count];
            ApplyActivation(tree, before);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform sourceTransform = source.m_Transform;
            Transform transform;
            if (sourceTransform is RectTransform sourceRect)
            {
                RectTransform rect = new RectTransform();
                rect.CopyLayoutFrom(sourceRect);
                transform = rect;
            }
            else
            {
                transform = new Transform();
            }
            transform.m_LocalPosition = sourceTransform.m_LocalPosition;
            transform.m_LocalRotation = sourceTransform.m_LocalRotation;
            transform.m_LocalScale = sourceTransform.m_LocalScale;
            GameObject go = new GameObject(source.name, transform);
            go.m_ActiveSelf = source.m_ActiveSelf;
            go.layer = source.layer;
            map[source] = go;
            map[sourceTransform] = transform;
            foreach (Component component in source.m_Components)
            {
                if (component is Transform || component.m_Destroyed)
                {
                    continue;
                }
                Component copy = CreateComponent(go, component.GetType());
                go.m_Components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in sourceTransform.m_Children)
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.m_Transform.m_Parent = transform;
                transform.m_Children.Add(childCopy.m_Transform);
            }
            return go;
        }

        // A shallow copy of the component's fields, with references into the copied hierarchy remapped.
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Behaviour behaviour)
            {
                ((Behaviour)to).m_Enabled = behaviour.m_Enabled;
            }
            // Every declared instance field is copied, private and non-serialized ones included.
            // Class-typed values other than Unity objects, arrays, List<T> and UnityEvents are
            // shared with the original rather than copied. Unity copies only serialized fields and
            // gives the clone its own copy of each serializable class instance.
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo field in t.GetFields(DeclaredInstance))
                {
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }
                    field.SetValue(to, Remap(field.GetValue(from), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object obj:
                    return map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                case UnityEventBase unityEvent:
                    return unityEvent.CloneForInstantiate();
                case Array array:
                    Array arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++)
                    {
                        arrayCopy.SetValue(Remap(arrayCopy.GetValue(i), map), i);
                    }
                    return arrayCopy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)value;
                IList listCopy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                {
                    listCopy.Add(Remap(item, map));
                }
                return listCopy;
            }
            return value;
        }

        // ---- Coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine coroutine = new Coroutine(owner, routine);
            s_Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        // Runs the coroutine until it yields something that waits, or ends.
        private static void Advance(Coroutine c)
        {
            while (!c.m_Done)
            {
                IEnumerator top = c.m_Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    c.m_Done = true;
                    Debug.LogException(e);
                    return;
                }
                if (c.m_Done)
                {
                    return;
                }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0)
                    {
                        c.m_Done = true;
                        return;
                    }
                    continue;
                }
                object yielded = top.Current;
                c.m_ResumeFrame = Time.frameCount + 1;
                c.m_ResumeTime = float.NegativeInfinity;
                switch (yielded)
                {
                    case IEnumerator nested:
                        c.m_Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        c.m_ResumeTime = Time.time + wait.m_Seconds;
                        return;
                    // Any other yielded value, such as a Coroutine, WaitForEndOfFrame or
                    // WaitForFixedUpdate, simply resumes on the next frame; Unity waits until a
                    // yielded Coroutine has finished.
                    default:
                        return;
                }
            }
        }

        internal static void RunCoroutines()
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done)
                {
                    continue;
                }
                if (c.m_Owner.m_Destroyed)
                {
                    c.m_Done = true;
                    continue;
                }
                if (Time.frameCount < c.m_ResumeFrame || Time.time < c.m_ResumeTime)
                {
                    continue;
                }
                Advance(c);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_Coroutines)
            {
                if ((object)c.m_Owner == owner)
                {
                    c.m_Done = true;
                }
            }
        }

        // ---- The frame ----

        private static bool ShouldRun(MonoBehaviour mb)
        {
            return !mb.m_Destroyed && mb.m_Awoken && mb.m_Enabled && mb.m_GameObject.activeInHierarchy;
        }

        private static List<MonoBehaviour> Behaviours()
        {
            List<MonoBehaviour> result = new List<MonoBehaviour>();
            foreach (GameObject go in s_Objects.ToArray())
            {
                foreach (Component c in go.m_Components)
                {
                    if (c is MonoBehaviour mb)
                    {
                        result.Add(mb);
                    }
                }
            }
            return result;
        }

        private static void SendToAll(string message)
        {
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (mb.m_Started && ShouldRun(mb) && FindMessage(mb.GetType(), message) != null)
                {
                    InvokeMessage(mb, message);
                }
            }
        }

        internal static void RunFrame()
        {
            ProcessPendingDestroys();
            Time.BeginFrame();
            Input.BeginFrame();
            foreach (MonoBehaviour mb in Behaviours())
            {
                if (!mb.m_Started && ShouldRun(mb))
                {
                    mb.m_Started = true;
                    if (InvokeMessage(mb, "Start") is IEnumerator routine && ShouldRun(mb))
                    {
                        StartCoroutine(mb, routine);
                    }
                }
            }
            SendToAll("Update");
            RunCoroutines();
            SendToAll("LateUpdate");
            ProcessPendingDestroys();
        }

        private sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(Object x, Object y) => ReferenceEquals(x, y);

            public int GetHashCode(Object obj) => RuntimeHelpers.GetHashCode(obj);
        }
    }

    // Stand-in only: the host and the tests drive the frame loop with these.
    public static class EngineLoop
    {
        // Unscaled seconds per frame.
        public static float FrameTime = 1f / 60f;

        // One frame: clocks and keys advance, then Start, Update, coroutines, LateUpdate and the
        // deferred destroys.
        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.RunFrame();
            }
        }

        // Steps frames until that much unscaled time has passed.
        public static void RunFor(float seconds)
        {
            double elapsed = 0;
            while (elapsed < seconds - 1E-06)
            {
                Engine.RunFrame();
                elapsed += FrameTime;
            }
        }

        // Destroys every object at once (OnDisable/OnDestroy run) except the DontDestroyOnLoad ones,
        // whose coroutines go on; releases every key and sets timeScale back to 1.
        // Time keeps running.
        public static void ResetScene()
        {
            Engine.DestroyScene();
            Input.ReleaseAll();
            Time.timeScale = 1f;
        }
    }
}
