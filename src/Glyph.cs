using System.Collections.Generic;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// Builds flat triangle-fan meshes for the icon glyphs.  Per-vertex colours
/// carry a palette gradient; optional shadow and outline passes are derived
/// from the glyph shape.
/// </summary>
internal static class Glyph
{
    /// <summary>Idle (un-ringed) tint of the glyph meshes.</summary>
    public static readonly Color Idle = new Color(0.85f, 0.85f, 0.85f, 1f);

    /// <summary>Width of every outline stroke.</summary>
    private const float OutlineWidth = 0.05f;

    /// <summary>Glyph palette.  The shared build path draws a drop-shadow
    /// behind the glyph, then an outline ring around it, then the glyph with
    /// its top-to-bottom gradient, then the detail shapes.  Set an alpha to 0
    /// and the matching pass is skipped.</summary>
    public struct Palette
    {
        public Color32 Top, Bottom, Shadow, Detail, Outline;
    }

    /// <summary>The original gold tri-tone (top/bottom/shadow) with dark
    /// details and no outline.</summary>
    public static readonly Palette GoldPalette = new Palette
    {
        Top    = new Color32(255, 214, 110, 255),
        Bottom = new Color32(196, 140, 40, 255),
        Shadow = new Color32(0, 0, 0, 200),
        Detail = new Color32(0, 0, 0, 200),
    };

    /// <summary>Neutral grey with a dark outline.</summary>
    public static readonly Palette GreyPalette = new Palette
    {
        Top    = new Color32(168, 168, 168, 255),
        Bottom = new Color32(112, 112, 112, 255),
        Detail = new Color32(40, 40, 40, 255),
        Outline = new Color32(16, 14, 12, 255),
    };

    /// <summary>Red with a dark outline.</summary>
    public static readonly Palette RedPalette = new Palette
    {
        Top    = new Color32(240, 96, 72, 255),
        Bottom = new Color32(176, 36, 24, 255),
        Detail = new Color32(70, 12, 8, 255),
        Outline = new Color32(16, 14, 12, 255),
    };

    /// <summary>Blue with a dark outline.</summary>
    public static readonly Palette BluePalette = new Palette
    {
        Top    = new Color32(120, 190, 255, 255),
        Bottom = new Color32(40, 112, 214, 255),
        Detail = new Color32(10, 30, 70, 255),
        Outline = new Color32(16, 14, 12, 255),
    };

    /// <summary>Plain palette derived from a base colour: top is the colour
    /// lerped slightly towards white, bottom is the colour itself; shadow,
    /// detail and outline stay transparent.</summary>
    public static Palette Plain(Color c)
    {
        // A lerp of 0.12 towards white lifts, for example, a channel of 0.5 to 0.56.
        Color32 highlight = Color.Lerp(c, Color.white, 0.12f);
        return new Palette { Top = highlight, Bottom = c };
    }

    public static IEnumerable<Vector2[]> Trash(Vector2 centre, float size)
    {
        Vector2 P(float x, float y)
        {
            return centre + new Vector2(x, y) * size;
        }

        // lid
        yield return Box(P(-0.12f, -0.45f), P(0.12f, -0.36f));
        // rim
        yield return Box(P(-0.37f, -0.37f), P(0.37f, -0.27f));
        // body
        yield return new[] { P(-0.30f, -0.21f), P(0.30f, -0.21f), P(0.24f, 0.45f), P(-0.24f, 0.45f) };
    }

    public static IEnumerable<Vector2[]> TrashSlits(Vector2 centre, float size)
    {
        Vector2 P(float x, float y)
        {
            return centre + new Vector2(x, y) * size;
        }

        float[] xOff = { -0.12f, 0f, 0.12f };
        for (int i = 0; i < xOff.Length; i++)
        {
            float x = xOff[i];
            // The end X is scaled by 0.85 so the outer slits lean inward, following the body's
            // taper.
            yield return Segment(
                P(x, -0.11f), P(x * 0.85f, 0.35f),
                OutlineWidth * size);
        }
    }

    public static IEnumerable<Vector2[]> Share(Vector2 centre, float size)
    {
        Vector2 P(float x, float y)
        {
            return centre + new Vector2(x, y) * size;
        }

        // arrow head
        yield return new[] { P(0.06f, -0.44f), P(0.47f, -0.1f), P(0.06f, 0.24f) };

        // fat curving shaft, with a round joint at the end of each piece
        Vector2 start = P(0.1f, -0.1f);
        Vector2 control = P(-0.36f, -0.1f);
        Vector2 end = P(-0.4f, 0.42f);

        Vector2 Curve(float t)
        {
            // This is a quadratic Bézier from start to end that bends towards control.
            return (1f - t) * (1f - t) * start + 2f * (1f - t) * t * control + t * t * end;
        }

        float shaftWeight = 0.2f * size;
        for (int i = 0; i < 8; i++)
        {
            Vector2 p0 = Curve(i / 8f), p1 = Curve((i + 1) / 8f);
            yield return Segment(p0, p1, shaftWeight);
            // The round cap at each joint fills the wedge gaps that open between straight segments
            // where the curve bends.
            yield return Ellipse(p1, shaftWeight / 2, shaftWeight / 2, 10);
        }
    }

    public static IEnumerable<Vector2[]> Import(Vector2 centre, float size)
    {
        Vector2 P(float x, float y)
        {
            return centre + new Vector2(x, y) * size;
        }

        const float tipY = 0.02f;
        yield return Segment(P(0f, -0.46f), P(0f, tipY),
            0.17f * size);
        // downward-pointing arrowhead touching the shaft
        yield return new[] { P(-0.25f, -0.03f), P(0.25f, -0.03f), P(0f, 0.24f) };
        // open cradle: two side bars plus a bottom tray
        yield return Box(P(-0.44f, 0.06f), P(-0.32f, 0.44f));
        yield return Box(P(0.32f, 0.06f), P(0.44f, 0.44f));
        // The tray overlaps the bottom of both side bars so the cradle reads as one U shape.
        yield return Box(P(-0.44f, 0.33f), P(0.44f, 0.44f));
    }

    public static IEnumerable<Vector2[]> Gear(Vector2 centre, float size)
    {
        Vector2 Polar(float r, float a)
        {
            return centre + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * (r * size);
        }

        // ring body as 40 slightly overlapping quads
        float step = 2f * Mathf.PI / 40f;
        for (int i = 0; i < 40; i++)
        {
            // Each quad is widened by 2% of a step so that neighbouring quads overlap and no
            // hairline gaps show between them.
            float a0 = i * step, a1 = a0 + step * 1.02f;
            yield return new[] { Polar(0.16f, a0), Polar(0.35f, a0), Polar(0.35f, a1), Polar(0.16f, a1) };
        }

        // eight teeth
        for (int i = 0; i < 8; i++)
        {
            // The half-step offset places the teeth midway between the 0°, 45°, … directions.
            // Their inner edge at 0.31 lies inside the ring's outer radius 0.35, so each tooth
            // joins the ring.
            float angle = (i + 0.5f) * (2f * Mathf.PI) / 8f;
            float r = 0.31f, outer = 0.49f;
            float baseHalf = 0.21f, tipHalf = 0.14f;
            yield return new[]
            {
                Polar(r, angle - baseHalf),
                Polar(outer, angle - tipHalf),
                Polar(outer, angle + tipHalf),
                Polar(r, angle + baseHalf),
            };
        }
    }

    public static Vector2[] Ellipse(Vector2 c, float rx, float ry, int n)
    {
        var pts = new Vector2[n];
        for (int i = 0; i < n; i++)
        {
            float a = i * Mathf.PI * 2f / n;
            pts[i] = c + new Vector2(Mathf.Cos(a) * rx, Mathf.Sin(a) * ry);
        }
        return pts;
    }

    public static Vector2[] Segment(Vector2 a, Vector2 b, float width)
    {
        // The unit perpendicular times half the width gives the four corners. If a equals b the
        // normal is zero and the quad collapses.
        Vector2 n = new Vector2(a.y - b.y, b.x - a.x).normalized * (width / 2f);
        return new[] { a + n, b + n, b - n, a - n };
    }

    public static Mesh Build(string name, IEnumerable<Vector2[]> shapes,
        IEnumerable<Vector2[]> details = null, bool wholeGradient = false,
        Palette? palette = null)
    {
        // A null palette falls back to the gold palette.
        Palette pal = palette ?? GoldPalette;
        var v = new List<Vector3>(); var c = new List<Color32>(); var t = new List<int>();
        // The shapes are copied into a list because they are walked up to ten times (bounds,
        // shadow, eight outline offsets, base), and the iterator methods would otherwise rebuild
        // them on every pass.
        var list = new List<Vector2[]>(shapes);
        float gMin = float.MaxValue, gMax = float.MinValue;
        foreach (var s in list) foreach (var p in s)
        {
            gMin = Mathf.Min(gMin, p.y);
            gMax = Mathf.Max(gMax, p.y);
        }

        void Emit(Vector2[] pts, Vector2 offset, Color32 top, Color32 bottom)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var pt in pts)
            {
                lo = Mathf.Min(lo, pt.y);
                hi = Mathf.Max(hi, pt.y);
            }
            // With wholeGradient every shape shares one gradient over the whole glyph's Y span, so
            // stacked parts blend as one piece instead of each restarting at the top colour.
            if (wholeGradient) { lo = gMin; hi = gMax; }
            int baseI = v.Count;
            foreach (var pt in pts)
            {
                // Unity's Z grows away from the camera while glyph Y grows downwards, so Y is
                // negated here; shapes are laid out with negative Y at the top.
                v.Add(new Vector3(pt.x + offset.x, 0f, -(pt.y + offset.y)));
                // Colour position runs from the shape's smallest Y (top colour) to its largest Y
                // (bottom colour). The 0.0001 floor keeps a flat shape from dividing by zero, and
                // such a shape takes the top colour.
                c.Add(Mix(top, bottom, (pt.y - lo) / Mathf.Max(0.0001f, hi - lo)));
            }
            // Fan triangulation from the first point is correct only for convex shapes listed in
            // order around the edge; shapes with fewer than three points add vertices but no
            // triangles.
            for (int i = 1; i + 1 < pts.Length; i++)
            {
                t.Add(baseI);
                t.Add(baseI + i);
                t.Add(baseI + i + 1);
            }
        }

        // Shadow, then outline ring, then base, so the base shape always
        // sits on top of any ring it overlaps.
        if (pal.Shadow.a > 0)
            foreach (var s in list)
                Emit(s, new Vector2(0.03f, 0.045f), pal.Shadow, pal.Shadow);
        // The outline is the shape drawn eight times, shifted by OutlineWidth at 45° steps, so it
        // is a ring only about OutlineWidth wide around the base shape.
        if (pal.Outline.a > 0)
            for (int d = 0; d < 8; d++)
            {
                float a = d * Mathf.PI / 4;
                var off = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * OutlineWidth;
                foreach (var s in list)
                    Emit(s, off, pal.Outline, pal.Outline);
            }

        foreach (var s in list)
            Emit(s, Vector2.zero, pal.Top, pal.Bottom);
        if (details != null)
            foreach (var s in details)
                Emit(s, Vector2.zero, pal.Detail, pal.Detail);

        var m = new Mesh { name = name };
        m.SetVertices(v); m.SetColors(c);
        // Every vertex gets UV (0,0), so the UV channel is always filled and its length matches
        // the vertex count.
        m.SetUVs(0, new List<Vector2>(new Vector2[v.Count]));
        m.SetTriangles(t, 0); m.RecalculateBounds();
        return m;
    }

    private static UnityEngine.Vector2[] Box(UnityEngine.Vector2 min, UnityEngine.Vector2 max)
    {
        return new[] { min, new Vector2(max.x, min.y), max, new Vector2(min.x, max.y) };
    }

    private static Color32 Mix(Color32 a, Color32 b, float t)
    {
        // Both ends are bytes and t stays in 0..1, so each channel stays in 0..255 and the cast
        // only truncates the fraction.
        return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t),
                           (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
    }
}
