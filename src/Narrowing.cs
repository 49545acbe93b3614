using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HsPuzzleBridge;

/// <summary>
/// Makes the board and everything on it narrower along the local X axis of a
/// reference space: a strip in the middle is squeezed together while both ends
/// keep their size.
///
/// Transforms are moved to their mapped positions, meshes are cut at both ends of
/// the strip and their vertices mapped, box colliders and texts are resized to
/// match. Meshes that aren't readable are left as they were.
/// </summary>
internal sealed class Narrowing
{
    /// <summary>
    /// The space whose local X the narrowing runs along.
    /// </summary>
    public readonly Transform Space;

    /// <summary>
    /// Lo and Hi are the ends of the squeezed strip in Space's local X; Cut is how much shorter it
    /// becomes.
    /// </summary>
    public readonly float Lo, Hi, Cut;

    public Narrowing(Transform space, float lo, float hi, float cut)
    {
        (Space, Lo, Hi) = (space, lo, hi);
        // Capped at 95% of the strip's width so the strip never shrinks to zero or flips over.
        // Example: lo 0, hi 10, cut 20 gives a cut of 9.5.
        Cut = Mathf.Clamp(cut, 0f, (hi - lo) * 0.95f);
    }

    /// <summary>
    /// Keeps <paramref name="capMin"/> and <paramref name="capMax"/> units at the
    /// two ends of <paramref name="min"/>..<paramref name="max"/> as they are and
    /// takes the cut from what lies between them.
    /// </summary>
    public static Narrowing Over(Transform space, float min, float max, float capMin, float capMax, float cut) =>
        new(space, min + capMin, max - capMax, cut);

    /// <summary>
    /// Continuous at both ends: everything below Lo moves up by Cut/2, everything above Hi moves
    /// down by Cut/2, and points between are scaled linearly. Example: Lo 0, Hi 10, Cut 4 maps 5 to
    /// 2 + 5*6/10 = 5, and maps 10 to 8.
    /// </summary>
    public float Map(float x) => x <= Lo ? x + Cut / 2 : x >= Hi ? x - Cut / 2 :
        Lo + Cut / 2 + (x - Lo) * (Hi - Lo - Cut) / (Hi - Lo);

    private Vector3 MapWorld(Vector3 world)
    {
        var local = Space.InverseTransformPoint(world);
        local.x = Map(local.x);
        return Space.TransformPoint(local);
    }

    // A world point's position across the space.
    private float X(Vector3 world) => Space.InverseTransformPoint(world).x;

    /// <summary>The widest extent of the meshes' own vertex boxes, across the space.</summary>
    public static bool Span(Transform space, IEnumerable<MeshFilter> filters, out float min, out float max)
    {
        // With no usable mesh, min stays above max and the method returns false.
        min = float.MaxValue;
        max = float.MinValue;
        foreach (var filter in filters)
        {
            if (filter == null || filter.sharedMesh == null) continue;
            var bounds = filter.sharedMesh.bounds;
            // Each bit of i selects the minimum or maximum on one axis, so the loop visits all
            // eight corners of the local box.
            for (var i = 0; i < 8; i++)
            {
                var corner = bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3(((i & 1) == 0) ? -1 : 1, ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
                var across = space.InverseTransformPoint(filter.transform.TransformPoint(corner)).x;
                min = Mathf.Min(min, across);
                max = Mathf.Max(max, across);
            }
        }
        return max > min;
    }

    /// <summary>Narrows every transform below <paramref name="root"/>: those in
    /// <paramref name="rigid"/> are moved but not cut, and nothing below them is
    /// visited; those in <paramref name="skip"/> are left out with what's below them.</summary>
    public void Apply(Transform root, ICollection<Transform> rigid, ICollection<Transform> skip)
    {
        var all = new List<Transform>();
        Collect(root, rigid, skip, all, true);

        // Moving a parent moves its children, so every old position is read before
        // any of them is written.
        var worldBefore = new Dictionary<Transform, Matrix4x4>();
        foreach (var t in all) worldBefore[t] = t.localToWorldMatrix;
        foreach (var t in all)
        {
            // The root and the space are left in place, so the space that X is measured in does
            // not move while it is being used.
            if (t == root || t == Space) continue;
            // Only positions are rewritten; rotation and scale stay as they were, so a rigid
            // object keeps its shape.
            t.position = MapWorld(worldBefore[t].MultiplyPoint3x4(Vector3.zero));
        }

        foreach (var t in all)
        {
            // Rigid objects have already been moved, so their mesh, colliders and texts keep their
            // size.
            if (rigid.Contains(t)) continue;          // moved, not cut
            var m0 = worldBefore[t];

            var filter = t.GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh != null) Reshape(filter, m0);

            foreach (var col in t.GetComponents<BoxCollider>()) Resize(col, m0);
            var text = t.GetComponent<UberText>();
            if (text != null) Resize(text, m0);
        }
    }

    private static void Collect(Transform t, ICollection<Transform> rigid, ICollection<Transform> skip,
        List<Transform> into, bool isRoot)
    {
        // The text's render objects are regenerated from the UberText, so resizing the text covers
        // them.
        if (!isRoot && (skip.Contains(t) || t.name.StartsWith("UberText_RenderObject"))) return;
        into.Add(t);
        if (rigid.Contains(t) && !isRoot) return;     // carried, not cut
        foreach (Transform child in t) Collect(child, rigid, skip, into, false);
    }

    /// <summary>Which of this object's local axes runs most nearly along the space's X,
    /// and how many units of X one of its own units is there.</summary>
    private int AcrossAxis(Matrix4x4 m0, out float unit)
    {
        var axes = new[] { Vector3.right, Vector3.up, Vector3.forward };
        var best = 0;
        unit = 0;
        var strongest = -1f;
        for (var i = 0; i < 3; i++)
        {
            var across = Space.InverseTransformVector(m0.MultiplyVector(axes[i]));
            // This is the cosine between the axis and the space's X, so length and scale do not
            // affect which axis wins.
            var side = across.sqrMagnitude > 0 ? Mathf.Abs(across.x) / across.magnitude : 0f;
            if (side > strongest) { strongest = side; best = i; unit = Mathf.Abs(across.x); }
        }
        return best;
    }

    /// <summary>Maps both ends of the box along that axis and fits its size and
    /// centre between them.</summary>
    private void Resize(BoxCollider box, Matrix4x4 m0)
    {
        var across = AcrossAxis(m0, out var unit);
        // Zero means no axis has any X component, and dividing by it would make the size infinite.
        if (unit <= 0) return;

        var half = Vector3.zero;
        half[across] = box.size[across] / 2;
        var a = X(m0.MultiplyPoint3x4(box.center - half));
        var b = X(m0.MultiplyPoint3x4(box.center + half));
        var low = Map(a);
        var high = Map(b);

        var size = box.size;
        size[across] = Mathf.Abs(high - low) / unit;
        box.size = size;

        var local = Space.InverseTransformPoint(m0.MultiplyPoint3x4(box.center));
        local.x = (low + high) / 2;
        box.center = box.transform.InverseTransformPoint(Space.TransformPoint(local));
    }

    /// <summary>A text whose line runs mostly along the space's X gets the width
    /// its two ends have once mapped; any other text is left as it is.</summary>
    private void Resize(UberText text, Matrix4x4 m0)
    {
        var along = Space.InverseTransformVector(m0.MultiplyVector(Vector3.right));
        // Only texts whose line is within 60 degrees of X (cosine at least 0.5) get resized.
        if (along.sqrMagnitude <= 0 || Mathf.Abs(along.x) < 0.5f * along.magnitude) return;
        var w = text.Width / 2;
        var a = X(m0.MultiplyPoint3x4(Vector3.left * w));
        var b = X(m0.MultiplyPoint3x4(Vector3.right * w));
        text.Width = Mathf.Abs(Map(b) - Map(a)) / Mathf.Abs(along.x);
    }

    private void Reshape(MeshFilter filter, Matrix4x4 m0)
    {
        var mesh = filter.sharedMesh;
        if (!mesh.isReadable)
        {
            Plugin.Log.LogWarning($"Narrowing: mesh {mesh.name} isn't readable; left as it was");
            return;
        }

        var cutter = new Cutter(mesh);
        var gx = new List<float>();
        // X values are taken before the vertices change, because the cut lines are positions in
        // the original layout.
        foreach (var v in cutter.V) gx.Add(X(m0.MultiplyPoint3x4(v)));
        cutter.Gx = gx;

        var subs = new List<List<int>>();
        for (var sm = 0; sm < mesh.subMeshCount; sm++)
        {
            var kept = new List<int>();
            var tris = mesh.GetTriangles(sm);
            // The i + 2 bound skips a trailing index that does not form a complete triangle.
            for (var i = 0; i + 2 < tris.Length; i += 3)
            {
                var polys = new List<List<int>> { new() { tris[i], tris[i + 1], tris[i + 2] } };
                // After both cuts, every piece lies entirely on one side of Lo and of Hi, so
                // mapping its vertices keeps it flat and lets Map bend the mesh only at the two
                // lines.
                foreach (var at in new[] { Lo, Hi })
                {
                    var next = new List<List<int>>();
                    foreach (var p in polys)
                    {
                        var below = cutter.Clip(p, at, true);
                        var above = cutter.Clip(p, at, false);
                        // A piece with fewer than three corners has no area and is dropped.
                        if (below.Count >= 3) next.Add(below);
                        if (above.Count >= 3) next.Add(above);
                    }
                    polys = next;
                }
                // Each piece goes back as a fan of triangles.
                foreach (var p in polys)
                    for (var k = 1; k + 1 < p.Count; k++)
                    { kept.Add(p[0]); kept.Add(p[k]); kept.Add(p[k + 1]); }
            }
            subs.Add(kept);
        }

        // Taken after Apply has moved the transform, so the mapped world positions are turned into
        // local positions under the object's new placement.
        var toLocal = filter.transform.worldToLocalMatrix;
        for (var i = 0; i < cutter.V.Count; i++)
            cutter.V[i] = toLocal.MultiplyPoint3x4(MapWorld(m0.MultiplyPoint3x4(cutter.V[i])));

        // A new mesh is assigned, so the original sharedMesh and anything else using it stay
        // unchanged.
        filter.sharedMesh = cutter.Build(mesh.name + "_narrow", subs);
    }

    /// <summary>A mesh's vertex data, split where polygons cross a line, with every
    /// per-vertex value that mesh came with carried along so the result shades, lights
    /// and textures as the original did.</summary>
    private sealed class Cutter
    {
        /// <summary>
        /// Must be set before Clip is called and must stay the same length as V; Lerp adds to both.
        /// </summary>
        public List<float> Gx;
        public readonly List<Vector3> V = new(), N = new();
        public readonly List<Vector4> T = new();
        public readonly List<Color> C = new();
        public readonly List<Vector2> U0 = new(), U1 = new();

        public Cutter(Mesh m)
        {
            m.GetVertices(V); m.GetNormals(N); m.GetTangents(T);
            m.GetColors(C); m.GetUVs(0, U0); m.GetUVs(1, U1);
        }

        private int Lerp(int a, int b, float t)
        {
            V.Add(Vector3.Lerp(V[a], V[b], t));
            // Every list that came with data is added to, so each one stays as long as V and Build
            // still accepts it.
            if (N.Count > 0) N.Add(Vector3.Lerp(N[a], N[b], t).normalized);
            if (T.Count > 0) T.Add(Vector4.Lerp(T[a], T[b], t));
            if (C.Count > 0) C.Add(Color.Lerp(C[a], C[b], t));
            if (U0.Count > 0) U0.Add(Vector2.Lerp(U0[a], U0[b], t));
            if (U1.Count > 0) U1.Add(Vector2.Lerp(U1[a], U1[b], t));
            Gx.Add(Mathf.Lerp(Gx[a], Gx[b], t));
            return V.Count - 1;
        }

        /// <summary>The part of a polygon on one side of the line X = <paramref name="c"/>,
        /// with a new vertex wherever an edge of it crosses that line.</summary>
        public List<int> Clip(List<int> poly, float c, bool below)
        {
            var keep = new List<int>();
            for (var i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];
                var da = Gx[a] - c;
                var db = Gx[b] - c;
                // A vertex exactly on the line goes to both sides, so the two halves meet without
                // a gap.
                if (below ? da <= 0 : da >= 0) keep.Add(a);
                // Only a strict change of sign creates a vertex, so an edge that merely touches
                // the line adds nothing. t = da/(da-db) is between 0 and 1; example: da -2, db 6
                // gives t 0.25.
                if (da * db < 0) keep.Add(Lerp(a, b, da / (da - db)));
            }
            return keep;
        }

        public Mesh Build(string name, List<List<int>> tris)
        {
            var m = new Mesh { name = name };
            // 16-bit indices can't address this many vertices.
            if (V.Count > 65000) m.indexFormat = IndexFormat.UInt32;
            m.SetVertices(V);
            if (N.Count == V.Count) m.SetNormals(N);
            if (T.Count == V.Count) m.SetTangents(T);
            if (C.Count == V.Count) m.SetColors(C);
            if (U0.Count == V.Count) m.SetUVs(0, U0);
            if (U1.Count == V.Count) m.SetUVs(1, U1);
            m.subMeshCount = tris.Count;
            for (var i = 0; i < tris.Count; i++) m.SetTriangles(tris[i], i);
            m.RecalculateBounds();
            return m;
        }
    }
}
