// Stand-in for Unity's GameObject (and SceneManagement.Scene, which gameObject.scene returns),
// written for this project: components, activation with its callbacks, the GetComponent* searches,
// layer and GameObject.Find.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Holds a scene object's components, with its Transform added first, its activation state, and
    /// the GetComponent searches that walk the Transform hierarchy. Object calls DestroyHierarchy,
    /// DestroyComponent and CloneTree to destroy and copy objects.
    /// </summary>
    public sealed class GameObject : Object
    {
        // The Transform is always the first entry, as in Unity.
        private readonly List<Component> m_Components = new List<Component>();
        private Transform m_Transform;
        private bool m_ActiveSelf = true;

        /// <summary>
        /// This stub stores any int, unlike Unity, which accepts only layers 0 to 31 and logs an
        /// error for any other value.
        /// </summary>
        public int layer { get; set; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            Attach(m_Transform);
        }

        public Transform transform
        {
            get { return m_Transform; }
        }

        public GameObject gameObject
        {
            get { return this; }
        }

        public SceneManagement.Scene scene
        {
            // Every object made here lives in the one loaded scene until it is destroyed.
            get { return new SceneManagement.Scene(IsAlive); }
        }

        public bool activeSelf
        {
            get { return m_ActiveSelf; }
        }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf) return false;
                var parent = m_Transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was == now) return;
            if (now) m_Transform.OnHierarchyActivated();
            else m_Transform.OnHierarchyDeactivated();
        }

        // ---- Components ----

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
                throw new ArgumentException("AddComponent asking for invalid type " + componentType);
            if (componentType == typeof(Transform))
                throw new ArgumentException("Can't add component 'Transform' because it already has one.");
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException ?? e;
            }
            Attach(component);
            // Awake (and OnEnable) run at once when the object is active, later when it first becomes so.
            if (activeInHierarchy) component.OnActivate();
            return component;
        }

        private void Attach(Component component)
        {
            component.m_GameObject = this;
            m_Components.Add(component);
            component.OnAttached();
        }

        internal List<Component> ComponentList
        {
            get { return m_Components; }
        }

        public T GetComponent<T>()
        {
            foreach (var c in m_Components)
            {
                if (c is T found) return found;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            return m_Components.FirstOrDefault(type.IsInstanceOfType);
        }

        public T[] GetComponents<T>()
        {
            return m_Components.OfType<T>().ToArray();
        }

        public T GetComponentInChildren<T>()
        {
            return GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            CollectInChildren(includeInactive, all, true);
            return all.Count > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var all = new List<T>();
            CollectInChildren(includeInactive, all, false);
            return all.ToArray();
        }

        // Depth first, this object before its children, children in sibling order: Unity's order.
        private bool CollectInChildren<T>(bool includeInactive, List<T> into, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (var c in m_Components)
            {
                if (c is T found)
                {
                    into.Add(found);
                    if (firstOnly) return true;
                }
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                if (m_Transform.GetChild(i).gameObject.CollectInChildren(includeInactive, into, firstOnly) && firstOnly)
                    return true;
            }
            return false;
        }

        public T GetComponentInParent<T>()
        {
            return GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // ---- Find ----

        // Finds an active object by name.
        public static GameObject Find(string name)
        {
            // The name is compared whole, so a slash is matched literally, unlike Unity, where a
            // name containing slashes is looked up as a path through the hierarchy.
            if (string.IsNullOrEmpty(name)) return null;
            foreach (var obj in LiveObjects)
            {
                if (obj is GameObject go && go.activeInHierarchy && go.name == name)
                    return go;
            }
            return null;
        }

        // ---- Destroy and clone, called by Object ----

        internal void DestroyHierarchy()
        {
            if (!IsAlive) return;
            if (activeInHierarchy) m_Transform.OnHierarchyDeactivated();
            m_Transform.DetachFromParent();
            var all = new List<GameObject>();
            CollectTree(all);
            // OnDestroy runs while everything is still reachable; then the whole tree goes.
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray()) c.OnDestroying();
            }
            foreach (var go in all)
            {
                foreach (var c in go.m_Components.ToArray())
                {
                    c.OnDetached();
                    c.MarkDestroyed();
                }
                go.MarkDestroyed();
            }
        }

        private void CollectTree(List<GameObject> into)
        {
            into.Add(this);
            for (int i = 0; i < m_Transform.childCount; i++) m_Transform.GetChild(i).gameObject.CollectTree(into);
        }

        internal void DestroyComponent(Component component)
        {
            if (!component.IsAlive || !m_Components.Contains(component)) return;
            if (activeInHierarchy) component.OnDeactivate();
            component.OnDestroying();
            m_Components.Remove(component);
            component.OnDetached();
            component.MarkDestroyed();
        }

        // Copies this object and its children, unparented and without any callbacks yet; map gets
        // every source object (GameObjects and components) with its clone.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name);
            clone.layer = layer;
            clone.m_ActiveSelf = m_ActiveSelf;
            map[this] = clone;
            map[m_Transform] = clone.m_Transform;
            clone.m_Transform.SetLocalValues(m_Transform.localPosition, m_Transform.localRotation, m_Transform.localScale);
            foreach (var c in m_Components)
            {
                if (c is Transform) continue;
                var copy = c.CloneFor(clone);
                clone.m_Components.Add(copy);
                copy.OnAttached();
                map[c] = copy;
            }
            for (int i = 0; i < m_Transform.childCount; i++)
            {
                var child = m_Transform.GetChild(i).gameObject.CloneTree(map);
                child.m_Transform.SetParentQuiet(clone.m_Transform);
            }
            return clone;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// This stub's Scene holds only whether it is valid, unlike Unity's, which also carries the
    /// scene's name, path, build index and root objects.
    /// </summary>
    public struct Scene
    {
        private readonly bool m_Valid;

        internal Scene(bool valid)
        {
            m_Valid = valid;
        }

        public bool IsValid()
        {
            return m_Valid;
        }
    }
}
