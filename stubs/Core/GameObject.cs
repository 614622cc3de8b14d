// Stand-in for the Unity engine: GameObject (components, activation, hierarchy queries) and PrimitiveType. Not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum PrimitiveType
    {
        Sphere
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        internal bool prefab;

        /// <summary>A new active object at the root; typeof(RectTransform) among the types makes its transform one.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            Engine.objects.Add(this);
            foreach (Type t in components) AddComponent(t);
        }

        public Transform transform => (Transform)components[0];

        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted and stored here. Unity throws when the tag is not defined in its
        /// tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public bool activeSelf => active;

        public bool activeInHierarchy
        {
            get
            {
                Transform p = transform.parent;
                return active && (p is null || p.gameObject.activeInHierarchy);
            }
        }

        internal bool InPrefab
        {
            get
            {
                Transform t = transform;
                while (t.parent is object) t = t.parent;
                return t.gameObject.prefab;
            }
        }

        /// <summary>
        /// Only a MeshRenderer and a SphereCollider are added here, with no MeshFilter or mesh.
        /// Unity's primitive also gets a MeshFilter that holds the sphere mesh.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>();
            go.AddComponent<SphereCollider>();
            return go;
        }

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) SyncTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds the [RequireComponent] types first; Awake/OnEnable follow at once unless deferred.</summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return type.IsInstanceOfType(transform) ? transform : null;
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type req in r.types)
                    if (!req.IsAbstract && GetComponent(req) == null) AddComponent(req);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.Sync();
            return c;
        }

        internal void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (!(c is Transform)) Engine.Add(c);
        }

        internal void SyncTree()
        {
            foreach (Component c in components.ToArray()) c.Sync();
            foreach (Transform t in transform.children.ToArray()) t.gameObject.SyncTree();
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            Collect(list, includeInactive);
            return list.ToArray();
        }

        private void Collect<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in components) if (c is T t) list.Add(t);
            foreach (Transform child in transform.children) child.gameObject.Collect(list, includeInactive);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is object; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T c) return c;
            return default;
        }
    }
}
