// Stand-in for Unity's Component, Behaviour and the data-holding components the plugin uses
// (Renderer, MeshRenderer, MeshFilter, Collider, BoxCollider), written for this project. Nothing
// draws or collides here; bounds are computed from the meshes, boxes and transforms, as Unity does.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject
        {
            get { return m_GameObject; }
        }

        public Transform transform
        {
            get { return m_GameObject != null ? m_GameObject.transform : null; }
        }

        // Unity's Component.name is its GameObject's name, read and written.
        internal override string GetName()
        {
            return m_GameObject != null ? m_GameObject.name : base.GetName();
        }

        internal override void SetName(string value)
        {
            if (m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public T[] GetComponents<T>() { return m_GameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return m_GameObject.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return m_GameObject.GetComponentInParent<T>(includeInactive); }

        // Lifecycle hooks for the engine's own bookkeeping; MonoBehaviour turns them into the
        // script callbacks.
        internal virtual void OnAttached() { }
        internal virtual void OnActivate() { }
        internal virtual void OnDeactivate() { }
        internal virtual void OnDestroying() { }
        internal virtual void OnDetached() { }

        // A clone for Instantiate: the fields copied as they are (Object.CopyFields then remaps
        // references into the copied hierarchy), a new identity, and fresh engine state.
        internal virtual Component CloneFor(GameObject owner)
        {
            var clone = (Component)MemberwiseClone();
            clone.Register();
            clone.m_GameObject = owner;
            clone.ResetClonedState();
            return clone;
        }

        internal virtual void ResetClonedState() { }
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                OnEnabledChanged();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy; }
        }

        internal virtual void OnEnabledChanged() { }
    }

    public class Renderer : Component
    {
        private Material[] m_SharedMaterials = new Material[0];
        // Whether the first slot already holds this renderer's own copy, so .material copies only once.
        private bool m_Instanced;

        public bool enabled { get; set; } = true;
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        // The world-space box around the mesh: the mesh's local bounds through the transform.
        public Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                var mesh = filter != null ? filter.sharedMesh : null;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Transform.WorldBounds(transform.localToWorldMatrix, mesh.bounds);
            }
        }

        public Material sharedMaterial
        {
            get { return m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null; }
            set
            {
                if (m_SharedMaterials.Length == 0) sharedMaterials = new[] { value };
                else
                {
                    m_SharedMaterials[0] = value;
                    m_Instanced = false;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])m_SharedMaterials.Clone(); }
            set
            {
                m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                m_Instanced = false;
            }
        }

        // Unity gives the renderer its own copy of the material the first time .material is read,
        // so that changing it leaves every other user of the shared material alone.
        public Material material
        {
            get
            {
                if (m_SharedMaterials.Length == 0) return null;
                if (!m_Instanced && m_SharedMaterials[0] != null)
                {
                    var source = m_SharedMaterials[0];
                    m_SharedMaterials[0] = CloneAssetNamed(source, source.name + " (Instance)");
                    m_Instanced = true;
                }
                return m_SharedMaterials[0];
            }
            set
            {
                sharedMaterial = value;
                m_Instanced = true;
            }
        }

        internal override void ResetClonedState()
        {
            // A clone refers to the same materials; reading .material on it makes its own copy.
            m_Instanced = false;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        // A clone shares the mesh, as a serialized reference does.
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        // The world-space box around the collider's shape.
        public virtual Bounds bounds
        {
            get { return new Bounds(transform.position, Vector3.zero); }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get { return Transform.WorldBounds(transform.localToWorldMatrix, new Bounds(center, size)); }
        }
    }
}
