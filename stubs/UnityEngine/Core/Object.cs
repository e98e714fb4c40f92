// Stand-in for UnityEngine.Object (engine not available here): names, ids, destroy and the
// Unity-style null check, Instantiate with the clone's references pointing into the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static int nextId;
        internal int instanceId = ++nextId;
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceId;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => instanceId;

        public static implicit operator bool(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !x, yNull = !y;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (obj) StandInLoop.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (obj) obj.DestroyNow(); }

        internal virtual void DestroyNow() => destroyed = true;

        /// <summary>
        /// Unlike Unity, which accepts only a root GameObject or a component on one and otherwise
        /// warns and does nothing, this stub marks the root of the given object's hierarchy as
        /// persistent.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) go.transform.root.gameObject.persistent = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in FindObjectsOfType<T>()) return found;
            return null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        public static Object FindObjectOfType(Type type)
        {
            Object[] all = FindObjectsOfType(type);
            return all.Length > 0 ? all[0] : null;
        }
        public static Object[] FindObjectsOfType(Type type)
        {
            var list = new List<Object>();
            foreach (GameObject go in GameObject.all)
            {
                if (!go || !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) list.Add(go);
                foreach (Component c in go.components)
                    if (type.IsInstanceOfType(c) && (!(c is Behaviour b) || b.enabled)) list.Add(c);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            T clone = Instantiate(original);
            Transform t = Cloner.TransformOf(clone);
            if (t) t.SetParent(parent, instantiateInWorldSpace);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Instantiate(original, position, rotation, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T clone = (T)Cloner.Clone(original, t =>
            {
                if (parent) t.SetParent(parent, false);
                t.SetPositionAndRotation(position, rotation);
            });
            return clone;
        }
        public static Object Instantiate(Object original) => Cloner.Clone(original, null);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        /// <summary>
        /// Unity runs the new instance's Awake and OnEnable here, but this stub only calls the
        /// type's constructor, private ones included through Activator, and clears the name.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    // Copies objects as Instantiate does: GameObject hierarchies with their components, whose
    // fields are copied and pointed into the clone; other objects field by field.
    internal static class Cloner
    {
        internal static Transform TransformOf(Object o) => o is GameObject g ? g.transform : o is Component c ? c.transform : null;

        internal static Object Clone(Object original, Action<Transform> place)
        {
            if (original is GameObject || original is Component)
            {
                GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
                var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
                GameObject copy = CopyTree(source, map);
                copy.name = source.name + "(Clone)";
                foreach (var pair in new List<KeyValuePair<object, object>>(map))
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
                copy.transform.CopyLocal(source.transform);
                if (place != null) place(copy.transform);
                else copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                foreach (object made in map.Values)
                    if (made is GameObject built) { built.building = false; built.ForgetActive(); }
                copy.RefreshActive(false);
                return original is GameObject ? copy : (Object)map[original];
            }
            var clone = (Object)New(original.GetType());
            CopyFields(original, clone, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));
            clone.name = original.name + "(Clone)";
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, source.transform.GetType()) { building = true };
            copy.SetActiveSilently(source.activeSelf);
            copy.layer = source.layer;
            copy.tag = source.tag;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)New(c.GetType());
                cc.Attach(copy);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParentSilently(copy.transform);
                childCopy.transform.CopyLocal(child);
            }
            return copy;
        }

        private static readonly Assembly standIn = typeof(Cloner).Assembly;

        private static object New(Type t)
        {
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            var made = (Object)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
            made.instanceId = ++Object.nextId;
            return made;
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                // For types in the stub's own assembly, every instance field is copied, including
                // private fields without SerializeField. Unity's Instantiate copies only
                // serialized fields. Types from other assemblies follow the
                // public-or-SerializeField rule below.
                bool all = t.Assembly == standIn;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!all && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(to, CloneValue(f.GetValue(from), map));
                }
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate || v is Type) return v;
            if (!t.IsValueType && map.TryGetValue(v, out object seen)) return seen;
            if (v is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = copy;
                for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map), i);
                return copy;
            }
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(List<>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                var copy = Activator.CreateInstance(t);
                map[v] = copy;
                MethodInfo add = t.GetMethod("Add");
                foreach (object item in (IEnumerable)v) add.Invoke(copy, new[] { CloneValue(item, map) });
                return copy;
            }
            if (v is IDictionary d)
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                map[v] = copy;
                foreach (DictionaryEntry e in d) copy[CloneValue(e.Key, map)] = CloneValue(e.Value, map);
                return copy;
            }
            if (t.IsValueType)
            {
                if (t.Assembly == standIn && t.Namespace == "UnityEngine") return v;
                object boxed = v;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    f.SetValue(boxed, CloneValue(f.GetValue(boxed), map));
                return boxed;
            }
            if (t.IsSerializable || t.Assembly == standIn && t.GetConstructor(Type.EmptyTypes) != null)
            {
                if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) return v;
                object copy = Activator.CreateInstance(t, true);
                map[v] = copy;
                for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
                    foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!f.IsNotSerialized) f.SetValue(copy, CloneValue(f.GetValue(v), map));
                return copy;
            }
            return v;
        }
    }

    internal sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
        public new bool Equals(object x, object y) => ReferenceEquals(x, y);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
