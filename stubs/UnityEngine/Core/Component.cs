// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (engine not available here):
// the message methods are found by name and called by the stand-in loop as Unity calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Components pass their lookups to their GameObject. Behaviour tracks whether Awake and
    /// OnEnable were sent, so Activate and Deactivate send each lifecycle message once per change.
    /// It finds each message method by name through reflection on the type and its bases below
    /// Behaviour, and caches the result per type and name. A MonoBehaviour message that returns
    /// IEnumerator starts as a coroutine, and an exception the message throws is logged, not
    /// rethrown.
    /// </summary>
    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject ? gameObject.transform : null;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal void Attach(GameObject go)
        {
            gameObject = go;
            go.components.Add(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error.
            if (this is Transform)
            {
                gameObject.DestroyNow();
                return;
            }
            if (this is Behaviour b) b.Deactivate();
            if (this is MonoBehaviour mb) mb.Dispose();
            destroyed = true;
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        [NonSerialized] internal bool awoken;
        [NonSerialized] internal bool onEnableSent;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) { if (value) Activate(); else Deactivate(); }
            }
        }
        public bool isActiveAndEnabled => isEnabled && gameObject && gameObject.activeInHierarchy;

        internal virtual void Activate()
        {
            if (!awoken)
            {
                awoken = true;
                if (this is MonoBehaviour) StandInLoop.Register((MonoBehaviour)this);
                Message("Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (isEnabled && !onEnableSent)
            {
                onEnableSent = true;
                Message("OnEnable");
            }
        }
        internal virtual void Deactivate()
        {
            if (onEnableSent)
            {
                onEnableSent = false;
                Message("OnDisable");
            }
            if (this is MonoBehaviour mb && !gameObject.activeInHierarchy) mb.StopAllCoroutines();
        }

        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal void Message(string method)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            try
            {
                if (m.Invoke(this, null) is IEnumerator routine && this is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        internal static MethodInfo Find(Type type, string method)
        {
            if (messages.TryGetValue((type, method), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Behaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, method)] = found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool started;
        [NonSerialized] internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            co.Advance(StandInLoop.Phase.Start);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) { routine.done = true; coroutines.Remove(routine); } }
        public void StopCoroutine(IEnumerator routine) => StopCoroutine(coroutines.Find(c => c.Root == routine));
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines) c.done = true;
            coroutines.Clear();
        }

        internal void Dispose()
        {
            StopAllCoroutines();
            if (awoken) Message("OnDestroy");
        }
    }
}
