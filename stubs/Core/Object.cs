// Stand-in for the Unity engine: Object (identity, destroyed equals null, Destroy, Instantiate) and ScriptableObject. Not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private static readonly HashSet<Type> Core = new HashSet<Type>
        {
            typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour),
            typeof(Transform), typeof(ScriptableObject)
        };

        internal readonly int id = ++lastId;
        internal bool destroyed;
        private string objectName = "";

        public string name
        {
            get => this is Component c ? c.gameObject.name : objectName;
            set
            {
                if (this is Component c) c.gameObject.name = value;
                else objectName = value;
            }
        }

        public int GetInstanceID() => id;

        /// <summary>
        /// The type name has no namespace here, so a GameObject prints as "name (GameObject)".
        /// Unity's ToString uses the full type name, such as UnityEngine.GameObject.
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";

        /// <summary>
        /// Equals compares references only, so a destroyed object does not Equals null here.
        /// Unity's Equals treats a destroyed object as equal to null, as == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => id;

        public static bool operator ==(Object a, Object b)
        {
            bool la = a, lb = b;
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        /// <summary>Takes effect at the end of the frame (Engine.Step).</summary>
        public static void Destroy(Object obj)
        {
            if (obj) Engine.destroyQueue.Add(obj);
        }

        /// <summary>
        /// Clones a GameObject (the game clones no other kind) with its children: serialized fields are copied and
        /// references into the cloned hierarchy point at the clones.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            // Only a GameObject is handled here. Any other original leaves source null and fails
            // below. Unity also accepts a Component: it clones that component's whole GameObject
            // and returns the cloned component.
            GameObject source = original as GameObject;
            GameObject root = CloneTree(source, map);
            // A prefab root always gives an active clone here. In Unity the clone takes the prefab
            // root's own active state, so an inactive prefab gives an inactive instance.
            root.active = source.prefab || source.active;
            root.name = source.name + "(Clone)";
            root.transform.Link(parent);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            root.SyncTree();
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform st = source.transform;
            var go = new GameObject(source.name, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
            {
                active = source.active, layer = source.layer, tag = source.tag
            };
            Transform t = go.transform;
            t.localPosition = st.localPosition;
            t.localRotation = st.localRotation;
            t.localScale = st.localScale;
            map[source] = go;
            map[st] = t;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)clone).on = b.on;
                go.Attach(clone);
                map[c] = clone;
            }
            foreach (Transform child in st.children) CloneTree(child.gameObject, map).transform.Link(t);
            return go;
        }

        /// <summary>
        /// Copies what Unity serializes: for the game's types public or [SerializeField] fields of serializable types;
        /// for the stand-in's own types every mutable field. [NonSerialized], static, readonly and delegate fields stay.
        /// </summary>
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = from.GetType(); !Core.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(all))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                        && (t.Assembly == typeof(Object).Assembly
                            || (f.IsPublic || f.IsDefined(typeof(SerializeField))) && Serializable(f.FieldType)))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static bool Serializable(Type t)
        {
            if (t.IsArray) return Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            return t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
                || t.Assembly == typeof(Object).Assembly
                || t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System");
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a)
            {
                Array copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(CopyValue(a.GetValue(i), map), i);
                return copy;
            }
            Type t = v?.GetType();
            if (t == null || t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(CopyValue(e, map));
                return list;
            }
            bool own = t.Assembly == typeof(Object).Assembly;
            if (own ? t.IsValueType || !t.IsDefined(typeof(SerializableAttribute), false) : (t.Namespace ?? "").StartsWith("System"))
                return v;
            object clone = Activator.CreateInstance(t, true);
            CopyFields(v, clone, map);
            return clone;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        /// <summary>
        /// Only the constructor runs here. Unity's CreateInstance also calls Awake and OnEnable on
        /// the new object.
        /// </summary>
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }
}
