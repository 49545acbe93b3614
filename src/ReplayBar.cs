using System.Collections.Generic;
using Blizzard.T5.Core;
using Blizzard.T5.Core.Utils;
using HarmonyLib;
using UnityEngine;
using HsPuzzleBridge.Bugs;
using Strings = HsPuzzleBridge.Localization.Strings;

namespace HsPuzzleBridge;

/// <summary>Replay navigation bar drawn on the top bar's camera from the top
/// bar's own art: buttons, a timeline of turns, events and fights, the time
/// and the speed.</summary>
internal static partial class ReplayBar
{
    /// <summary>Every pixel below is authored at this height, then scaled by
    /// the parent's on-screen scale to stay put across resolutions.</summary>
    private const float RefHeight = 1080f;
    /// <summary>Overall width in reference pixels, less on narrow screens.</summary>
    private const float BarW = 1200f;
    private const float BarH = 50f;
    private const float TopGap = 2f;
    private const float ButtonW = 46f, ButtonH = 34f, ButtonGap = 4f, Pad = 12f;
    private const float TimeW = 58f, SpeedW = 50f, ToggleW = 34f, GripW = 14f, BugW = 38f;
    /// <summary>Heights of the trough, the fill, the pips and the fight blocks.</summary>
    private const float GrooveH = 16f, FillH = 6f, PipH = 34f, CombatH = 10f;
    /// <summary>Within this many pixels of a fight's end, hovering snaps to
    /// the last event before that end.</summary>
    private const float CombatEndPx = 3f;
    /// <summary>Taller than the trough on purpose, so the timeline is easy
    /// to hit.</summary>
    private const float TrackHitH = 30f;
    private const int AtlasSize = 1024;

    // The bar is four meshes (back, fill, front, top) under one object that
    // is kept across scenes.
    private static GameObject _root;
    private static MeshFilter _back, _fill, _front, _top;
    private static Material _material;
    private static Texture2D _kit;
    private static UberText _timeText, _endText, _speedText;
    // The tooltip is the game's own: a TooltipZone with the menu button's
    // tooltip prefab.
    private static TooltipZone _tooltipZone;
    private static Transform _tooltipAnchor;
    private static TooltipPanel _tooltip;
    private static UberText _tooltipName;
    private static bool _tooltipTypeLogged;
    private static Camera _camera;
    private static bool _failed;
    /// <summary>Our drawn track in reference pixels, for mapping cursor x to time.</summary>
    private static Rect _track;
    /// <summary>The button under the cursor (painted brighter) and the one
    /// held down, and whether this press started on the timeline.</summary>
    private static Button? _hoverButton, _pressedButton;
    private static bool _trackPressed;
    private static string _shownTooltip;
    private static string _shownBody;
    /// <summary>What the cursor is over on the timeline.</summary>
    private static Hover _hover;
    private static Button? _builtHover;
    /// <summary>Set by a tour to hold the hover on one event; -1 when unset.</summary>
    internal static int TourEvent = -1;
    /// <summary>Set by a tour to stand in for the mouse, in bar space.</summary>
    internal static Vector2? TourMouse;
    /// <summary>Dragging the bar: the mouse where it was grabbed, the bar's
    /// position then, and where it is now.</summary>
    private static bool _dragging;
    private static Vector2 _grab, _dragStart, _dragPos;
    private static Transform _menuButton;
    /// <summary>The top bar clock, whose rotation and scale the texts copy.</summary>
    private static Transform _clock;
    /// <summary>Button rects in bar space, in <see cref="Button"/> order.</summary>
    private static readonly Rect[] ButtonRects = new Rect[8];
    private static float _scale;
    private static Vector2 _origin;
    private static float _refPx;
    private static float _width;
    private static Vector2 _pos;
    private static bool _builtCompact, _builtDynamicCompact;
    private static int _builtVersion = -1;
    private static float _lastBuiltSpeed = -1f;
    private static float _builtX = float.NaN, _builtHoverX = float.NaN, _builtPending = float.NaN;

    // Source rects in the kit texture.
    private static readonly RectInt PanelPx = new RectInt(405, 8, 608, 117);
    /// <summary>Shown or hidden with the panel toggle key.</summary>
    public static bool Visible = true;
    private static readonly RectInt TrackPx = new RectInt(619, 716, 373, 41);
    private static readonly RectInt PillPx = new RectInt(12, 762, 120, 58);
    private static readonly RectInt PipPx = new RectInt(403, 555, 28, 68);
    private static readonly RectInt FillPx = new RectInt(286, 712, 56, 30);
    private static readonly RectInt WhitePx = new RectInt(50, 125, 20, 10);
    private static readonly string[] ButtonTips =
    [
        "bar.tip.prevTurn", "bar.tip.prevEvent", "bar.tip.pausePlay", "bar.tip.nextEvent",
        "bar.tip.nextTurn", "bar.tip.speed", null, "bar.tip.bug",
    ];

    private static readonly Color32 White = new(255, 255, 255, 255);
    private static readonly Color32 Gold = new(255, 214, 110, 255);
    private static readonly Color32 GoldDark = new(196, 140, 40, 255);
    private static readonly Color32 GoldHover = new(255, 240, 190, 255);
    private static readonly Color32 Shadow = new(0, 0, 0, 200);
    private static readonly Color32 CombatRed = new(200, 40, 30, 230);
    private static readonly Color32 GapBlue = new(120, 200, 245, 230);
    private static readonly Color32 TurnTick = new(230, 220, 200, 200);
    private static readonly Color32 EventTick = new(200, 190, 170, 90);
    private static readonly Color32 BlockTick = new(60, 12, 8, 230);
    private static readonly Color32 GripLine = new(150, 145, 135, 200);

    private enum Button
    {
        PrevTurn,
        PrevEvent,
        Pause,
        NextEvent,
        NextTurn,
        Speed,
        Size,
        Bug,
    }

    private struct Hover
    {
        public bool On;
        public float Ms;
        public float X;
        public int Event;
        public Vector2? Gap;
    }

    /// <summary>Where the pointer is, in the same reference pixels as
    /// <see cref="_origin"/>, taken straight from the mouse.</summary>
    private static Vector2 MouseRef() =>
        new(Input.mousePosition.x / _refPx,
            (Screen.height - Input.mousePosition.y) / _refPx);

    private static bool Compact => Plugin.BarCompact.Value;
    /// <summary>Wanted while a replay runs, unless hidden, and always while
    /// previewing.</summary>
    private static bool Wanted => ReplayTimeline.Active && (Visible || ReplayTimeline.Previewing);

    /// <summary>Called from the runner's Update every frame.</summary>
    public static void Update()
    {
        if (ReplaySpeed.InLocalGame && Input.GetKeyDown(Plugin.PanelToggleKey.Value))
        {
            Visible = !Visible;
        }
        if (!Wanted || !ReplayTimeline.Ready || _failed)
        {
            Hide();
            return;
        }
        try
        {
            if (_root == null && !Build())
            {
                return;
            }
            _root.SetActive(true);
            if (!Place())
            {
                return; // no camera this frame, nothing measured yet
            }
            PanelInputBlock.Install();
            Interact();
            // The static layers are rebuilt only when the timeline, the
            // hovered button, the size or the speed changed.
            if (_builtVersion != ReplayTimeline.Version
                || _builtHover != _hoverButton
                || _builtCompact != Compact
                || !Mathf.Approximately(_lastBuiltSpeed, ReplayTimeline.Speed))
            {
                BuildStatic();
            }
            BuildDynamic();
            UpdateTexts();
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Replay bar: " + e);
            _failed = true;
            Hide();
        }
    }

    /// <summary>Off once the replay ends or the game leaves the board.</summary>
    private static void Hide()
    {
        if (_root != null && _root.activeSelf)
        {
            HideTooltip();
            _root.SetActive(false);
        }
        // The replay editor takes over the screen; don't let this bar's
        // stale rect keep blocking the arrows while it's up.
        if (!ReplaysEditor.Visible)
        {
            PanelInputBlock.ScreenRect = default;
        }
        _trackPressed = false;
        _pressedButton = null;
        EndDrag();
    }

    private static bool Build()
    {
        var bar = BnetBar.Get();
        var menu = bar != null ? bar.m_menuButton : null;
        var background = menu != null
            ? Traverse.Create(menu).Field("m_defaultBackground").GetValue<MeshRenderer>() : null;
        var atlas = background != null && background.sharedMaterial != null
            ? background.sharedMaterial.mainTexture : null;
        _camera = CameraUtils.FindFirstByLayer(GameLayer.CameraMask);
        if (atlas == null || _camera == null || bar.m_currentTime == null)
        {
            Plugin.Log.LogWarning($"Replay bar: bottom bar parts missing (atlas {atlas != null}, camera {_camera != null})");
            _failed = true;
            return false;
        }
        _kit = MakeKit(atlas);
        var shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            Plugin.Log.LogWarning("Replay bar: no Sprites/Default shader");
            _failed = true;
            return false;
        }
        _material = new Material(shader) { mainTexture = _kit, name = "ReplayBarKit" };
        _root = new GameObject("ReplayBar");
        _root.layer = (int)GameLayer.CameraMask;
        Object.DontDestroyOnLoad(_root);
        _back = Layer("Back", 0);
        _fill = Layer("Fill", 1);
        _front = Layer("Front", 2);
        _top = Layer("Top", 3);
        _clock = bar.m_currentTime.transform;
        _timeText = Text(bar.m_currentTime, "Time");
        _endText = Text(bar.m_currentTime, "End");
        _speedText = Text(bar.m_currentTime, "Speed");
        var source = menu.GetComponent<TooltipZone>();
        var zone = new GameObject("TooltipZone") { layer = (int)GameLayer.CameraMask };
        zone.transform.SetParent(_root.transform, worldPositionStays: false);
        _tooltipAnchor = new GameObject("TooltipAnchor") { layer = (int)GameLayer.CameraMask }.transform;
        _tooltipAnchor.SetParent(_root.transform, worldPositionStays: false);
        _tooltipZone = zone.AddComponent<TooltipZone>();
        // Borrow the menu button's tooltip prefab.
        _tooltipZone.tooltipPrefab = source != null ? source.tooltipPrefab : null;
        _menuButton = menu.transform;
        Plugin.Log.LogInfo($"Replay bar built (camera {_camera.name}, ortho {_camera.orthographic}, " +
                           $"tooltip {(_tooltipZone.tooltipPrefab != null ? _tooltipZone.tooltipPrefab.name : "none")})");
        return true;
    }

    private static MeshFilter Layer(string name, int order)
    {
        var o = new GameObject(name) { layer = (int)GameLayer.CameraMask };
        o.transform.SetParent(_root.transform, worldPositionStays: false);
        var filter = o.AddComponent<MeshFilter>();
        filter.sharedMesh = new Mesh { name = "ReplayBar" + name };
        filter.sharedMesh.MarkDynamic();
        var renderer = o.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _material;
        renderer.sortingOrder = order;
        return filter;
    }

    /// <summary>Another live UberText, a copy of the top bar's timer text,
    /// deleting its children (the clock's icon).</summary>
    private static UberText Text(UberText source, string name)
    {
        var o = Object.Instantiate(source.gameObject, _root.transform, worldPositionStays: false);
        o.name = "ReplayBar" + name;
        foreach (Transform child in o.transform)
        {
            Object.Destroy(child.gameObject);
        }
        o.SetActive(true);
        var text = o.GetComponent<UberText>();
        text.GameStringLookup = false;
        text.Text = "";
        return text;
    }

    /// <returns>Index of pixel (x, y), y counted from the top, in a bottom-up
    /// row-major buffer.</returns>
    private static int Index(int x, int y, int width) => (AtlasSize - 1 - y) * width + x;

    /// <summary>Knocks the background out of a drawn label: a plain 4-connected
    /// flood from every edge pixel of the rect that stays within <paramref name="tol"/>
    /// RGB distance of the edge pixel it started from.</summary>
    /// <remarks>Alpha per pixel: transparent where the flood reached, softened
    /// on pixels next to it, and opaque everywhere else.</remarks>
    private static void Key(Color32[] px, int width, RectInt r, float tol)
    {
        // One flag per pixel of the rect, indexed y * r.width + x in rect-local coordinates, not
        // atlas coordinates.
        bool[] flooded = new bool[r.width * r.height];
        var flood = new Queue<(int x, int y, Color32 from)>();
        // Seeds every border pixel with its own colour as the reference, so a label on a two-tone
        // background is keyed from each side separately; corner pixels are queued twice and the
        // flooded check skips the repeat.
        for (int x = 0; x < r.width; x++)
        {
            flood.Enqueue((x, 0, px[Index(r.x + x, r.y, width)]));
            flood.Enqueue((x, r.height - 1, px[Index(r.x + x, r.y + r.height - 1, width)]));
        }
        for (int y = 0; y < r.height; y++)
        {
            flood.Enqueue((0, y, px[Index(r.x, r.y + y, width)]));
            flood.Enqueue((r.width - 1, y, px[Index(r.x + r.width - 1, r.y + y, width)]));
        }
        float tolSq = tol * tol;
        while (flood.Count > 0)
        {
            var (x, y, from) = flood.Dequeue();
            // A pixel can be queued many times before it is reached; only the first visit that
            // passes the tolerance test marks it, later visits stop here.
            int at = y * r.width + x;
            if (flooded[at])
            {
                continue;
            }
            var p = px[Index(r.x + x, r.y + y, width)];
            float dr = p.r - from.r, dg = p.g - from.g, db = p.b - from.b;
            // Squared distance against squared tolerance avoids a square root; with tol 40, a
            // pixel 30 off in each of R, G and B gives 2700, over 1600, so it stays opaque.
            if (dr * dr + dg * dg + db * db > tolSq)
            {
                continue;
            }
            // Neighbours inherit the seed's colour, not the current pixel's, so the flood cannot
            // creep along a slow gradient away from the edge colour.
            flooded[at] = true;
            if (x > 0) flood.Enqueue((x - 1, y, from));
            if (x < r.width - 1) flood.Enqueue((x + 1, y, from));
            if (y > 0) flood.Enqueue((x, y - 1, from));
            if (y < r.height - 1) flood.Enqueue((x, y + 1, from));
        }
        for (int y = 0; y < r.height; y++)
        {
            for (int x = 0; x < r.width; x++)
            {
                int i = Index(r.x + x, r.y + y, width);
                // Any pixel with a flooded 4-neighbour gets alpha 140, giving a one-pixel soft rim
                // around the kept art.
                px[i].a = flooded[y * r.width + x]
                    ? (byte)0
                    : (x > 0 && flooded[y * r.width + x - 1]
                       || x < r.width - 1 && flooded[y * r.width + x + 1]
                       || y > 0 && flooded[(y - 1) * r.width + x]
                       || y < r.height - 1 && flooded[(y + 1) * r.width + x])
                        ? (byte)140
                        : (byte)255;
            }
        }
    }

    private static bool Place()
    {
        if (_camera == null)
        {
            _camera = CameraUtils.FindFirstByLayer(GameLayer.CameraMask);
        }
        if (_camera == null)
        {
            return false;
        }
        // Layout is in reference pixels, so the bar is the same fraction of
        // the screen at any resolution.
        _refPx = Screen.height / RefHeight;
        float screenW = Screen.width / _refPx;
        // Keeps at least 16 reference pixels free on each side; on a 1280 x 720 screen, _refPx is
        // 0.667, screenW is 1920 and the bar stays at 1200.
        float fullW = Mathf.Min(BarW, screenW - 32f);
        // Centring below uses fullW even when compact, so the compact bar starts where the full
        // bar's left end would be.
        float width = Compact ? CompactWidth : fullW;
        // Both ends unset centres it horizontally at the top; each is pinned
        // independently once dragged.
        Vector2 pos = _dragging ? _dragPos : new(
            Plugin.BarX.Value >= 0 ? Plugin.BarX.Value : (screenW - fullW) / 2f,
            Plugin.BarY.Value >= 0 ? Plugin.BarY.Value : TopGap);
        // Max with 0 stops the clamp range inverting when the screen is narrower than the bar.
        pos.x = Mathf.Clamp(pos.x, 0f, Mathf.Max(0f, screenW - width));
        // The vertical clamp is in reference pixels, keeping the whole 50-pixel bar inside the
        // 1080 reference height.
        pos.y = Mathf.Clamp(pos.y, 0f, RefHeight - BarH);
        _pos = pos;
        // Screen y runs upward, so the bar's top edge in screen pixels is Screen.height minus its
        // reference offset.
        _origin = new Vector2(pos.x * _refPx, Screen.height - pos.y * _refPx);
        // At the menu button's depth, so the bar sits with the top bar; with
        // no menu button, midway between the clip planes.
        float depth = _menuButton != null
            ? Vector3.Dot(_menuButton.position - _camera.transform.position, _camera.transform.forward)
            : (_camera.nearClipPlane + _camera.farClipPlane) / 2f;
        Vector3 world = _camera.ScreenToWorldPoint(new Vector3(_origin.x, _origin.y, depth));
        Vector3 across = _camera.ScreenToWorldPoint(new Vector3(_origin.x + 100f, _origin.y, depth)) - world;
        Vector3 down = _camera.ScreenToWorldPoint(new Vector3(_origin.x, _origin.y + 100f, depth)) - world;
        // Measures world units per screen pixel 100 pixels apart at the chosen depth, then
        // converts to world units per reference pixel; this works for perspective and orthographic
        // cameras alike.
        _scale = across.magnitude / 100f * _refPx;
        // The root sits on the bar's top-left corner, its -Z axis pointing
        // down the screen and one unit per reference pixel.
        var t = _root.transform;
        // Looking along screen-down with up facing the camera puts the bar's local +X along the
        // screen's right and -Z down the screen, matching L().
        t.position = world; t.rotation = Quaternion.LookRotation(down.normalized, -_camera.transform.forward);
        t.localScale = Vector3.one * _scale;
        Layout(width);
        // Rect in screen pixels with y upward, so its bottom is the origin minus the bar height.
        PanelInputBlock.ScreenRect = new Rect(_origin.x, _origin.y - BarH * _refPx, width * _refPx, BarH * _refPx);
        return true;
    }

    /// <summary>Width with the timeline toggled out: just the buttons.</summary>
    private static float CompactWidth => 422f;

    private static void Layout(float width)
    {
        // Runs on every Place call; skips only when neither the width nor the size mode moved.
        if (Mathf.Approximately(width, _width) && _builtCompact == Compact)
        {
            return;
        }
        _width = width;
        _builtCompact = Compact;
        // Navigation buttons on the left, speed, bug and size on the right,
        // the timeline between the two clocks in the middle.
        float x = Pad + GripW, y = (BarH - ButtonH) / 2f;
        // The first five rects are the navigation buttons in Button order, so the loop bound ties
        // to PrevTurn..NextTurn.
        for (int i = 0; i < 5; i++)
        {
            ButtonRects[i] = new Rect(x, y, ButtonW, ButtonH);
            x += ButtonW + ButtonGap;
        }
        ButtonRects[6] = new Rect(width - Pad - ToggleW, y, ToggleW, ButtonH); // size
        ButtonRects[5] = new Rect(width - Pad - ToggleW - ButtonGap - SpeedW, y, SpeedW, ButtonH); // speed
        ButtonRects[7] = new Rect(ButtonRects[5].x - ButtonGap - BugW, y, BugW, ButtonH);
        // Leaves room for the current-time text after the last navigation button before the track
        // begins.
        x += ButtonGap + TimeW + 8f;
        // Leaves room for the end-time text between the track and the bug button.
        float right = ButtonRects[7].x - 8f - TimeW - 8f;
        // An empty track in compact mode makes XAt return its x for every time, and the hit band
        // is skipped anyway.
        _track = Compact ? default : new Rect(x, (BarH - GrooveH) / 2f, right - x, GrooveH);
        // A new layout moves every button and tick, so the static layers must be redrawn.
        _builtVersion = -1;
    }

    /// <summary>Mesh space is bar space laid on the XZ plane: y runs along
    /// -Z and the lift along Y.</summary>
    private static Vector3 L(float x, float y, float lift = 0f) => new(x, lift, -y);

    #region Tour

    /// <summary>Where a button sits in bar space, for tours to click it.</summary>
    internal static Vector2 ButtonCentre(int button) => ButtonRects[button].center;

    /// <summary>How many buttons the bar has.</summary>
    internal static int ButtonCount => ButtonRects.Length;
    /// <summary>
    /// The track's vertical middle, for tours to aim at a point in time.
    /// </summary>
    internal static Vector2 TrackPoint(float ms) => new(XAt(ms), BarH / 2f);

    /// <summary>Whether the bar is up and its replay ready.</summary>
    internal static bool Showing => _root != null && _root.activeSelf && ReplayTimeline.Ready;

    /// <summary>Forces the bar to be redrawn and drops the tooltip, so new
    /// labels show.</summary>
    internal static void Relabel()
    {
        _builtVersion = -1;
        HideTooltip();
    }

    #endregion

    private static Vector2 MouseLocal()
    {
        if (TourMouse.HasValue)
        {
            return TourMouse.Value;
        }
        var mouse = Input.mousePosition;
        return new Vector2((mouse.x - _origin.x) / _refPx,
                           (_origin.y - mouse.y) / _refPx);
    }

    /// <returns>Replay time under bar-local x, clamped to the track.</returns>
    private static float MsAt(float x)
    {
        // A zero-width track divides by zero here, giving NaN or infinity; Clamp01 then bounds the
        // infinities but callers reach this only while not compact.
        float fraction = Mathf.Clamp01((x - _track.x) / _track.width);
        return Mathf.Lerp(ReplayTimeline.Points[0].Ms, ReplayTimeline.EndMs, fraction);
    }

    /// <returns>Bar-local x for a replay time.</returns>
    private static float XAt(float ms)
    {
        float start = ReplayTimeline.Points[0].Ms;
        // Forces a span of at least 1 ms so a replay whose end equals its start does not divide by
        // zero.
        float end = Mathf.Max(start + 1f, ReplayTimeline.EndMs);
        return _track.x + Mathf.Clamp01((ms - start) / (end - start)) * _track.width;
    }

    private static void Interact()
    {
        var mouse = MouseLocal();
        // A press that started on the timeline is being scrubbed: the cursor
        // keeps steering it to wherever you let go, like a slider. Buttons
        // commit on release over the same button they went down on, so a
        // drag cancels instead of firing.
        if (_dragging)
        {
            if (Input.GetMouseButton(0))
            {
                // The bar follows the mouse by the same reference-pixel offset it has moved since
                // the grab; Place clamps it back on screen.
                _dragPos = _dragStart + MouseRef() - _grab;
            }
            else
            {
                EndDrag();
            }
            _hoverButton = null;
            _hover = default;
            UpdateTooltip();
            return;
        }
        _hoverButton = null;
        // No break, so where rects overlap the later button in Button order wins.
        for (int i = 0; i < ButtonRects.Length; i++)
        {
            if (ButtonRects[i].Contains(mouse))
            {
                _hoverButton = (Button)i;
            }
        }
        // The hit band covers the trough and its frame, taller than both.
        Rect trackBand = new(_track.x - Pad / 2f,
                             (BarH - TrackHitH) / 2f, _track.width + Pad, TrackHitH);
        bool onTrack = !Compact &&
            (trackBand.Contains(mouse)
                || (_trackPressed && Input.GetMouseButton(0)));
        _hover = onTrack ? HoverAt(mouse.x) : default;
        // A tour holds the hover on its event.
        var points = ReplayTimeline.Points;
        // Ignored when the index is out of range of the current points.
        if (TourEvent >= 0 && points != null && TourEvent < points.Length)
        {
            float ms = points[TourEvent].Ms;
            _hover = new Hover { On = true, Ms = ms, X = XAt(ms),
                                 Event = TourEvent };
        }
        if (Input.GetMouseButtonDown(0))
        {
            _pressedButton = _hoverButton;
            // A press on a button over the track counts as a button press, not a scrub.
            _trackPressed = onTrack && _hoverButton == null;
            // Anywhere on the bar that isn't a control grabs it, and it
            // stays anchored to that same spot all the way across, so
            // the place you happened to pick it up keeps sitting under
            // the cursor. Click-without-moving lands exactly where it
            // was; releasing in place writes back what it already was.
            if (_hoverButton == null && !onTrack
                && new Rect(0f, 0f, _width, BarH).Contains(mouse))
            {
                _dragging = true;
                _grab = MouseRef();
                _dragStart = _dragPos = _pos;
                HideTooltip();
                // Returns before the release check, so a press that starts a drag can never also
                // fire a button.
                return;
            }
        }
        if (Input.GetMouseButtonUp(0))
        {
            // A press released over a different button, or off every button, does nothing.
            if (_pressedButton != null && _pressedButton == _hoverButton)
            {
                Press(_pressedButton.Value);
            }
            else if (_trackPressed && _hover.On)
            {
                Go(_hover);
            }
            _pressedButton = null;
            _trackPressed = false;
        }
        UpdateTooltip();
    }

    /// <summary>The time under bar x. Over a disconnect it snaps to the last
    /// event before the reconnect; inside a fight to the nearest block, or
    /// near the fight's end to the last event before that end.</summary>
    private static Hover HoverAt(float x)
    {
        // Both the raw time and the clamped hover X use the same clamped x, so a cursor past
        // either end maps to the first or last time.
        float ms = MsAt(Mathf.Clamp(x, _track.x, _track.xMax));
        Hover hover = new() { On = true, X = Mathf.Clamp(x, _track.x, _track.xMax), Event = -1 };
        hover.Ms = MsAt(hover.X);
        var points = ReplayTimeline.Points;
        var gap = ReplayTimeline.GapAt(ms);
        if (gap != null
            && ReplayTimeline.LastAtOrBefore(gap.Value.y) is var past and >= 0)
        {
            hover.Event = past;
            hover.Gap = gap;
            hover.Ms = points[past].Ms;
            hover.X = XAt(hover.Ms);
            return hover;
        }
        else if (ReplayTimeline.CombatAt(hover.Ms) is { } combat)
        {
            // Compares pixels, not milliseconds, so the snap zone near a fight's end is three
            // reference pixels wide at any replay length.
            int at = XAt(combat.y) - hover.X <= CombatEndPx
                ? ReplayTimeline.LastAtOrBefore(combat.y)
                : NearestInFight(hover.Ms, combat);
            // With no event to snap to, the hover keeps the raw cursor time.
            if (at >= 0)
            {
                hover.Event = at;
                hover.Ms = points[at].Ms;
                hover.X = XAt(hover.Ms);
            }
        }
        return hover;
    }

    /// <returns>The fight block closest to <paramref name="ms"/>, or the last
    /// event before the fight when no block is closer.</returns>
    private static int NearestInFight(float ms, Vector2 combat)
    {
        var points = ReplayTimeline.Points;
        // Starts from the last event before the fight, so that event wins unless a fight block is
        // strictly closer.
        int best = ReplayTimeline.LastAtOrBefore(combat.x);
        float bestMs = best >= 0 ? Mathf.Abs(points[best].Ms - ms) : float.MaxValue;
        for (int i = Mathf.Max(0, best + 1);
             i < points.Length && points[i] is { } p && p.Ms < combat.y; i++)
        {
            float distance = Mathf.Abs(p.Ms - ms);
            if (p.Kind == "cb" && distance < bestMs)
            {
                best = i;
                bestMs = distance;
            }
        }
        return best;
    }

    /// <summary>Ends a drag and stores where the bar was dropped.</summary>
    private static void EndDrag()
    {
        if (!_dragging)
        {
            return;
        }
        _dragging = false;
        // Rounded so the stored position stays a whole number of reference pixels; writing any
        // value, including an unmoved one, pins both axes.
        Plugin.BarX.Value = Mathf.Round(_pos.x);
        Plugin.BarY.Value = Mathf.Round(_pos.y);
    }

    private static void Go(Hover h)
    {
        if (h.Event >= 0)
        {
            // A snapped hover seeks the exact event; otherwise it seeks the raw time.
            ReplayTimeline.SeekPoint(h.Event);
        }
        else
        {
            ReplayTimeline.SeekTime(h.Ms, h.Ms >= ReplayTimeline.NowMs ? 1 : -1);
        }
    }

    private static void Press(Button b)
    {
        switch (b)
        {
            case Button.PrevTurn: ReplayTimeline.PreviousTurn(); break;
            case Button.PrevEvent: ReplayTimeline.PreviousEvent(); break;
            case Button.Pause: ReplayTimeline.TogglePause(); break;
            case Button.NextEvent: ReplayTimeline.NextEvent(); break;
            case Button.NextTurn: ReplayTimeline.NextTurn(); break;
            case Button.Speed: ReplayTimeline.CycleSpeed(); break;
            case Button.Size:
                Plugin.BarCompact.Value = !Plugin.BarCompact.Value;
                // The toggle's tip changes with the size; drop the old one.
                HideTooltip();
                break;
            case Button.Bug:
                HideTooltip();
                BugReport.Start();
                break;
        }
    }

    #region Tooltip

    private static void UpdateTooltip()
    {
        string title = null, body = null;
        float lean = 0f;
        if (_hover.On)
        {
            var points = ReplayTimeline.Points;
            title = Strings.F("bar.turnAt", ReplayTimeline.TurnAt(_hover.Ms), ReplayTimeline.Clock(_hover.Ms));
            // Timeline hovers with no snapped event show the time title with an empty body.
            body = _hover.Event >= 0 ? ReplayTimeline.Describe(points[_hover.Event]) : "";
            if (_hover.Gap is { } gap)
            {
                title = Strings.F("bar.disconnectedAt", ReplayTimeline.Clock(gap.x));
                body = Strings.F("bar.disconnectedBody", ReplayTimeline.Clock(gap.y - gap.x));
            }
            lean = _hover.X;
        }
        else if (_hoverButton is { } b)
        {
            var rect = ButtonRects[(int)b];
            // The toggle's tip follows its state: the verb of what a click does.
            title = b == Button.Size ? Strings.T(Compact ? "bar.tip.showTimeline" : "bar.tip.hideTimeline")
                                : ButtonTips[(int)b] is { } key ? Strings.T(key)
                                : null;
            body = "";
            lean = rect.center.x;
        }
        // Title and body together decide whether the panel needs rebuilding; null means nothing to
        // show.
        string signature = title == null ? null : title + "\n" + body;
        // Unchanged content only follows the cursor, so scrubbing over the same event does not
        // recreate the panel.
        if (signature == _shownTooltip)
        {
            if (signature != null)
            {
                PlaceTooltip(lean);
            }
            return;
        }
        // Same body, new title: keep the live panel rather than destroying
        // and rebuilding it, and just retext it. Different content gets a
        // full rebuild.
        if (signature != null && _tooltip != null && !_tooltip.Destroyed && body == _shownBody)
        {
            _tooltip.SetName(title);
            _tooltipName?.UpdateNow(false);
            PlaceTooltip(lean);
            _shownTooltip = signature;
            return;
        }
        HideTooltip();
        if (signature == null || _tooltipZone.tooltipPrefab == null)
        {
            return;
        }
        _tooltipZone.tooltipDisplayLocation = _tooltipAnchor;
        // Give the zone the menu button's rotation and world scale, so the
        // panel comes out the way the top bar's does.
        {
            var tr = _tooltipZone.transform;
            tr.rotation = _menuButton.rotation;
            tr.localScale = Vector3.one;
            var cancel = tr.lossyScale;
            var theirs = _menuButton.lossyScale;
            // Sets local scale so the world scale equals the menu button's; the reset to one first
            // makes lossyScale the parent's scale alone.
            tr.localScale = new Vector3(theirs.x / cancel.x, theirs.y / cancel.y, theirs.z / cancel.z);
        }
        _tooltip = _tooltipZone.ShowTooltip(title, body, 0.7f, 0);
        if (_tooltip != null)
        {
            if (!_tooltipTypeLogged)
            {
                _tooltipTypeLogged = true;
                Plugin.Log.LogInfo($"Replay bar tooltip panel: {_tooltip.GetType().Name}");
            }
            // Onto the bar's layer, then turned and scaled to read at the
            // bar's size.
            LayerUtils.SetLayer(_tooltip.gameObject, GameLayer.CameraMask);
            _tooltip.transform.localEulerAngles = new Vector3(270f, 0, 0);
            _tooltip.transform.localScale = new Vector3(82.35294f, 70f, 90.32258f);
            _tooltipName = Traverse.Create(_tooltip).Field("m_name").GetValue<UberText>();
            PlaceTooltip(lean);
        }
        _shownTooltip = signature;
        _shownBody = body;
    }

    /// <summary>Moves the anchor to bar x <paramref name="x"/> and pins the
    /// panel to it.</summary>
    private static void PlaceTooltip(float x)
    {
        // Below the bar while it's in the top half of the screen, so the
        // panel stays on screen; above it otherwise.
        bool below = _pos.y + BarH / 2f > RefHeight / 2f;
        // Lifted by 30 so the anchor sits in front of the frame.
        _tooltipAnchor.localPosition = L(x, below ? -2f : BarH + 2f, 30f);
        if (_tooltip != null)
        {
            TransformUtil.SetPoint(_tooltip.gameObject, below ? Anchor.BOTTOM_XZ : Anchor.TOP_XZ, _tooltipAnchor.gameObject, Anchor.CENTER_XZ);
        }
    }

    private static void HideTooltip()
    {
        if (_shownTooltip == null)
        {
            return;
        }
        _shownTooltip = null;
        _shownBody = null;
        // Forget ours before asking the zone to hide it.
        _tooltip = null;
        _tooltipName = null;
        try { _tooltipZone?.HideTooltip(); }
        catch (System.Exception e) { Plugin.Log.LogWarning("Replay bar tooltip: " + e.Message); }
    }
    #endregion


    #region Geometry: one mesh per batch

    /// <summary>One mesh of quads; quad n is vertices 4n..4n+3, and the four
    /// vertices carry one flat colour per quad.</summary>
    private sealed partial class Batch
    {
        private readonly List<Vector3> _v = new List<Vector3>();
        private readonly List<Vector2> _uv = new List<Vector2>();
        private readonly List<Color32> _c = new List<Color32>();
        private readonly List<int> _t = new List<int>();

        /// <summary>
        /// V is flipped because source rects count rows from the top of the texture.
        /// </summary>
        private static Vector2 Uv(float x, float y) => new(x / AtlasSize, 1f - y / AtlasSize);

        /// <summary>A quad showing the texel rect <paramref name="src"/>.</summary>
        public void Rect(float x, float y, float w, float h, RectInt src, Color32 color)
        {
            Quad(x, y, w, h, src.x, src.y, src.width, src.height, color);
        }

        private void Quad(float x, float y, float w, float h, float sx, float sy, float sw, float sh, Color32 color)
        {
            int at = _v.Count;
            _v.Add(L(x, y));
            _v.Add(L(x + w, y));
            _v.Add(L(x + w, y + h));
            _v.Add(L(x, y + h));
            _uv.Add(Uv(sx, sy));
            _uv.Add(Uv(sx + sw, sy));
            _uv.Add(Uv(sx + sw, sy + sh));
            _uv.Add(Uv(sx, sy + sh));
            for (int i = 0; i < 4; i++) _c.Add(color);
            // Two triangles per quad, 0-1-2 and 0-2-3, sharing the diagonal from the first to the
            // third vertex.
            _t.Add(at); _t.Add(at + 1); _t.Add(at + 2);
            _t.Add(at); _t.Add(at + 2); _t.Add(at + 3);
        }

        /// <summary>A wide frame with ends that keep their own art while
        /// the middle stretches.</summary>
        public void Slice3(float x, float y, float w, float h, RectInt src, float cap)
        {
            float scale = h / src.height;
            // End caps scale with the height and never exceed half the width; a 120 x 58 pill
            // drawn 34 tall with cap 28 gets caps of about 16.4 pixels each.
            float left = Mathf.Min(cap * scale, w / 2f);
            float sl = left / scale;
            Quad(x, y, left, h, src.x, src.y, sl, src.height, White);
            Quad(x + left, y, w - 2f * left, h, src.x + sl, src.y, src.width - 2f * sl, src.height, White);
            Quad(x + w - left, y, left, h, src.x + src.width - sl, src.y, sl, src.height, White);
        }

        /// <summary>Linear blend from <paramref name="a"/> to <paramref name="b"/>.</summary>
        private static Color32 Mix(Color32 a, Color32 b, float t)
        {
            // t is not clamped; outside 0..1 the byte casts wrap.
            return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t));
        }

        public void Clear()
        {
            _v.Clear();
            _uv.Clear();
            _c.Clear();
            _t.Clear();
        }

        /// <summary>Replaces the mesh's contents with the batch's quads.</summary>
        public void Apply(Mesh mesh)
        {
            // Clearing first lets the vertex count shrink without the old triangles pointing past
            // the new vertices.
            mesh.Clear();
            mesh.SetVertices(_v);
            mesh.SetUVs(0, _uv);
            mesh.SetColors(_c);
            mesh.SetTriangles(_t, 0);
            mesh.RecalculateBounds();
        }
    }

    private static readonly Batch FillBatch = new();

    private static readonly Batch TopBatch = new();

    /// <summary>Rebuilds the back layer (frame, grip, buttons, trough) and
    /// the front layer (fights, disconnects and event ticks).</summary>
    private static void BuildStatic()
    {
        // Stamps what was drawn before drawing, so the change test in Update sees this frame as
        // current.
        _builtVersion = ReplayTimeline.Version;
        _builtHover = _hoverButton;
        _lastBuiltSpeed = ReplayTimeline.Speed;
        var batch = new Batch();
        // The panel art is drawn at the bar's full height with a cap width of 30 source pixels.
        batch.Slice3(0f, 0f, _width, BarH, PanelPx, 30f);
        for (int i = 0; i < 3; i++)
        {
            batch.Rect(Pad, 19f + 5f * i, 10f, 2f, WhitePx, GripLine);
        }
        for (int i = 0; i < ButtonRects.Length; i++)
        {
            var r = ButtonRects[i];
            batch.Slice3(r.x, r.y, r.width, r.height, PillPx, 28f);
            Glyph(batch, (Button)i, r, _hoverButton == (Button)i);
        }
        if (!Compact)
        {
            batch.Slice3(_track.x - Pad / 2f, _track.y - 2f, _track.width + Pad, _track.height + 4f, TrackPx, 8f);
        }
        batch.Apply(_back.sharedMesh);

        // Fights, disconnects and event ticks on the front layer.
        var ticks = new Batch();
        // An empty batch wipes the front mesh so old ticks do not linger in compact mode.
        if (Compact)
        {
            ticks.Apply(_front.sharedMesh);
            return;
        }
        float cy = _track.center.y;
        foreach (var c in ReplayTimeline.Combats)
        {
            // At least two pixels wide so a very short fight or disconnect still shows.
            float x = XAt(c.x), end = Mathf.Max(x + 2f, XAt(c.y));
            ticks.Rect(x, cy - CombatH / 2f, end - x, CombatH, WhitePx, CombatRed);
        }
        foreach (var g in ReplayTimeline.Gaps)
        {
            float x = XAt(g.x), end = Mathf.Max(x + 2f, XAt(g.y));
            ticks.Rect(x, cy - CombatH / 2f, end - x, CombatH, WhitePx, GapBlue);
        }
        // Starts below any real turn so the first non-fight event always draws a turn tick.
        int turn = int.MinValue;
        var points = ReplayTimeline.Points;
        for (int i = 0; i < points.Length; i++)
        {
            float x = XAt(points[i].Ms);
            var p = points[i];
            // Fight blocks never open a turn tick; attacks draw full fight height, other blocks
            // half.
            if (p.Kind == "cb")
            {
                float band = p.Verb == "attack" ? CombatH : 5f;
                ticks.Rect(x - 0.5f, cy - band / 2f, 1f, band, WhitePx, BlockTick);
            }
            else if (p.Turn != turn)
            {
                turn = p.Turn;
                ticks.Rect(x - 1f, cy - 8f - 3f, 2f, 22f, WhitePx, TurnTick);
            }
            else
            {
                ticks.Rect(x - 0.5f, cy - 3f, 1f, 6f, WhitePx, EventTick);
            }
        }
        ticks.Apply(_front.sharedMesh);
    }

    /// <summary>Draws a button's symbol as flat shapes over a drop shadow;
    /// the speed button shows its text instead.</summary>
    /// <param name="hover">Drawn brighter.</param>
    private static void Glyph(Batch b, Button button, Rect r, bool hover)
    {
        // A box at (x, y) sized bw x bh; y grows downward.
        Vector2[] Box(float x, float y, float bw, float bh) => new[]
        {
            new Vector2(x, y), new Vector2(x + bw, y),
            new Vector2(x + bw, y + bh), new Vector2(x, y + bh),
        };
        if (button == Button.Speed)
        {
            return;
        }
        var shapes = new List<Vector2[]>();
        float cx = r.center.x, cy = r.center.y;
        const float h = 14f;
        const float w = 11f;
        Vector2[] Tri(float x, bool left) => left
            ? new[]
        {
            new Vector2(x, cy), new Vector2(x + w, cy - h / 2f), new Vector2(x + w, cy + h / 2f),
        }
            : new[]
        {
            new Vector2(x, cy - h / 2f), new Vector2(x + w, cy), new Vector2(x, cy + h / 2f),
        };
        Vector2[] Bar(float x, float bw) => new[]
        {
            new Vector2(x, cy - h / 2f), new Vector2(x + bw, cy - h / 2f),
            new Vector2(x + bw, cy + h / 2f), new Vector2(x, cy + h / 2f),
        };
        switch (button)
        {
            case Button.PrevTurn: // |<<
                shapes.Add(Bar(cx - 9f, 3f));
                shapes.Add(Tri(cx - 6f, true));
                shapes.Add(Tri(cx + 1f, true));
                break;
            case Button.PrevEvent:
                shapes.Add(Tri(cx - w / 2f, true));
                break;
            case Button.Pause: // two bars, or a right triangle paused
                if (ReplayTimeline.Speed > 0f)
                {
                    shapes.Add(Bar(cx - 6f, 4f));
                    shapes.Add(Bar(cx + 2f, 4f));
                }
                else
                {
                    shapes.Add(Tri(cx - w / 2f + 1f, false));
                }
                break;
            case Button.NextEvent:
                shapes.Add(Tri(cx - w / 2f, false));
                break;
            case Button.NextTurn: // >>|
                shapes.Add(Tri(cx - w - 1f, false));
                shapes.Add(Tri(cx - 4f, false));
                shapes.Add(Bar(cx + 6f, 3f));
                break;
            case Button.Size: // compact: a square outline; full: one low bar
                if (Compact)
                {
                    float s = 6f, cut = 2.5f;
                    shapes.Add(Box(cx - s, cy - s, 2 * s, cut));
                    shapes.Add(Box(cx - s, cy + s - cut, 2 * s, cut));
                    shapes.Add(Box(cx - s, cy - s, cut, 2 * s));
                    shapes.Add(Box(cx + s - cut, cy - s, cut, 2 * s));
                }
                else
                {
                    shapes.Add(Box(cx - 6, cy + 3, 12, 3));
                }
                break;
            case Button.Bug:
                shapes.AddRange(BugGlyph.Shapes(new Vector2(cx, cy), 24f));
                break;
        }
        // A dark copy offset down and right under each shape gives it relief.
        foreach (var quad in shapes) b.Poly(quad, new Vector2(1, 1.5f), Shadow, Shadow);
        foreach (var quad in shapes) b.Poly(quad, Vector2.zero, hover ? GoldHover : Gold, hover ? Gold : GoldDark);
        if (button == Button.Bug)
        {
            b.Poly(BugGlyph.Split(new Vector2(cx, cy), 24f), Vector2.zero, Shadow, Shadow);
        }
    }

    #endregion

    #region Texts

    /// <summary>Writes the current time, the end time and the speed.</summary>
    private static void UpdateTexts()
    {
        float ms = ReplayTimeline.NowMs;
        _timeText.gameObject.SetActive(!Compact);
        _endText.gameObject.SetActive(!Compact);
        // The clocks sit either side of the timeline.
        if (!Compact)
        {
            // Centred 29 pixels past a 4-pixel gap after the last navigation button, the middle of
            // the 58-wide time slot.
            SetText(_timeText, ReplayTimeline.Clock(ms), ButtonRects[4].xMax + ButtonGap + 29f, UberText.AlignmentOptions.Center);
            SetText(_endText, ReplayTimeline.Clock(ReplayTimeline.EndMs), _track.xMax + GripW + 29f, UberText.AlignmentOptions.Center);
        }
        float speed = ReplayTimeline.Speed;
        // While paused, the speed shows the speed that resuming will use rather than zero.
        SetText(_speedText, Strings.F("bar.speed", Mathf.RoundToInt(speed > 0 ? speed : ReplayTimeline.ResumeSpeed)),
            ButtonRects[5].center.x, UberText.AlignmentOptions.Center);
    }

    private static void SetText(UberText text, string value, float x, UberText.AlignmentOptions align)
    {
        if (text == null)
        {
            return;
        }
        var tr = text.transform;
        // On the bar's middle line, lifted in front of the frame.
        var local = L(x, BarH / 2f, 20f);
        if (tr.localPosition != local)
        {
            tr.localPosition = local;
        }
        // Match the top bar clock's rotation and world scale, so the texts
        // read like it.
        if (_clock != null)
        {
            var theirs = _clock.lossyScale;
            // Rotation and scale are redone only when this text no longer matches the clock, since
            // matching sets localScale twice.
            if (tr.rotation != _clock.rotation || tr.lossyScale != theirs)
            {
                tr.rotation = _clock.rotation;
                tr.localScale = Vector3.one;
                var cancel = tr.lossyScale;
                tr.localScale = new Vector3(theirs.x / cancel.x, theirs.y / cancel.y, theirs.z / cancel.z);
            }
        }
        // Assigned only when changed.
        if (text.Text != value)
        {
            text.Text = value;
        }
        if (text.Alignment != align)
        {
            text.Alignment = align;
        }
        if (text.Anchor != UberText.AnchorOptions.Middle)
        {
            text.Anchor = UberText.AnchorOptions.Middle;
        }
    }

    #endregion
}
