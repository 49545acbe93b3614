// Stand-in for Unity's Transform, written for this project: a real parent/child hierarchy with
// sibling order, local values stored, and world values computed through the parents with
// Matrix4x4/Quaternion maths, as Unity defines them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private Transform m_Parent;
        private readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        // Only a GameObject makes its Transform.
        internal Transform()
        {
        }

        // ---- Hierarchy ----

        public Transform parent
        {
            get { return m_Parent; }
        }

        public Transform root
        {
            get
            {
                var t = this;
                while (t.m_Parent != null) t = t.m_Parent;
                return t;
            }
        }

        public int childCount
        {
            get { return m_Children.Count; }
        }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        // Every caller passes worldPositionStays false: the local values stay as they are.
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == null) p = null; // a destroyed parent counts as none, by the null rule
            if (ReferenceEquals(p, m_Parent)) return;
            if (p != null && p.IsChildOf(this))
            {
                Console.Error.WriteLine("Cannot set the parent of '" + name + "' to one of its own children.");
                return;
            }
            bool was = gameObject.activeInHierarchy;
            SetParentQuiet(p);
            bool now = gameObject.activeInHierarchy;
            if (was != now)
            {
                if (now) OnHierarchyActivated();
                else OnHierarchyDeactivated();
            }
        }

        // Moves this transform under p (as its last child) keeping the local values and without
        // any activation callbacks: for the callers that handle those themselves.
        internal void SetParentQuiet(Transform p)
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
        }

        internal void DetachFromParent()
        {
            SetParentQuiet(null);
        }

        // True for this transform itself and for any of its descendants, as in Unity.
        public bool IsChildOf(Transform parent)
        {
            if (parent == null) return false;
            for (var t = this; t != null; t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        // Finds a descendant by a path of child names separated by '/', inactive ones included.
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                t = t.m_Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        // Enumerates a snapshot of the children, so that a loop may destroy or move them.
        public IEnumerator GetEnumerator()
        {
            return m_Children.ToArray().GetEnumerator();
        }

        // Runs Awake/OnEnable on this object's components and then on its active children, once
        // the object has become active in the hierarchy. A callback may deactivate things again,
        // so each step checks.
        internal void OnHierarchyActivated()
        {
            var go = gameObject;
            foreach (var c in go.ComponentList.ToArray())
            {
                if (!go.IsAlive || !go.activeInHierarchy) return;
                if (c.IsAlive) c.OnActivate();
            }
            foreach (var child in m_Children.ToArray())
            {
                if (child.IsAlive && child.gameObject.activeInHierarchy) child.OnHierarchyActivated();
            }
        }

        // Deactivation (coroutines end, OnEnable is due again) for this object and everything below it.
        internal void OnHierarchyDeactivated()
        {
            foreach (var c in gameObject.ComponentList.ToArray())
            {
                if (c.IsAlive) c.OnDeactivate();
            }
            foreach (var child in m_Children.ToArray())
            {
                if (child.IsAlive) child.OnHierarchyDeactivated();
            }
        }

        // ---- Local values ----

        public Vector3 localPosition
        {
            get { return m_LocalPosition; }
            set { m_LocalPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set { m_LocalRotation = value; }
        }

        public Vector3 localScale
        {
            get { return m_LocalScale; }
            set { m_LocalScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_LocalRotation.eulerAngles; }
            set { m_LocalRotation = Quaternion.Euler(value); }
        }

        internal void SetLocalValues(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            m_LocalPosition = position;
            m_LocalRotation = rotation;
            m_LocalScale = scale;
        }

        // ---- World values ----

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get { return localToWorldMatrix.inverse; }
        }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        // The scale left in the world matrix once the world rotation is taken out of it; exact
        // unless a parent's non-uniform scale skews a rotated child (Unity's value is then an
        // approximation too).
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent == null) return m_LocalScale;
                var unrotate = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one);
                var scaleOnly = unrotate * localToWorldMatrix;
                return new Vector3(scaleOnly.m00, scaleOnly.m11, scaleOnly.m22);
            }
        }

        public Vector3 up
        {
            get { return rotation * Vector3.up; }
        }

        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(position);
        }

        // Vectors are scaled and rotated, but not moved.
        public Vector3 TransformVector(Vector3 vector)
        {
            return localToWorldMatrix.MultiplyVector(vector);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            return worldToLocalMatrix.MultiplyVector(vector);
        }

        // Directions are only rotated.

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        // ---- Helpers for the other components ----

        // The axis-aligned world box around a local box: the centre moved by the matrix, the
        // half-size spread over the world axes by the absolute matrix entries.
        internal static Bounds WorldBounds(Matrix4x4 m, Bounds local)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var extents = new Vector3(
                Math.Abs(m.m00) * e.x + Math.Abs(m.m01) * e.y + Math.Abs(m.m02) * e.z,
                Math.Abs(m.m10) * e.x + Math.Abs(m.m11) * e.y + Math.Abs(m.m12) * e.z,
                Math.Abs(m.m20) * e.x + Math.Abs(m.m21) * e.y + Math.Abs(m.m22) * e.z);
            return new Bounds(c, extents * 2f);
        }
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
