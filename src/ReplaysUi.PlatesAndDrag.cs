/*
 * Builds the visual pieces of each replay row and runs the in-page layout editor's mouse handling.
 * PastGame turns a saved entry into the stats panel's data model, NewPlate makes a row's backing
 * plate, SetUpHand and PlaceHandIcon build and arrange the face-down hand with its count, and
 * AddWatchButton copies the stats button so that it plays the replay. Dragging works in each row
 * root's local x/z plane: RowPoint projects the mouse there, RowBox and HitTest find the smallest
 * box under it, BeginDrag records start values from Layout.Current by reflection, and Drag writes
 * snapped values back and calls ApplyLayout. _selected, _selectedRow, _dragMode, _dragStart,
 * _dragPivot and the _start fields are shared between these, so BeginDrag must run before Drag
 * reads them. DrawDragOverlay reads the same selection to draw outlines during GUI repaint.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using Blizzard.T5.AssetManager;
using Hearthstone.DataModels;
using Hearthstone.UI;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge;

// The replays page: every row holds one saved game's stats panel, with a WATCH replay
// button, over a plate painted from the template's art. An editor drags the parts.
internal static partial class ReplaysUi
{
    // The spell type given to hero powers, trinkets and the birth state of non-minion hand cards.
    private const SpellType CardSpell = (SpellType)145;

    // A plate for a row. Style four clones the header plate's own GameObject; the other
    // styles copy the roster's mesh with its uv narrowed to one cell of the sheet.
    private static GameObject NewPlate(Transform parent, RowParts src, bool worldRotation, int style)
    {
        // A row's template may be gone by a rebuild; there is nothing to clone.
        if (src?.Root == null) return null;
        // Style four needs only the cached header background, not the roster mesh, and yields null
        // until that background has been captured.
        if (style == 4)
        {
            if (_headerBg == null) return null;
            GameObject cloned = UnityEngine.Object.Instantiate(_headerBg.gameObject, parent, false);
            cloned.name = "ReplayPlate";
            // The clone takes on the header's active state, so it is switched on explicitly.
            cloned.SetActive(true);
            // World rotation follows the template's root; otherwise the plate keeps the
            // header's local rotation.
            if (worldRotation) cloned.transform.rotation = src.Root.rotation * _headerBg.transform.localRotation;
            else cloned.transform.localRotation = _headerBg.transform.localRotation;
            return cloned;
        }
        // Every other style indexes PlateUv and needs a roster mesh to copy; without one no plate
        // is made.
        MeshFilter source = src.Roster;
        if (source == null || source.sharedMesh == null) return null;
        // The mesh is copied so that rewriting its uv leaves the roster's shared mesh untouched.
        Mesh sheet = UnityEngine.Object.Instantiate(source.sharedMesh);
        Vector2[] uv = sheet.uv;
        Rect cell = PlateUv[style];
        // Each uv coordinate in 0 to 1 is mapped into the cell; for a cell with xMin 0.5 and width
        // 0.5, a u of 0.4 becomes 0.5 + 0.4 × 0.5 = 0.7.
        for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(cell.xMin + uv[i].x * cell.width, cell.yMin + uv[i].y * cell.height);
        sheet.uv = uv;
        GameObject plate = new GameObject("ReplayPlate");
        // The plate takes the roster's layer, and PageCamera finds the camera by layer, so the
        // plate is drawn by the same camera as the row.
        plate.layer = source.gameObject.layer;
        plate.transform.SetParent(parent, false);
        if (worldRotation) plate.transform.rotation = src.Root.rotation * source.transform.localRotation;
        else plate.transform.localRotation = source.transform.localRotation;
        plate.AddComponent<MeshFilter>().sharedMesh = sheet;
        // Reusing the roster's material keeps the same sheet texture; only the copied uv pick a
        // different cell.
        plate.AddComponent<MeshRenderer>().sharedMaterial = source.GetComponent<MeshRenderer>().sharedMaterial;
        return plate;
    }

    // The first row whose roster mesh is built.
    private static ReplaysUi.RowParts AnyBuiltRow()
    {
        // Checks rows in AllParts order and returns null when none has a root, a roster and a
        // mesh.
        foreach (ReplaysUi.RowParts part in AllParts)
            if (part.Root != null && part.Roster != null && part.Roster.sharedMesh != null)
            {
                return part;
            }
        return null;
    }

    // Place 1 to 8 runs green, yellow, red; no place is white.
    internal static Color PlaceColor(int place)
    {
        if (place <= 0) return Color.white;
        // t runs from 0 at place 1 to 1 at place 8; place 4 gives 3/7 ≈ 0.43, a green-to-yellow
        // blend at 0.86, and places above 8 clamp to red.
        float t = Mathf.Clamp01((float)(place - 1) / 7f);
        Color green = new Color(0.35f, 0.85f, 0.3f), yellow = new Color(0.95f, 0.85f, 0.25f), red = new Color(0.9f, 0.25f, 0.2f);
        // The first half of the range blends green to yellow and the second half blends
        // yellow to red. Each half is stretched back to 0 to 1.
        if (!(t < 0.5f)) return Color.Lerp(yellow, red, (t - 0.5f) * 2f);
        return Color.Lerp(green, yellow, t * 2f);
    }

    internal static Color ParseColor(string hex, Color fallback)
    {
        // Null, empty or unparsable text all give the fallback; otherwise ColorUtility's HTML
        // parsing decides the colour, as in "#FF8800".
        return string.IsNullOrEmpty(hex) || !ColorUtility.TryParseHtmlString(hex, out var c) ? fallback : c;
    }

    private static BaconPastGameStatsDataModel PastGame(ReplayLibrary.Entry e)
    {
        // The hero's card id stays as the name when the def lookup returns null or throws.
        string heroName = e.Hero;
        try
        {
            heroName = DefLoader.Get()?.GetEntityDef(e.Hero)?.GetName() ?? e.Hero;
        }
        catch { }
        DataModelList<CardDataModel> minions = new DataModelList<CardDataModel>();
        // Board minions keep their saved order, each carrying stats, golden premium and keyword
        // badges.
        foreach (ReplayLibrary.Minion m in e.Board)
        {
            minions.Add(new CardDataModel
            {
                CardId = m.Card,
                Attack = m.Attack,
                Health = m.Health,
                Premium = m.Golden ? TAG_PREMIUM.GOLDEN : TAG_PREMIUM.NORMAL,
                SpellTypes = KeywordSpells(m),
            });
        }
        // Each hero power and trinket slot reads its own tag overrides by key: h0, h1, t0 and t1.
        // An empty first hero power slot falls back to HeroOwnPower.
        return new BaconPastGameStatsDataModel
        {
            Hero = new CardDataModel { CardId = e.Hero, Premium = TAG_PREMIUM.NORMAL },
            HeroName = heroName,
            Place = e.Place,
            Minions = minions,
            HeroPower = Card(e.HeroPowers, 0, CardSpell, e.TagsOf("h0")) ?? HeroOwnPower(e.Hero),
            DualHeroPower = Card(e.HeroPowers, 1, CardSpell, e.TagsOf("h1")),
            Trinket1 = Card(e.Trinkets, 0, CardSpell, e.TagsOf("t0")),
            Trinket2 = Card(e.Trinkets, 1, CardSpell, e.TagsOf("t1")),
        };
    }

    // The badge spells a minion's keyword letters stand for.
    private static DataModelList<SpellType> KeywordSpells(ReplayLibrary.Minion m)
    {
        DataModelList<SpellType> spells = new DataModelList<SpellType>();
        string k = m.Keywords ?? "";
        // T adds a tier badge, tier 7 for a golden minion and tier 6 otherwise.
        if (k.IndexOf('T') >= 0) spells.Add(m.Golden ? SpellType.BACON_TIER_7 : SpellType.BACON_TIER_6);
        if (k.IndexOf('D') >= 0) spells.Add((SpellType)9);
        if (k.IndexOf('W') >= 0) spells.Add((SpellType)32);
        if (k.IndexOf('R') >= 0) spells.Add(SpellType.BACON_DEATHRATTLE);
        if (k.IndexOf('S') >= 0) spells.Add(SpellType.BACON_BATTLECRY);
        // P and V are exclusive: when both letters appear only P's badge is added.
        if (k.IndexOf('P') >= 0) spells.Add((SpellType)76);
        else if (k.IndexOf('V') >= 0) spells.Add(SpellType.HP_5713);
        return spells;
    }

    // The card for the i-th id, if any, with an optional spell type and tag overrides.
    private static CardDataModel Card(List<string> ids, int i, SpellType? spell, List<KeyValuePair<int, int>> tags = null)
    {
        // An index past the list or an empty id gives null, which leaves that panel slot empty.
        if (i >= ids.Count || string.IsNullOrEmpty(ids[i])) return null;
        CardDataModel card = new CardDataModel { CardId = ids[i], Premium = TAG_PREMIUM.NORMAL };
        // Only the given spell type is set; a null spell leaves the model's spell types as built.
        if (spell != null) card.SpellTypes = new DataModelList<SpellType> { (SpellType)spell };
        // Each key/value pair becomes a tag override, with the key cast straight to GAME_TAG.
        if (tags != null)
            foreach (KeyValuePair<int, int> t in tags)
                card.GameTagOverrides.Add(new GameTagValueDataModel
                {
                    GameTag = (GAME_TAG)t.Key,
                    Value = t.Value,
                });
        return card;
    }

    // Whether the card is a Battlegrounds trinket; false when its def can't be read.
    private static bool IsTrinket(string cardId)
    {
        // A missing loader, a missing def and a thrown exception all give false.
        try { return DefLoader.Get()?.GetEntityDef(cardId)?.IsBattlegroundTrinket() ?? false; }
        catch { return false; }
    }

    // A copy of the stats panel's button. Once its widget is ready, the text becomes WATCH
    // and a release hides the page and starts the replay.
    private static Transform AddWatchButton(WidgetInstance row, Transform root, string id)
    {
        // Without a captured stats button there is nothing to copy, and no button is made.
        if (_statsButton == null) return null;
        WidgetInstance button = WidgetInstance.Create(AssetOf(_statsButton), false);
        button.name = "WatchButton";
        button.transform.SetParent(root, false);
        button.gameObject.layer = row.gameObject.layer;
        // The edits wait for the ready callback, because the copy's UIBButton and clickables are
        // searched for only after the widget has loaded.
        button.RegisterReadyListener(_ =>
        {
            // Clearing the copied released-state actions leaves the release listener below as the
            // action added here when the button is released.
            StripReleasedActions(button.gameObject);
            UIBButton b = button.GetComponentInChildren<UIBButton>(true);
            b.SetText(Localization.Strings.T("lobby.watch"));
            Localization.Fit.Label(b.m_ButtonText, false);
            b.AddEventListener(UIEventType.RELEASE, e =>
            {
                HidePage();
                // The entry id is captured by the closure, so each row's button plays its own
                // replay.
                ReplayLibrary.Watch(id);
            });
        });
        return button.transform;
    }

    private static string AssetOf(WidgetInstance w)
    {
        // Both fields are private and are read through Harmony's Traverse; a missing template or
        // empty asset string logs a warning and gives null.
        object widgetTemplate = Traverse.Create(w).Field("m_widgetTemplate").GetValue();
        string asset = widgetTemplate == null ? null : Traverse.Create(widgetTemplate).Field("AssetString").GetValue<string>();
        if (string.IsNullOrEmpty(asset)) Plugin.Log.LogWarning("Replays: no asset string on " + w.name);
        return (!string.IsNullOrEmpty(asset)) ? asset : null;
    }

    // Clears the stored actions of every clickable's "released" state.
    private static void StripReleasedActions(GameObject go)
    {
        foreach (Clickable c in go.GetComponentsInChildren<Clickable>(true))
        {
            // Clickables whose state list can't be read as an IList are skipped.
            IList states = Traverse.Create(c).Field("m_stateCollection").Field("m_states").GetValue() as IList;
            if (states != null)
                foreach (object s in states)
                {
                    Traverse state = Traverse.Create(s);
                    // The double negative means the name equals "released"; every other state
                    // keeps its actions.
                    if (!(state.Field("m_name").GetValue<string>() != "released"))
                        (state.Field("m_actions").GetValue() as IList)?.Clear();
                }
        }
    }

    // ----------------------------------------------------------------------
    // Part lookup and geometry.
    // ----------------------------------------------------------------------

    // The first descendant with the given name, active or not.
    private static Transform Find(Transform root, string name)
    {
        if (root == null) return null;
        // The search includes the root itself and inactive children and returns the first match in
        // hierarchy order.
        foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            if (t.name == name) return t;
        return null;
    }

    private static Bounds RendererBounds(GameObject go)
    {
        Renderer[] rs = go.GetComponentsInChildren<Renderer>();
        // Only active renderers count; with none, the result is a zero-size box at the object's
        // position.
        if (rs.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
        Bounds b = rs[0].bounds;
        for (var i = 1; i < rs.Length; i++) b.Encapsulate(rs[i].bounds);
        return b;
    }

    /// <summary>
    /// Layout field names are built from the tab name; for a tab "Title" they are TitleX, TitleZ,
    /// TitleScale, TitlePlateW and TitlePlateH. Objects yields the text and its plate, the plate
    /// entry null when the text has none, and an empty array when the row has no such text.
    /// </summary>
    private static DragTarget TextTarget(string name, Func<RowParts, RowText> text) => new DragTarget
    {
        Tab = name,
        X = name + "X",
        Z = name + "Z",
        Size = name + "Scale",
        W = name + "PlateW",
        H = name + "PlateH",
        Objects = (RowParts p) => { RowText t = text(p); return t != null ? new Transform[] { t.T, t.Plate != null ? t.Plate.transform : null } : new Transform[0]; },
    };

    /// <summary>
    /// For a sized, bounded target this reads the Layout field named tab + "Plate"; it must be a
    /// float, and 0.4 rounds to 0 (no plate) while 0.6 rounds to 1 (plate).
    /// </summary>
    private static bool HasPlate(ReplaysUi.DragTarget d)
    {
        if (d.Size != null && d.W != null)
        {
            object value = ReplaysUi.Field(d.Tab + "Plate");
            if (value is float f)
                return Mathf.RoundToInt(f) > 0;
        }
        return false;
    }

    // Runs only while the editor and the page show. Everything runs in the row's local
    // plane, where the parts keep the fixed relationships the layout gave them.
    internal static void DragUpdate()
    {
        // Hiding the editor or the page cancels any drag in progress.
        if (!ReplaysEditor.Visible || !PageShown)
        {
            _dragMode = DragMode.None;
            return;
        }
        Vector3 mouse = Input.mousePosition;
        // A press over the editor panel neither selects nor starts a drag.
        if (Input.GetMouseButtonDown(0) && !PanelInputBlock.OverEditorPanel())
        {
            // A handle press with a selection always resizes; otherwise the smallest box
            // under the cursor is selected and moved.
            if (_selected != null && _selectedRow != null && OverHandle(_selectedRow, _selected, mouse)) BeginDrag(DragMode.Resize, _selectedRow, _selected);
            else
            {
                RowParts row;
                DragTarget hit = HitTest(mouse, out row);
                if (hit != null)
                {
                    _selected = hit;
                    _selectedRow = row;
                    ReplaysEditor.SelectTab(hit.Tab);
                    BeginDrag(DragMode.Move, row, hit);
                }
            }
        }
        // The drag lasts while the left button is held; letting go resets the mode.
        if (_dragMode != DragMode.None && Input.GetMouseButton(0))
        {
            if (_selectedRow?.Root != null && RowPoint(_selectedRow, mouse, out var now))
            {
                // delta is the cursor's travel in row-local units since the press. If the plane
                // can't be hit this frame, the mode stays set and the next frame tries again.
                ReplaysUi.Drag(now - _dragStart, now);
                return;
            }
        }
        else _dragMode = DragMode.None;
    }

    // Whether the left button would grab a box: the selection's handle or any target under the cursor.
    internal static bool DragWouldGrab()
    {
        RowParts row;
        // Mirrors the press branch of DragUpdate without changing any state; it does not check the
        // editor panel.
        if (!ReplaysEditor.Visible || !PageShown) return false;
        Vector3 mouse = Input.mousePosition;
        if (_selected != null && _selectedRow != null && OverHandle(_selectedRow, _selected, mouse)) return true;
        return HitTest(mouse, out row) != null;
    }

    private static void BeginDrag(DragMode mode, RowParts row, DragTarget d)
    {
        // If the press point can't be projected onto the row plane, nothing is recorded and the
        // mode is left unchanged.
        if (!RowPoint(row, Input.mousePosition, out _dragStart)) return;
        _dragMode = mode;
        // These unboxing casts need the named Layout fields to exist and be floats; X and Z are
        // always read, while Size, W and H fall back to 0 when the target has none.
        _startX = (float)Field(d.X);
        _startZ = (float)Field(d.Z);
        _startSize = d.Size != null ? (float)Field(d.Size) : 0f;
        _startW = d.W != null ? (float)Field(d.W) : 0f;
        _startH = d.H != null ? (float)Field(d.H) : 0f;
        Transform o = FirstObject(row, d);
        // Where the grabbed object sits, in row coords, proportional resize's pivot.
        _dragPivot = o != null ? row.Root.InverseTransformPoint(o.position) : _dragStart;
    }

    private static void Drag(Vector3 delta, Vector3 at)
    {
        DragTarget d = _selected;
        if (_dragMode == DragMode.Move)
        {
            // Moving adds the row-local travel to the start offsets, snapped to 0.05 steps.
            SetField(d.X, Snap(_startX + delta.x));
            SetField(d.Z, Snap(_startZ + delta.z));
        }
        else if (d.W != null && (d.Size == null || HasPlate(d)))
        {
            // Bounded targets keep the near corner fixed and stretch the box toward the
            // cursor; offsets absorb the half-step.
            float w = Mathf.Max(1f, _startW + delta.x);
            // Width and height never fall below 1 unit.
            float h = Mathf.Max(1f, _startH + delta.z);
            SetField(d.W, Snap(w));
            SetField(d.H, Snap(h));
            // With startW 4, startX 1 and delta.x 1, w becomes 5 and X becomes 1.5, so the near
            // edge stays at 1 − 2 = 1.5 − 2.5 = −1.
            SetField(d.X, Snap(_startX + (w - _startW) / 2f));
            SetField(d.Z, Snap(_startZ + (h - _startH) / 2f));
        }
        else if (d.Size != null)
        {
            // Size scales by the ratio of the cursor's distances from the pivot; starting 1 unit
            // away and now 1.5 away, a size of 0.8 becomes 1.2, rounded to hundredths and clamped
            // to 0.05 to 20.
            Vector2 before = new Vector2(_dragStart.x - _dragPivot.x, _dragStart.z - _dragPivot.z);
            Vector2 after = new Vector2(at.x - _dragPivot.x, at.z - _dragPivot.z);
            // A press within half a unit of the pivot is ignored, because a tiny starting distance
            // would make the ratio jump.
            if (before.magnitude < 0.5f) return;
            SetField(d.Size, Mathf.Clamp(Mathf.Round(_startSize * after.magnitude / before.magnitude * 100f) / 100f, 0.05f, 20f));
        }
        // The whole layout is reapplied on every drag frame, so rows follow the edited fields at
        // once.
        ReplaysUi.ApplyLayout();
    }

    /// <summary>
    /// 1.234 → 24.68 → 25 → 1.25.
    /// </summary>
    private static float Snap(float v) => Mathf.Round(v * 20f) / 20f;

    /// <summary>
    /// Looks up public instance fields of Layout by name; an unknown name gives null here, and
    /// SetField does nothing for it.
    /// </summary>
    private static object Field(string name) => typeof(ReplaysUi.Layout).GetField(name)?.GetValue(ReplaysUi.Layout.Current);

    /// <summary>
    /// The value is set as a float, so the named field must be a float.
    /// </summary>
    private static void SetField(string name, float v) => typeof(ReplaysUi.Layout).GetField(name)?.SetValue(ReplaysUi.Layout.Current, v);

    // The smallest box under the cursor among the shown rows; the background counts a
    // thousand times its area, so anything over it wins.
    private static DragTarget HitTest(Vector3 mouse, out RowParts row)
    {
        row = null;
        DragTarget best = null;
        float bestArea = float.MaxValue;
        foreach (RowParts p in Parts)
        {
            // Rows whose camera is missing or whose plane the ray misses are skipped.
            if (p.Root == null || !RowPoint(p, mouse, out var at)) continue;
            foreach (DragTarget d in DragTargets)
            {
                if (!RowBox(p, d, out var box) || !box.Contains(new Vector2(at.x, at.z))) continue;
                // A 10 by 4 background counts as 40,000, so a 6 by 6 box of area 36 over it wins;
                // on equal areas the first one found is kept.
                float area = box.width * box.height * (d.Tab == "Background" ? 1000f : 1f);
                if (area < bestArea)
                {
                    bestArea = area;
                    best = d;
                    row = p;
                }
            }
        }
        return best;
    }

    // The target's first live object.
    private static Transform FirstObject(RowParts p, DragTarget d)
    {
        // Objects may hold null entries, and those are skipped along with inactive ones.
        foreach (Transform t in d.Objects(p))
            if (t != null && t.gameObject.activeInHierarchy) return t;
        return null;
    }

    // The box a drag target covers in row-local space: the union of the bounds each
    // renderer's corners project onto it. A target with nothing showing has no box.
    private static bool RowBox(RowParts p, DragTarget d, out Rect box)
    {
        box = default(Rect);
        var seeded = false;
        float xMin = 0f, zMin = 0f, xMax = 0f, zMax = 0f;
        foreach (Transform t in d.Objects(p))
        {
            if (t == null || !t.gameObject.activeInHierarchy) continue;
            // Only active, enabled renderers count, and near-zero-size bounds are dropped so that
            // empty renderers don't stretch the box.
            foreach (Renderer r in t.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled) continue;
                Bounds b = r.bounds;
                if (b.size.sqrMagnitude < 1e-6f) continue;
                for (var c = 0; c < 8; c++)
                {
                    // The low three bits of c pick the sign on x, y and z; c = 5 gives (+x, −y,
                    // +z), so all eight corners are visited.
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // The local y is dropped; the Rect stores row-local x and z, with z in its y
                    // slot.
                    Vector3 local = p.Root.InverseTransformPoint(corner);
                    if (!seeded) { xMin = xMax = local.x; zMin = zMax = local.z; seeded = true; continue; }
                    xMin = Mathf.Min(xMin, local.x);
                    xMax = Mathf.Max(xMax, local.x);
                    zMin = Mathf.Min(zMin, local.z);
                    zMax = Mathf.Max(zMax, local.z);
                }
            }
        }
        if (!seeded) return false;
        box = Rect.MinMaxRect(xMin, zMin, xMax, zMax);
        return true;
    }

    private static Camera PageCamera(RowParts p) { return CameraUtils.FindFirstByLayer((p.Root).gameObject.layer); }

    // Mouse → the row's plane at its own level, in row-local coordinates.
    private static bool RowPoint(RowParts p, Vector3 mouse, out Vector3 at)
    {
        at = default(Vector3);
        Camera cam = PageCamera(p);
        if (cam == null) return false;
        Ray ray = cam.ScreenPointToRay(mouse);
        // The plane passes through the root's position with the root's up as its normal; a ray
        // that is parallel to it or points away gives false.
        Plane plane = new Plane((p.Root).up, (p.Root).position);
        float hit;
        if (!plane.Raycast(ray, out hit)) return false;
        at = (p.Root).InverseTransformPoint(ray.GetPoint(hit));
        return true;
    }

    // The box's extremes on screen; a rotated frame's screen box is its corners' box.
    private static bool ScreenBox(RowParts p, DragTarget d, out Rect rect)
    {
        rect = default(Rect);
        Camera cam = PageCamera(p);
        if (cam == null || !RowBox(p, d, out var b)) return false;
        var xMin = float.MaxValue;
        var yMin = float.MaxValue;
        var xMax = float.MinValue;
        var yMax = float.MinValue;
        foreach (Vector2 corner in new Vector2[] { new Vector2(b.xMin, b.yMin), new Vector2(b.xMax, b.yMin), new Vector2(b.xMin, b.yMax), new Vector2(b.xMax, b.yMax) })
        {
            // Box corners are placed at local height 0 before projecting to the screen.
            Vector3 screen = cam.WorldToScreenPoint(p.Root.TransformPoint(new Vector3(corner.x, 0f, corner.y)));
            // Screen points count y from the bottom, while GUI rects count it from the top, so y
            // is flipped.
            var y = (float)Screen.height - screen.y;
            xMin = Mathf.Min(xMin, screen.x);
            xMax = Mathf.Max(xMax, screen.x);
            yMin = Mathf.Min(yMin, y);
            yMax = Mathf.Max(yMax, y);
        }
        rect = Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        return true;
    }

    private static bool OverHandle(ReplaysUi.RowParts p, ReplaysUi.DragTarget d, Vector3 mouse)
    {
        Rect r;
        // The handle is the box's top-right corner in GUI space; the mouse y is flipped the same
        // way and must fall within HandlePx pixels.
        return ScreenBox(p, d, out r) && Vector2.Distance(new Vector2(mouse.x, Screen.height - mouse.y), new Vector2(r.xMax, r.yMin)) <= HandlePx;
    }

    // Outlines the hovered box faintly and the selected one with its corner handle.
    internal static void DrawDragOverlay()
    {
        // GUI.DrawTexture is used only on Repaint events; other events draw nothing.
        if (Event.current.type != EventType.Repaint || !PageShown) return;
        // The three 1×1 textures are made once, on the first repaint.
        if (_outline == null)
        {
            _outline = Solid(new Color(1f, 0.83f, 0.42f, 1f));
            _outlineFaint = Solid(new Color(1f, 0.95f, 0.8f, 0.55f));
            _handle = Solid(new Color(1f, 0.83f, 0.42f, 1f));
        }
        Vector3 mouse = Input.mousePosition;
        // The faint hover outline shows only when no drag is running and the cursor is not over
        // the editor panel.
        if (_dragMode == DragMode.None && !PanelInputBlock.OverEditorPanel())
        {
            RowParts row;
            DragTarget hit = HitTest(mouse, out row);
            // The hovered box is skipped when it is the current selection in the same row, since
            // that box gets the full outline below.
            if (hit != null && (hit != _selected || row != _selectedRow) && ScreenBox(row, hit, out var faint))
                Frame(faint, _outlineFaint, 1f);
        }
        if (_selected != null && _selectedRow?.Root != null && ScreenBox(_selectedRow, _selected, out var rect))
        {
            Frame(rect, _outline, 2f);
            // The handle square is centred on the top-right corner, where OverHandle measures
            // from.
            GUI.DrawTexture(new Rect(rect.xMax - HandlePx / 2f, rect.yMin - HandlePx / 2f, HandlePx, HandlePx), _handle);
        }
    }

    private static void Frame(Rect r, Texture2D t, float w)
    {
        // Four strips w pixels thick, drawn inside the rect's top, bottom, left and right edges.
        GUI.DrawTexture(new Rect(r.x, r.y, r.width, w), t);
        GUI.DrawTexture(new Rect(r.x, r.yMax - w, r.width, w), t);
        GUI.DrawTexture(new Rect(r.x, r.y, w, r.height), t);
        GUI.DrawTexture(new Rect(r.xMax - w, r.y, w, r.height), t);
    }

    private static Texture2D Solid(Color c)
    {
        // A 1×1 texture that DrawTexture stretches to any rect.
        Texture2D t = new Texture2D(1, 1);
        t.SetPixel(0, 0, c);
        t.Apply();
        return t;
    }

    /// <summary>
    /// Smooth ease on 0 to 1: 0.25 gives 0.15625 and 0.5 gives 0.5.
    /// </summary>
    private static float Ease(float s) => Mathf.SmoothStep(0, 1, s);

    // ----------------------------------------------------------------------
    // The hand: the player's cards as face-down backs, with a count over the hero's name.
    // ----------------------------------------------------------------------

    private static void SetUpHand(RowParts p, ReplayLibrary.Entry entry, Transform heroName)
    {
        // With an empty hand or no row root, nothing is built and p.Hand is left as it was.
        if (entry.Hand.Count == 0 || p.Root == null) return;
        HandParts hand = new HandParts { Entries = entry.Hand };
        Transform icon = new GameObject("ReplayHandIcon").transform;
        icon.SetParent(p.Root, false);
        // Two card backs are loaded; a failed or thrown load ends the loop, so the icon may hold
        // fewer, and exceptions are logged.
        for (var i = 0; i < 2; i++)
        {
            GameObject back = null;
            try { back = CardBackManager.Get()?.LoadCardBackByIndex(ClassicCardBack, false, "Card_Hidden.prefab:1a94649d257bc284ca6e2962f634a8b9", false)?.m_GameObject; }
            catch (Exception e) { Plugin.Log.LogWarning("Replays hand: card back: " + e.Message); }
            if (back == null) break;
            back.name = "ReplayHandBack" + i;
            back.transform.SetParent(icon, false);
        }
        hand.Icon = icon;
        // The count label is made only when a hero name transform is given.
        if (heroName != null) hand.Count = NewText(heroName, "ReplayHandCount", entry.Hand.Count.ToString(), icon);
        p.Hand = hand;
        // The new icon is placed at once with the current layout.
        PlaceHandIcon(p, ReplaysUi.Layout.Current);
    }

    // A hand actor with a clone of the card's def, so attack and health can be set
    // without a live entity.
    private static Actor HandActor(ReplayLibrary.Minion m, int layer)
    {
        try
        {
            // A missing def gives null, and any exception below is logged and also gives null.
            EntityDef def = DefLoader.Get()?.GetEntityDef(m.Card);
            if (def == null) return null;
            TAG_PREMIUM premium = m.Golden ? TAG_PREMIUM.GOLDEN : TAG_PREMIUM.NORMAL;
            GameObject go = AssetLoader.Get().InstantiatePrefab(ActorNames.GetHandActor(def, premium), AssetLoadingOptions.IgnorePrefabPosition);
            Actor a = go != null ? go.GetComponent<Actor>() : null;
            if (a == null) return null;
            bool minion = def.IsMinion();
            a.SetIgnoreGameEntity(true);
            // The def is set on the actor first, and the attack and health tags are then written
            // to that clone; UpdateAllComponents afterwards refreshes the visuals.
            EntityDef clone = def.Clone();
            a.SetEntityDef(clone);
            if (minion)
            {
                clone.SetTag(GAME_TAG.ATK, m.Attack);
                clone.SetTag(GAME_TAG.HEALTH, m.Health);
            }
            a.SetPremium(premium);
            // Non-minion cards get the CardSpell birth state instead of stat changes.
            if (!minion) a.ActivateSpellBirthState(CardSpell);
            a.ToggleCollider(true);
            a.UpdateAllComponents(true);
            if (minion)
            {
                // Minions hide mana and cost and show their tavern tier; other cards hide only the
                // mana object.
                if (a.m_manaObject != null) a.m_manaObject.gameObject.SetActive(false);
                if (a.m_costTextMesh != null) a.m_costTextMesh.gameObject.SetActive(false);
                a.ShowTavernTierSpell();
            }
            else if (a.m_manaObject != null) a.m_manaObject.gameObject.SetActive(false);
            a.SetUnlit();
            go.name = "ReplayHandCard";
            // The whole prefab moves to the row's layer so the page camera draws it.
            SetLayer(go, layer);
            return a;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Replays hand: " + m.Card + ": " + e.Message); return null; }
    }

    private static void PlaceHandIcon(RowParts p, Layout l)
    {
        HandParts h = p.Hand;
        if (h?.Icon == null) return;
        // The icon sits on the row plane at HandX, HandZ.
        h.Icon.localPosition = new Vector3(l.HandX, 0f, l.HandZ);
        var n = 0;
        foreach (Transform back in h.Icon)
        {
            // Only the card backs are arranged; the count label, also a child of the icon, is
            // skipped.
            if (!back.name.StartsWith("ReplayHandBack")) continue;
            // Backs are moved to the row's layer again if the row's layer has changed.
            if ((back).gameObject.layer != (p.Root).gameObject.layer) SetLayer((back).gameObject, (p.Root).gameObject.layer);
            SizeTo(p, back, back.GetComponent<Actor>(), l.HandScale);
            // With HandTilt 10 the first back turns −10° and the second +5°; they sit ±0.12 ×
            // HandScale apart, the second raised 0.05 to lie on top.
            back.localRotation = Quaternion.Euler(0f, (n == 0) ? -l.HandTilt : l.HandTilt * 0.5f, 0f);
            back.localPosition = new Vector3((n == 0) ? -l.HandScale * 0.12f : l.HandScale * 0.12f, n * 0.05f, 0f);
            n++;
        }
        if (h.Count?.T != null)
        {
            RowText t = h.Count;
            t.T.localScale = Vector3.one * l.HandCountScale;
            t.Text.Anchor = UberText.AnchorOptions.Middle;
            t.Text.Alignment = UberText.AlignmentOptions.Center;
            // Width is divided by the label's scale so the scaled label spans HandScale; HandScale
            // 2 at scale 0.5 gives width 4, shown as 2. The 0.01 floor avoids dividing by zero.
            t.Text.Width = l.HandScale / Mathf.Max(0.01f, l.HandCountScale);
            t.Text.TextColor = ParseColor(l.HandCountColor, t.Default);
            t.T.localPosition = new Vector3(0f, 0.5f, 0f);
            // The label is first placed at the icon's centre, then its measured text centre is
            // read through a private method and carried into icon space.
            Vector3 c = Traverse.Create(t.Text).Method("GetTextCenter").GetValue<Vector3>();
            Vector3 off = h.Icon.InverseTransformVector(t.T.TransformVector(c));
            // Shifting by the negated offset puts the visible text's centre over the icon on x and
            // z, keeping the height of 0.5.
            t.T.localPosition = new Vector3(-off.x, 0.5f, -off.z);
        }
    }
}
