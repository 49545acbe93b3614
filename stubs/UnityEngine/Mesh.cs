// Stand-in for Unity's managed API, written for this project: Mesh, which keeps its vertex data,
// submesh indices and bounds for real, and UnityEngine.Rendering.IndexFormat.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16 = 0,
        UInt32 = 1,
    }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private const int UvChannels = 8;

        // Every channel is replaced by a fresh array on each write and copied on each read, as
        // Unity's properties behave; Object.Instantiate then gets copies of the arrays and list.
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Color[] m_Colors = new Color[0];
        private Vector2[][] m_Uvs = new Vector2[UvChannels][];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;
        private IndexFormat m_IndexFormat = IndexFormat.UInt16;

        public Mesh()
        {
            for (int i = 0; i < UvChannels; i++)
            {
                m_Uvs[i] = new Vector2[0];
            }
        }

        // Every mesh here keeps its CPU copy.
        public bool isReadable => true;

        public int vertexCount => m_Vertices.Length;

        /// <summary>
        /// This property is read-only here. Unity's Mesh.bounds can also be assigned, so code that
        /// sets bounds by hand will not compile against this stub.
        /// </summary>
        public Bounds bounds
        {
            get { return m_Bounds; }
        }

        public IndexFormat indexFormat
        {
            get { return m_IndexFormat; }
            set
            {
                if (value == IndexFormat.UInt16 && m_Vertices.Length > 65536)
                {
                    Error("Mesh '" + name + "' has " + m_Vertices.Length + " vertices, too many for 16-bit indices");
                    return;
                }
                m_IndexFormat = value;
            }
        }

        // ---- Vertex channels ----

        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
            set { SetVertexArray(value ?? new Vector3[0]); }
        }

        public Vector3[] normals
        {
            get { return (Vector3[])m_Normals.Clone(); }
            set { SetChannel(ref m_Normals, value, "normals"); }
        }

        public Vector4[] tangents
        {
            get { return (Vector4[])m_Tangents.Clone(); }
            set { SetChannel(ref m_Tangents, value, "tangents"); }
        }

        public Color[] colors
        {
            get { return (Color[])m_Colors.Clone(); }
            set { SetChannel(ref m_Colors, value, "colors"); }
        }

        public Color32[] colors32
        {
            get
            {
                var result = new Color32[m_Colors.Length];
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = m_Colors[i];
                }
                return result;
            }
            set
            {
                Color[] converted = null;
                if (value != null)
                {
                    converted = new Color[value.Length];
                    for (int i = 0; i < value.Length; i++)
                    {
                        converted[i] = value[i];
                    }
                }
                SetChannel(ref m_Colors, converted, "colors32");
            }
        }

        public Vector2[] uv
        {
            get { return GetUvArray(0); }
            set { SetUvArray(0, value); }
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertices = inVertices?.ToArray();
        }

        public void GetVertices(List<Vector3> result)
        {
            Fill(result, vertices);
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            normals = inNormals?.ToArray();
        }

        public void GetNormals(List<Vector3> result)
        {
            Fill(result, normals);
        }

        public void SetTangents(List<Vector4> inTangents)
        {
            tangents = inTangents?.ToArray();
        }

        public void GetTangents(List<Vector4> result)
        {
            Fill(result, tangents);
        }

        public void SetColors(List<Color> inColors)
        {
            colors = inColors?.ToArray();
        }

        public void SetColors(List<Color32> inColors)
        {
            colors32 = inColors?.ToArray();
        }

        public void GetColors(List<Color> result)
        {
            Fill(result, colors);
        }

        public void SetUVs(int channel, List<Vector2> uvs)
        {
            SetUvArray(channel, uvs?.ToArray());
        }

        public void GetUVs(int channel, List<Vector2> result)
        {
            Fill(result, GetUvArray(channel));
        }

        // ---- Submeshes ----

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0)
                {
                    throw new ArgumentException("subMeshCount can't be negative");
                }
                // Growing adds empty submeshes, shrinking drops the last ones.
                while (m_SubMeshes.Count < value)
                {
                    m_SubMeshes.Add(new int[0]);
                }
                if (m_SubMeshes.Count > value)
                {
                    m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
                }
            }
        }

        /// <summary>All submeshes' indices one after another; setting it makes a single submesh.</summary>
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sub in m_SubMeshes)
                {
                    all.AddRange(sub);
                }
                return all.ToArray();
            }
            set
            {
                // Only the index range is checked here, so an array whose length is not a multiple
                // of 3 is stored. Unity rejects such an array with the multiple-of-3 error, as
                // SetTriangles below does.
                if (!CheckIndices(value ?? new int[0]))
                {
                    return;
                }
                m_SubMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
                // Assigning triangles recalculates the bounds, as Unity documents.
                RecalculateBounds();
            }
        }

        public int[] GetTriangles(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Error("Failed getting triangles. Submesh index is out of bounds.");
                return new int[0];
            }
            return (int[])m_SubMeshes[submesh].Clone();
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
            {
                Error("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }
            var copy = (int[])(triangles ?? new int[0]).Clone();
            if (copy.Length % 3 != 0)
            {
                Error("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }
            if (!CheckIndices(copy))
            {
                return;
            }
            m_SubMeshes[submesh] = copy;
            if (calculateBounds)
            {
                RecalculateBounds();
            }
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true)
        {
            SetTriangles(triangles?.ToArray(), submesh, calculateBounds);
        }

        // ---- Whole-mesh operations ----

        /// <summary>Removes all vertex data and indices; the submesh count and index format stay.</summary>
        public void Clear(bool keepVertexLayout = true)
        {
            // keepVertexLayout is never read. In Unity, passing false also resets the mesh's
            // vertex attribute layout, which this stub does not model.
            m_Vertices = new Vector3[0];
            m_Normals = new Vector3[0];
            m_Tangents = new Vector4[0];
            m_Colors = new Color[0];
            for (int i = 0; i < UvChannels; i++)
            {
                m_Uvs[i] = new Vector2[0];
            }
            for (int i = 0; i < m_SubMeshes.Count; i++)
            {
                m_SubMeshes[i] = new int[0];
            }
            m_Bounds = default(Bounds);
        }

        /// <summary>The box around all vertices, in the mesh's own space.</summary>
        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = default(Bounds);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            for (int i = 1; i < m_Vertices.Length; i++)
            {
                b.Encapsulate(m_Vertices[i]);
            }
            m_Bounds = b;
        }

        /// <summary>
        /// Each vertex's normal is the normalised sum of the normals of the triangles that use
        /// it, weighted by their area (the raw cross product). Front faces wind clockwise in
        /// Unity's left-handed space, so the normal is Cross(b - a, c - a).
        /// </summary>
        public void RecalculateNormals()
        {
            var sums = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    int a = sub[i], b = sub[i + 1], c = sub[i + 2];
                    var n = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    sums[a] += n;
                    sums[b] += n;
                    sums[c] += n;
                }
            }
            for (int i = 0; i < sums.Length; i++)
            {
                sums[i] = sums[i].normalized;
            }
            m_Normals = sums;
        }

        /// <summary>Hints that the mesh changes often; no effect without a GPU.</summary>
        public void MarkDynamic()
        {
        }

        // ---- Helpers ----

        private void SetVertexArray(Vector3[] value)
        {
            int count = value.Length;
            if (count > 65536 && m_IndexFormat == IndexFormat.UInt16)
            {
                Error("Mesh.vertices is too large. A mesh may not have more than 65535 vertices with 16-bit indices.");
                return;
            }
            // A new vertex count resizes the other channels that have data, as Unity does, so that
            // they stay one entry per vertex.
            if (count != m_Vertices.Length)
            {
                m_Normals = Resize(m_Normals, count);
                m_Tangents = Resize(m_Tangents, count);
                m_Colors = Resize(m_Colors, count);
                for (int i = 0; i < UvChannels; i++)
                {
                    m_Uvs[i] = Resize(m_Uvs[i], count);
                }
            }
            m_Vertices = (Vector3[])value.Clone();
        }

        private static T[] Resize<T>(T[] data, int count)
        {
            if (data.Length == 0)
            {
                return data;
            }
            var resized = new T[count];
            Array.Copy(data, resized, Math.Min(count, data.Length));
            return resized;
        }

        private Vector2[] GetUvArray(int channel)
        {
            CheckChannel(channel);
            return (Vector2[])m_Uvs[channel].Clone();
        }

        private void SetUvArray(int channel, Vector2[] value)
        {
            CheckChannel(channel);
            var data = m_Uvs[channel];
            SetChannel(ref data, value, channel == 0 ? "uv" : "uv" + (channel + 1));
            m_Uvs[channel] = data;
        }

        private static void CheckChannel(int channel)
        {
            if (channel < 0 || channel >= UvChannels)
            {
                throw new ArgumentOutOfRangeException(nameof(channel), channel, "The uv channel index must be between 0 and 7.");
            }
        }

        /// <summary>A per-vertex channel takes an empty array (no data) or exactly one entry per vertex.</summary>
        private void SetChannel<T>(ref T[] field, T[] value, string channel)
        {
            value = value ?? new T[0];
            if (value.Length != 0 && value.Length != m_Vertices.Length)
            {
                Error("Mesh." + channel + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            field = (T[])value.Clone();
        }

        private bool CheckIndices(int[] indices)
        {
            int limit = m_IndexFormat == IndexFormat.UInt16 ? Math.Min(m_Vertices.Length, 65536) : m_Vertices.Length;
            foreach (int i in indices)
            {
                if (i < 0 || i >= limit)
                {
                    Error("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                          + indices.Length + ", VertexCount: " + m_Vertices.Length);
                    return false;
                }
            }
            return true;
        }

        private static void Fill<T>(List<T> result, T[] data)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }
            result.Clear();
            result.AddRange(data);
        }

        // Unity reports these misuses in the console and leaves the mesh as it was.
        private static void Error(string message)
        {
            // These messages go straight to standard error rather than through Debug.LogError.
            // Handlers attached to Unity's log callback therefore never receive them, unlike in
            // Unity.
            Console.Error.WriteLine(message);
        }
    }
}
