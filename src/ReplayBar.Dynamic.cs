using UnityEngine;

namespace HsPuzzleBridge;

internal static partial class ReplayBar
{
    /// <summary>A faint pip where the cursor hovers, and one where a jump
    /// that waits for the pick will land.</summary>
    private static readonly Color32 HoverPip = new(255, 255, 255, 120);
    private static readonly Color32 PendingPip = new(255, 214, 110, 160);

    /// <summary>Tolerance of the key that cuts the pill and the pip out of
    /// the atlas background they are drawn on.</summary>
    private const float KeyTolerance = 40f;

    /// <returns>A readable copy of the top bar's atlas, AtlasSize square,
    /// with the button pill and the pip keyed out of their background.</returns>
    private static Texture2D MakeKit(Texture atlas)
    {
        // The game's atlas needn't be readable, so it is drawn into a render texture and read
        // back. Drawn at AtlasSize square, the source rects index the copy whatever size the
        // atlas itself is.
        var kit = ReplaysUi.ReadBack(atlas, AtlasSize, AtlasSize);
        kit.name = "ReplayBarKit";
        // The pill and the pip are drawn over other art, so the atlas around them would show as
        // a box; the frame, the trough, the fill and the white stay as they are.
        var px = kit.GetPixels32();
        Key(px, AtlasSize, PillPx, KeyTolerance);
        Key(px, AtlasSize, PipPx, KeyTolerance);
        kit.SetPixels32(px);
        // Clamped, so the slices at the atlas's edges don't sample the far side.
        kit.wrapMode = TextureWrapMode.Clamp;
        kit.Apply(false, true);
        Plugin.Log.LogInfo($"Replay bar kit copied from {atlas.name} ({atlas.width}x{atlas.height})");
        return kit;
    }

    /// <summary>Rebuilds the fill layer (the played part of the trough) and
    /// the top layer (the clock's pip, with the hover's and the pending
    /// jump's), only when one of them moved or the size changed.</summary>
    private static void BuildDynamic()
    {
        bool compact = Compact;
        // NaN is "not drawn": the compact bar has no timeline, the hover is off the track, no
        // jump waits. A preview has no server, so nothing of its own is pending.
        float x = compact ? float.NaN : Snap(XAt(ReplayTimeline.NowMs));
        float hoverX = !compact && _hover.On ? Snap(_hover.X) : float.NaN;
        float pending = !compact && !ReplayTimeline.Previewing && ReplayControl.PendingMs >= 0f
            ? Snap(XAt(ReplayControl.PendingMs)) : float.NaN;
        if (_builtDynamicCompact == compact && Same(_builtX, x) && Same(_builtHoverX, hoverX)
            && Same(_builtPending, pending))
        {
            return;
        }
        _builtDynamicCompact = compact;
        _builtX = x;
        _builtHoverX = hoverX;
        _builtPending = pending;
        FillBatch.Clear();
        TopBatch.Clear();
        // Empty batches wipe both layers in compact mode.
        if (!compact)
        {
            float cy = _track.center.y;
            if (x > _track.x)
            {
                // Caps of half the fill's art height give it the same round ends at any length.
                FillBatch.Slice3(_track.x, cy - FillH / 2f, x - _track.x, FillH, FillPx, FillPx.height / 2f);
            }
            // The clock's own pip goes last, so it stays on top of the other two.
            if (!float.IsNaN(pending))
            {
                Pip(TopBatch, pending, cy, PendingPip);
            }
            if (!float.IsNaN(hoverX))
            {
                Pip(TopBatch, hoverX, cy, HoverPip);
            }
            Pip(TopBatch, x, cy, White);
        }
        FillBatch.Apply(_fill.sharedMesh);
        TopBatch.Apply(_top.sharedMesh);
    }

    /// <summary>A pip PipH tall centred on (x, cy), as wide as its art is
    /// at that height.</summary>
    private static void Pip(Batch batch, float x, float cy, Color32 color)
    {
        float w = PipH * PipPx.width / PipPx.height;
        batch.Rect(x - w / 2f, cy - PipH / 2f, w, PipH, PipPx, color);
    }

    /// <summary>To a quarter of a reference pixel: the clock moves every
    /// frame, but a smaller move doesn't show and needn't rebuild.</summary>
    private static float Snap(float x) => Mathf.Round(x * 4f) / 4f;

    /// <summary>Equal, with NaN (not drawn) equal to NaN.</summary>
    private static bool Same(float a, float b) => a == b || float.IsNaN(a) && float.IsNaN(b);

    private sealed partial class Batch
    {
        /// <summary>A filled convex polygon fanned from its first point, shaded
        /// from <paramref name="top"/> at its smallest y to <paramref name="bottom"/>
        /// at its largest, as Glyph.Build draws its shapes; <paramref name="offset"/>
        /// moves it (the drop shadow).</summary>
        public void Poly(Vector2[] points, Vector2 offset, Color32 top, Color32 bottom)
        {
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var p in points)
            {
                lo = Mathf.Min(lo, p.y);
                hi = Mathf.Max(hi, p.y);
            }
            int at = _v.Count;
            // Every vertex samples the middle of the white patch, so the vertex colours alone
            // show through the kit's material.
            var white = Uv(WhitePx.x + WhitePx.width / 2f, WhitePx.y + WhitePx.height / 2f);
            foreach (var p in points)
            {
                _v.Add(L(p.x + offset.x, p.y + offset.y));
                _uv.Add(white);
                // The 0.0001 floor keeps a flat shape from dividing by zero; it takes the top
                // colour.
                _c.Add(Mix(top, bottom, (p.y - lo) / Mathf.Max(0.0001f, hi - lo)));
            }
            // Fan triangulation, right for the convex shapes listed round their edge that the
            // glyphs are made of.
            for (int i = 1; i + 1 < points.Length; i++)
            {
                _t.Add(at);
                _t.Add(at + i);
                _t.Add(at + i + 1);
            }
        }
    }
}
