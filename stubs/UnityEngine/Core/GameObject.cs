// Stand-in for UnityEngine.GameObject (engine not available here): components, active state and
// the lifecycle calls (Awake, OnEnable, OnDisable, OnDestroy) that go with them.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the component list and works out activeInHierarchy from the object's own flag, its
    /// parent and the asset and building flags. RefreshActive compares that with the last state it
    /// saw, sends Activate or Deactivate to live Behaviours and recurses into the children.
    /// AddComponent first adds any types that RequireComponent names.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool asset;
        internal bool isAsset { get => asset; set { asset = value; wasActive = activeInHierarchy; } }
        internal bool persistent;
        internal bool building;
        private bool selfActive = true;
        private bool wasActive;

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), true) { }
        public GameObject(string name, params Type[] components) : this(name, Array.Find(components, typeof(Transform).IsAssignableFrom) ?? typeof(Transform), true)
        {
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        private GameObject(string name, Type transformType, bool withTransform)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.Attach(this);
            all.Add(this);
            wasActive = activeInHierarchy;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Cylinder, Plane and Quad all get a BoxCollider in this stub, while Unity gives a
            // cylinder a CapsuleCollider and a plane or quad a MeshCollider; the mesh is a new
            // Mesh named after the type, not Unity's built-in shape.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && !building && (transform.parent ? transform.parent.gameObject.activeInHierarchy : !isAsset);
        // active for searches: prefab assets count as active when every object up their chain is
        internal bool activeForSearch => selfActive && (!transform.parent || transform.parent.gameObject.activeForSearch);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            RefreshActive(true);
        }
        internal void SetActiveSilently(bool value) => selfActive = value;
        internal void ForgetActive() => wasActive = false;

        // Sends Awake/OnEnable or OnDisable down the tree where the active state changed.
        internal void RefreshActive(bool canDisable)
        {
            bool now = activeInHierarchy;
            if (now != wasActive)
            {
                wasActive = now;
                foreach (Component c in components.ToArray())
                    if (c is Behaviour b && !c.destroyed) { if (now) b.Activate(); else if (canDisable) b.Deactivate(); }
            }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.RefreshActive(canDisable);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type needed in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (needed != null && !GetComponent(needed)) AddComponent(needed);
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => Collect<T>(false, true, false).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => Array.ConvertAll(Collect<Component>(false, true, false).FindAll(type.IsInstanceOfType).ToArray(), c => c);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> found = Collect<T>(true, includeInactive, true);
            return found.Count > 0 ? found[0] : default;
        }
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Collect<Component>(true, includeInactive, false).Find(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Collect<T>(true, includeInactive, false).ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        /// <summary>
        /// Unity's default parent searches skip inactive GameObjects, but both parent searches here
        /// look at every object up the chain.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInParent<T>()
        {
            var list = new List<T>();
            for (Transform t = transform; t; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        private List<T> Collect<T>(bool children, bool includeInactive, bool firstOnly)
        {
            var list = new List<T>();
            CollectInto(list, children, includeInactive, firstOnly);
            return list;
        }
        private void CollectInto<T>(List<T> list, bool children, bool includeInactive, bool firstOnly)
        {
            if (!includeInactive && !activeForSearch) return;
            foreach (Component c in components)
            {
                if (!c.destroyed && c is T t)
                {
                    list.Add(t);
                    if (firstOnly) return;
                }
            }
            if (!children) return;
            foreach (Transform child in transform.children)
            {
                child.gameObject.CollectInto(list, true, includeInactive, firstOnly);
                if (firstOnly && list.Count > 0) return;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        /// <summary>
        /// Only an exact name matches here, whereas Unity also treats a name containing '/' as a
        /// path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in all)
                if (go && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) c.DestroyNow();
            transform.SetParentSilently(null);
            transform.destroyed = true;
            destroyed = true;
            all.Remove(this);
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
}
