/*
 * Stand-in for the host (the Unity engine): objects, the game object and component tree,
 * transforms, behaviours with their coroutines, and the deferred destroy. HostStandIn.Player drives
 * the frame that calls the behaviours' messages. Nothing here is the engine's own code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal bool destroyed;
        internal bool keepOnLoad;
        private string objectName = "";

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return o != null; }

        // The object goes at the end of the current frame's step.
        public static void Destroy(Object o)
        {
            if (!ReferenceEquals(o, null) && !PendingDestroy.Contains(o))
                PendingDestroy.Add(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null)
                go.transform.Root().gameObject.keepOnLoad = true;
        }

        internal static void DestroyPending()
        {
            while (PendingDestroy.Count > 0)
            {
                Object o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                o.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)components[0]; } }

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only sets the flag; Unity also calls OnEnable or OnDisable on the behaviours this turns
        /// on or off.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            components.Add(c);
            // Awake runs at once, even on an inactive object, and no OnEnable follows; Unity holds
            // Awake back until the object is active and then calls OnEnable.
            if (c is MonoBehaviour)
                Messages.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in components)
                if (c is T t && c != null)
                    return t;
            return null;
        }

        public Component GetComponent(string typeName)
        {
            foreach (Component c in components)
                if (c.GetType().Name == typeName && c != null)
                    return c;
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (go == null || (!includeInactive && !go.activeInHierarchy))
                return;
            foreach (Component c in go.components)
                if (c is T t && c != null)
                    found.Add(t);
            for (int i = 0; i < go.transform.childCount; i++)
                Collect(go.transform.GetChild(i).gameObject, includeInactive, found);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            Transform own = transform;
            for (int i = own.childCount - 1; i >= 0; i--)
                own.GetChild(i).gameObject.DestroyNow();
            foreach (Component c in components.ToArray())
                c.DestroyNow();
            if (own.parent != null)
                own.parent.children.Remove(own);
            All.Remove(this);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner.transform; } }

        public override string name
        {
            get { return owner.name; }
            set { owner.name = value; }
        }

        public T GetComponent<T>() where T : class { return owner.GetComponent<T>(); }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            return owner.GetComponentsInChildren<T>(includeInactive);
        }

        internal override void DestroyNow()
        {
            if (destroyed)
                return;
            // Only OnDestroy is called; Unity calls OnDisable first on an enabled behaviour.
            if (this is MonoBehaviour)
                Messages.Call(this, "OnDestroy");
            owner.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } }

        // Keeps the local values, so the child moves with its new parent.
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored; Unity, given true, changes the local values so the
            // world position and rotation stay put.
            if (parentTransform != null)
                parentTransform.children.Remove(this);
            parentTransform = newParent;
            if (newParent != null)
                newParent.children.Add(this);
        }

        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }

        internal Transform Root() { return parentTransform == null ? this : parentTransform.Root(); }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Quaternion rotation
        {
            get { return parentTransform == null ? localRotation : parentTransform.rotation * localRotation; }
            set { localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        }

        public Vector3 position
        {
            get { return localToWorldMatrix.MultiplyPoint3x4(Vector3.zero); }
            set { localPosition = parentTransform == null ? value : parentTransform.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal IEnumerator routine;
        internal MonoBehaviour owner;
        internal bool atEndOfFrame;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        internal bool started;

        // Runs to the first yield now; the player resumes it after the next Update, or at the end
        // of the frame for WaitForEndOfFrame.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine c = new Coroutine { routine = routine, owner = this };
            if (Step(c))
                Running.Add(c);
            return c;
        }

        internal static bool Step(Coroutine c)
        {
            if (c.owner == null || !c.routine.MoveNext())
                return false;
            // Only WaitForEndOfFrame is told apart: any other yielded value, such as a Coroutine,
            // resumes after the next Update, where Unity would wait for that coroutine to finish.
            c.atEndOfFrame = c.routine.Current is WaitForEndOfFrame;
            return true;
        }
    }

    // Calls a behaviour's message method (Awake, Start, Update, ...) by name, public or not.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component target, string message)
        {
            MethodInfo method;
            var key = (target.GetType(), message);
            if (!Cache.TryGetValue(key, out method))
            {
                for (Type t = target.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[key] = method;
            }
            if (method != null)
            {
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
        }
    }
}
