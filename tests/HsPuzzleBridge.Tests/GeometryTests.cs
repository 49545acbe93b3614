using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace HsPuzzleBridge.Tests;

/// <summary>The icon glyphs' meshes and the narrowing that fits the page's parts.</summary>
public class GeometryTests
{
    private static Vector2[] Square(float x0, float y0, float x1, float y1) =>
        new[] { new Vector2(x0, y0), new Vector2(x1, y0), new Vector2(x1, y1), new Vector2(x0, y1) };

    [Fact]
    public void GlyphMeshFansEachShapeWithItsGradientAndPasses()
    {
        var shapes = new[] { Square(0, 0, 1, 1), Square(0, 1, 1, 3) };
        var pal = Glyph.Plain(new Color(0.5f, 0.5f, 0.5f));
        var plain = Glyph.Build("g", shapes, null, false, pal);
        // Four corners a shape, two fan triangles each, Y stored negated in Z.
        Assert.Equal(8, plain.vertexCount);
        Assert.Equal(12, plain.GetTriangles(0).Length);
        Assert.Equal(-3f, plain.vertices.Min(v => v.z), 4);
        // Each shape runs its own gradient: its top corners take the top colour.
        var colors = plain.colors32;
        Assert.Equal(pal.Top.r, colors[4].r);
        Assert.Equal(pal.Bottom.r, colors[6].r);

        // One gradient over the whole glyph: the second shape's top is part way down.
        var whole = Glyph.Build("g", shapes, null, true, pal).colors32;
        Assert.InRange(whole[4].r, pal.Bottom.r + 1, pal.Top.r - 1);

        // Gold adds a shadow pass behind; a palette with an outline adds eight shifted copies.
        Assert.Equal(16, Glyph.Build("g", shapes).vertexCount);
        Assert.Equal(72, Glyph.Build("g", shapes, null, false, Glyph.RedPalette).vertexCount);
    }

    [Fact]
    public void SegmentIsAQuadOfTheGivenWidth()
    {
        var quad = Glyph.Segment(new Vector2(0, 0), new Vector2(4, 0), 2f);
        Assert.Equal(4, quad.Length);
        Assert.Equal(2f, Vector2.Distance(quad[0], quad[3]), 4);
        Assert.Equal(4f, Vector2.Distance(quad[0], quad[1]), 4);
    }

    [Fact]
    public void NarrowingMapsContinuouslyAndCapsTheCut()
    {
        var space = new GameObject("space").transform;
        var n = new Narrowing(space, 0f, 10f, 4f);
        Assert.Equal(2f, n.Map(0f), 4);
        Assert.Equal(8f, n.Map(10f), 4);
        Assert.Equal(5f, n.Map(5f), 4);
        Assert.Equal(-3f, n.Map(-5f), 4);
        Assert.Equal(9.5f, new Narrowing(space, 0f, 10f, 20f).Cut, 4);
        Object.DestroyImmediate(space.gameObject);
    }

    [Fact]
    public void NarrowingCutsMeshesMovesChildrenAndKeepsRigidOnes()
    {
        var root = new GameObject("root").transform;
        var strip = new GameObject("strip");
        strip.transform.SetParent(root, false);
        var mesh = new Mesh();
        mesh.SetVertices(new List<Vector3> { new(-10, 0, 0), new(10, 0, 0), new(10, 0, 1), new(-10, 0, 1) });
        mesh.SetTriangles(new List<int> { 0, 1, 2, 0, 2, 3 }, 0);
        strip.AddComponent<MeshFilter>().sharedMesh = mesh;
        var box = strip.AddComponent<BoxCollider>();
        box.size = new Vector3(20, 1, 1);
        var rigid = new GameObject("rigid");
        rigid.transform.SetParent(root, false);
        rigid.transform.localPosition = new Vector3(8, 0, 0);
        rigid.transform.localScale = new Vector3(2, 2, 2);

        Assert.True(Narrowing.Span(root, new[] { strip.GetComponent<MeshFilter>() }, out var lo, out var hi));
        Assert.Equal(-10f, lo, 4);
        Assert.Equal(10f, hi, 4);
        // 2 units kept at each end, the 16 between lose 6.
        var narrowing = Narrowing.Over(root, lo, hi, 2f, 2f, 6f);
        narrowing.Apply(root, new[] { rigid.transform }, new Transform[0]);

        var cut = strip.GetComponent<MeshFilter>().sharedMesh;
        Assert.NotSame(mesh, cut);
        var xs = cut.vertices.Select(v => v.x).ToList();
        Assert.Equal(-7f, xs.Min(), 3);
        Assert.Equal(7f, xs.Max(), 3);
        // The cut lines became vertices, mapped to where the strip's ends now start.
        Assert.Contains(xs, x => Mathf.Abs(x - -5f) < 1e-3f);
        Assert.Contains(xs, x => Mathf.Abs(x - 5f) < 1e-3f);
        Assert.Equal(14f, box.size.x, 3);
        // The rigid child moved with the map and kept its scale.
        Assert.Equal(5f, rigid.transform.localPosition.x, 3);
        Assert.Equal(2f, rigid.transform.localScale.x, 4);
        Object.DestroyImmediate(root.gameObject);
    }
}
