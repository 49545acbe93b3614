// Stand-in for Unity's UnityEngine.Object (and Resources.FindObjectsOfTypeAll), written for this
// project: names, instance ids, the registry of live objects, Unity's null rule, Destroy,
// Instantiate and the Find functions, as the plugin's code calls them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every live object in creation order, so that Find* answers in a stable order and a
        // removal (destroy) costs nothing.
        private static readonly LinkedList<Object> s_Live = new LinkedList<Object>();
        private static int s_NextId = 1;

        // Objects whose Destroy was called during a frame; the frame loop destroys them at its end.
        private static readonly List<Object> s_PendingDestroy = new List<Object>();

        private LinkedListNode<Object> m_Node;
        private int m_InstanceID;
        private string m_Name = "";
        private bool m_Destroyed;
        private bool m_PendingDestroy;

        public Object()
        {
            Register();
        }

        // Also gives a MemberwiseClone'd object its own identity.
        internal void Register()
        {
            m_InstanceID = s_NextId++;
            m_Destroyed = false;
            m_PendingDestroy = false;
            m_Node = s_Live.AddLast(this);
        }

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        // A component's name is its GameObject's, so Component overrides these.
        internal virtual string GetName() { return m_Name; }
        internal virtual void SetName(string value) { m_Name = value ?? ""; }

        public int GetInstanceID()
        {
            return m_InstanceID;
        }

        internal bool IsAlive
        {
            get { return !m_Destroyed; }
        }

        public override string ToString()
        {
            if (m_Destroyed) return "null";
            return name + " (" + GetType().FullName + ")";
        }

        public override int GetHashCode()
        {
            return m_InstanceID;
        }

        public override bool Equals(object other)
        {
            if (other != null && !(other is Object)) return false;
            return CompareBaseObjects(this, other as Object);
        }

        // Unity's rule: a destroyed object compares equal to null, while two live references are
        // equal only when they are the same object.
        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null);
            bool rhsNull = ReferenceEquals(rhs, null);
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return lhs.m_Destroyed;
            if (lhsNull) return rhs.m_Destroyed;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareBaseObjects(exists, null);
        }

        // ---- Destroy ----

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.m_PendingDestroy) return;
            if (!FrameLoop.InFrame)
            {
                // Outside a frame there is no "end of the current frame" to wait for.
                DestroyImmediate(obj);
                return;
            }
            obj.m_PendingDestroy = true;
            s_PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is Transform)
            {
                Console.Error.WriteLine("Can't destroy Transform component of '" + obj.name
                    + "'. If you want to destroy the game object, please call 'Destroy' on the game object instead.");
                return;
            }
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Component c) c.gameObject.DestroyComponent(c);
            else obj.MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            if (m_Destroyed) return;
            m_Destroyed = true;
            if (m_Node != null)
            {
                s_Live.Remove(m_Node);
                m_Node = null;
            }
        }

        // Called by the frame loop after the frame's last callbacks.
        internal static void ProcessPendingDestroys()
        {
            // A destroy's callbacks (OnDestroy) may ask for more destroys; those go too.
            while (s_PendingDestroy.Count > 0)
            {
                var batch = s_PendingDestroy.ToArray();
                s_PendingDestroy.Clear();
                foreach (var obj in batch)
                {
                    obj.m_PendingDestroy = false;
                    if (!obj.m_Destroyed) DestroyImmediate(obj);
                }
            }
        }

        // Destroys every live object (roots first, so each hierarchy goes as one), for FrameLoop.Quit.
        internal static void DestroyAll()
        {
            s_PendingDestroy.Clear();
            foreach (var go in s_Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToArray())
            {
                if (go.IsAlive) DestroyImmediate(go);
            }
            foreach (var obj in s_Live.ToArray())
            {
                if (obj.IsAlive) DestroyImmediate(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // There are no scene loads here, so every object stays anyway.
        }

        // ---- Find ----

        internal static IEnumerable<Object> LiveObjects
        {
            get { return s_Live.ToArray(); }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            return s_Live.Where(o => type.IsInstanceOfType(o) && (includeInactive || IsActiveForFind(o))).ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            return (T)FindObjectOfType(typeof(T));
        }

        public static Object FindObjectOfType(Type type)
        {
            return s_Live.FirstOrDefault(o => type.IsInstanceOfType(o) && IsActiveForFind(o));
        }

        // Scene objects count when their GameObject is active in the hierarchy; other objects
        // (meshes, materials, textures) are always "loaded".
        private static bool IsActiveForFind(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            // A component still in its constructor has no GameObject yet.
            if (o is Component c) return c.gameObject != null && c.gameObject.activeInHierarchy;
            return true;
        }

        // ---- Instantiate ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Instantiate((Object)original);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            return (T)Instantiate((Object)original, parent, worldPositionStays);
        }

        public static Object Instantiate(Object original)
        {
            return Instantiate(original, null, false);
        }

        // Every caller passes worldPositionStays false: the clone keeps the original's local values.
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            CheckOriginal(original);
            if (original is GameObject go) return CloneHierarchy(go, parent);
            return CloneAsset(original);
        }

        private static void CheckOriginal(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
        }

        // A non-scene object (mesh, material, texture): a copy with its own arrays and collections,
        // as Unity's serialized copy has.
        private static Object CloneAsset(Object original)
        {
            var clone = (Object)original.MemberwiseClone();
            clone.Register();
            CopyFields(clone, original.GetType(), null);
            clone.m_Name = original.m_Name + "(Clone)";
            return clone;
        }

        // Used by Renderer.material, which gives a private copy named as Unity names it.
        internal static T CloneAssetNamed<T>(T original, string name) where T : Object
        {
            var clone = (T)CloneAsset(original);
            clone.m_Name = name;
            return clone;
        }

        private static GameObject CloneHierarchy(GameObject sourceGo, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var cloneGo = sourceGo.CloneTree(map);
            cloneGo.name = sourceGo.name + "(Clone)";

            // Fields pointing into the source hierarchy now point at the matching clones.
            foreach (var pair in map)
            {
                if (pair.Value is Component comp && !(comp is Transform))
                    CopyFields(comp, comp.GetType(), map);
            }

            var src = sourceGo.transform;
            var dst = cloneGo.transform;
            if (parent == null)
            {
                dst.SetLocalValues(src.position, src.rotation, src.localScale);
            }
            else
            {
                dst.SetParentQuiet(parent);
            }

            // Now that the clone sits where it belongs, it wakes up as a loaded object does.
            if (cloneGo.activeInHierarchy) cloneGo.transform.OnHierarchyActivated();
            return cloneGo;
        }

        // Gives a clone its own copies of arrays and collections and, with a map, remaps the
        // UnityEngine.Object references found in them or in fields. The engine's own bookkeeping
        // (Object, Component, Behaviour, MonoBehaviour) is set by the cloning code itself.
        internal static void CopyFields(Object clone, Type type, Dictionary<Object, Object> map)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component)
                && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(clone);
                    if (value == null) continue;
                    var copy = CopyValue(value, map);
                    if (!ReferenceEquals(copy, value)) field.SetValue(clone, copy);
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            if (value is Object obj)
            {
                return map != null && map.TryGetValue(obj, out var mapped) ? mapped : value;
            }
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (map != null && !array.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < copy.Length; i++)
                    {
                        if (copy.GetValue(i) is Object o && map.TryGetValue(o, out var m)) copy.SetValue(m, i);
                    }
                }
                return copy;
            }
            var type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type, value);
                if (map != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] is Object o && map.TryGetValue(o, out var m)) list[i] = m;
                    }
                }
                return list;
            }
            if (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Dictionary<,>)
                || type.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                // A copy of its own, so that the clone's changes do not show in the original.
                return Activator.CreateInstance(type, value);
            }
            return value;
        }
    }

    public static class Resources
    {
        // Unlike Object.FindObjectsOfType, this includes inactive objects.
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.FindObjectsOfType(typeof(T), true).Cast<T>().ToArray();
        }
    }
}
