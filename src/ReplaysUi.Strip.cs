using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Blizzard.T5.AssetManager;
using HarmonyLib;
using Hearthstone.UI;
using HsPuzzleBridge.Localization;
using UnityEngine;

namespace HsPuzzleBridge
{
    // The strip over the rows (the view's size, Settings, Import, the sort), the way between the
    // views (tabs, or arrows beside the title), the empty lists with their ?, and each row's star.
    internal static partial class ReplaysUi
    {
        /// What a press on the layout editor's boxes does while the button is held.
        enum DragMode { None, Move, Resize }

        static Mesh _starMesh;
        static Material _starLit;
        static Material _starDim;
        static Mesh _tabMesh;

        /// <summary>
        /// The real games of Recent: its catalog's rows, seed rows left out (the settings popup
        /// asks before keeping fewer than these).
        /// </summary>
        internal static int RealGames => ReplayLibrary.RecentIds.Count;

        /// <summary>
        /// Builds the strip once the page is set up. It stands where the first slot stood, with
        /// the slot's turn and scale, so the layout's strip numbers read like the rows' own.
        /// </summary>
        static void CreateStrip()
        {
            if (_strip != null || _rowsParent == null || _slot1 == null) { return; }
            var go = new GameObject("ReplayStrip") { layer = _slot1.gameObject.layer };
            _strip = go.transform;
            _strip.SetParent(_rowsParent, false);
            _strip.localPosition = _slot1.localPosition;
            _strip.localRotation = _slot1.localRotation;
            _strip.localScale = _slot1.localScale;

            // The strip's texts are copies of the row's hero name, as the place, date and length
            // are, so they share the rows' font and colours.
            _stripTextSource = Find(_slot1, "HeroName");
            if (_stripTextSource != null)
            {
                _sizeText = NewText(_stripTextSource, "ReplaySize", ViewSize(ReplayLibrary.Current) ?? "", _strip);
                Fit.Label(_sizeText.Text, false);
            }
            else
            {
                Plugin.Log.LogWarning("Replays strip: no HeroName in the row template; no size or empty texts");
            }

            _settings = StripButton("ReplaySettings", "page.settings", GearIcon, ReplaysOptions.Show);
            _importButton = StripButton("ReplayImport", "page.import", ImportIcon, PickImport);
            PlaceStripIcons();

            CreateSortDropdown();
            ShowSortButton();

            CreateViewControls();
            PlaceStrip(Layout.Current);
            ColourStrip();
            ShowView();
            Plugin.Log.LogInfo("Replays strip built" + (HasTabs ? " with tabs" : _arrowPrev != null ? " with arrows" : ""));
        }

        /// <summary>
        /// A copy of the stats button, as each row's Watch is, labelled and given its icon once
        /// its widget is ready; a release runs `onRelease`.
        /// </summary>
        static Transform StripButton(string name, string key, Func<Color, GameObject> icon, Action onRelease)
        {
            string asset = _statsButton != null ? AssetOf(_statsButton) : null;
            if (asset == null) { return null; }
            var w = WidgetInstance.Create(asset, false);
            w.name = name;
            w.transform.SetParent(_strip, false);
            w.gameObject.layer = _strip.gameObject.layer;
            w.RegisterReadyListener(_ =>
            {
                try
                {
                    // The stats prefab's own release actions would open the stats page.
                    StripReleasedActions(w.gameObject);
                    var button = w.GetComponentInChildren<UIBButton>(true);
                    if (button == null)
                    {
                        Plugin.Log.LogWarning("Replays strip: " + name + " has no UIBButton");
                        return;
                    }
                    button.SetText(Strings.T(key));
                    Fit.Label(button.m_ButtonText, false);
                    button.AddEventListener(UIEventType.RELEASE, e => onRelease());
                    AddStripIcon(w.transform, button.m_ButtonText, icon);
                    PlaceStrip(Layout.Current);
                    PlaceStripIcons();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Replays strip " + name + ": " + ex);
                }
            });
            return w.transform;
        }

        /// <summary>
        /// The way between the views where tabs can't be built: an arrow each side of the title,
        /// the left one to the view before, the right one to the view after.
        /// </summary>
        static void CreateViewArrows()
        {
            if (_arrowPrev != null) { return; }
            if (_title == null)
            {
                Plugin.Log.LogWarning("Replays: no title to put the view arrows beside");
                return;
            }
            // The arrows take the title's colour when hovered and the tabs' idle colour at rest.
            var idle = Glyph.Plain(ParseColor(Layout.Current.TabIdleColor, Color.Lerp(_title.TextColor, new Color(0.62f, 0.52f, 0.4f), 0.6f)));
            var lit = Glyph.Plain(_title.TextColor);
            // one triangle pointing up the page; PlaceViewControls turns it each way
            var shape = new[] { new[] { new Vector2(0f, -0.45f), new Vector2(0.4f, 0.35f), new Vector2(-0.4f, 0.35f) } };
            var mesh = Glyph.Build("TitleArrow", shape, null, true, idle);
            var hover = Glyph.Build("TitleArrow", shape, null, true, lit);
            _arrowUnit = Mathf.Max(mesh.bounds.size.x, mesh.bounds.size.z);
            _arrowPrev = RowGlyph(_title.transform.parent, "ReplayArrowPrev", mesh, hover, () => ReplayLibrary.Show(ReplayLibrary.Prev));
            _arrowNext = RowGlyph(_title.transform.parent, "ReplayArrowNext", mesh, hover, () => ReplayLibrary.Show(ReplayLibrary.Next));
            Plugin.Log.LogInfo("Replays: view arrows beside the title");
        }

        /// <summary>
        /// Lays the three tabs over the frame: each plate is the painted title plate (its outline
        /// and side slants, cut from the frame's own texture) made `TabPlateSX`/`TabPlateSY`
        /// times a tab, one slot pitch apart, cut where it would cross into the next tab's slot;
        /// each tab's label and hit zone sit on its slot's centre.
        /// </summary>
        static void PlaceTabs(Layout layout)
        {
            if (!_tabsBuilt || _tabPanel == null || _title == null) { return; }
            var space = _title.transform.parent;
            var texture = _tabPanel.GetComponent<MeshRenderer>()?.sharedMaterial?.mainTexture;
            if (space == null || texture == null || texture.width <= 0 || texture.height <= 0) { return; }

            // Texture pixels to the title's own space: one tab pixel is TabPx there, times the
            // tabs' size; the calibration moves every tab by whole texture pixels.
            float px = layout.TabPx * layout.TabScale;
            float pitch = (TabPlateRight - TabPlateLeft + layout.TabGap) * px;
            var middle = _titleHome + new Vector3((layout.TabShift * layout.TabScale + layout.TabX) * layout.TabPx, 0f,
                -layout.TabZ * layout.TabPx);
            // The plates lie just under the labels, lifted off the frame by the lip's thickness.
            var frameY = _tabFrame != null ? _tabFrame.localPosition.y : _titleHome.y;
            float plateY = frameY + layout.TabLift;

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            for (var tab = 0; tab < 3; tab++)
            {
                var centre = middle + new Vector3((tab - 1) * pitch, 0f, 0f);
                // top-referenced pixels: y grows down the texture, so it goes down the page
                Func<Vector2, Vector2> place = p => new Vector2(
                    centre.x + (p.x - TabPlateU) * px * layout.TabPlateSX,
                    centre.z - (p.y - TabPlateV) * px * layout.TabPlateSY);
                foreach (var outline in new[] { TabPlate, TabLeftSlant, TabRightSlant })
                {
                    var poly = TabVerts(outline, place);
                    // A plate bigger than its slot is cut halfway to each neighbour, so the tabs
                    // meet rather than overlap; the outer edges keep their full shape.
                    float left = centre.x - pitch / 2f, right = centre.x + pitch / 2f;
                    if (tab > 0) { poly = ClipTab(poly, at => at.x - left); }
                    if (tab < 2) { poly = ClipTab(poly, at => right - at.x); }
                    if (poly.Count < 3) { continue; }
                    int first = vertices.Count;
                    foreach (var v in poly)
                    {
                        vertices.Add(_tabPanel.InverseTransformPoint(space.TransformPoint(new Vector3(v.At.x, plateY, v.At.y))));
                        uvs.Add(new Vector2(v.Tex.x / texture.width, 1f - v.Tex.y / texture.height));
                    }
                    // Every outline and every cut of one by a straight line is convex, so a fan
                    // from its first corner fills it.
                    for (var i = 1; i + 1 < poly.Count; i++)
                    {
                        triangles.Add(first);
                        triangles.Add(first + i);
                        triangles.Add(first + i + 1);
                    }
                }

                // The label: the title itself in the middle, its copies either side, each as wide
                // as a tab so a long word shrinks rather than running into its neighbour.
                var label = _tabTexts[tab];
                if (label != null)
                {
                    label.transform.localPosition = new Vector3(centre.x, _titleHome.y, centre.z);
                    label.transform.localScale = _titleScale;
                    float across = Mathf.Abs(_titleScale.x);
                    if (across > 0f)
                    {
                        label.Width = (TabPlateRight - TabPlateLeft) * px / across;
                        Fit.Now(label);
                    }
                }

                var hit = _tabHits[tab];
                if (hit != null)
                {
                    hit.position = space.TransformPoint(new Vector3(centre.x, _titleHome.y, centre.z));
                    hit.rotation = space.rotation;
                    hit.localScale = Vector3.one;
                    var box = hit.GetComponent<BoxCollider>();
                    var scale = hit.lossyScale;
                    var world = space.lossyScale;
                    if (box != null && scale.x != 0f && scale.z != 0f)
                    {
                        box.size = new Vector3(pitch * Mathf.Abs(world.x / scale.x), 0.1f,
                            (TabPlateBottomV - TabPlateTopV) * px * layout.TabPlateSY * Mathf.Abs(world.z / scale.z));
                    }
                }
            }

            if (_tabMesh == null) { _tabMesh = new Mesh { name = "ReplayTabs" }; }
            _tabMesh.Clear();
            _tabMesh.vertices = vertices.ToArray();
            _tabMesh.uv = uvs.ToArray();
            _tabMesh.triangles = triangles.ToArray();
            _tabMesh.RecalculateBounds();
            _tabPanel.GetComponent<MeshFilter>().sharedMesh = _tabMesh;
            ColourTabs();
            if (!_tabsLogged)
            {
                _tabsLogged = true;
                Plugin.Log.LogInfo(string.Format("Replays tabs: {0} corners, pitch {1:0.###}, middle at {2}", vertices.Count, pitch, middle));
            }
        }

        /// <summary>
        /// Places what changes with the view: the tabs or the arrows, the empty line of an empty
        /// Saved or Imported list and the ? after it.
        /// </summary>
        static void PlaceViewControls(Layout layout)
        {
            if (_strip == null) { return; }
            if (HasTabs) { PlaceTabs(layout); }
            else { PlaceArrows(layout); }

            // The empty line leaves room after it for the ?, and the ? stands just past the
            // line's right edge (its plate's, when it has one).
            float trail = _emptyHelp != null ? layout.EmptyHelpSize + layout.EmptyHelpGap : 0f;
            float right = PlaceStripText(_emptyText, layout.SizeX, layout.SizeZ, layout.StripEmptyWidth, layout,
                UberText.AlignmentOptions.Center, trail);
            float importedRight = PlaceStripText(_importedEmptyText, layout.ImportedEmptyX, layout.SizeZ,
                layout.ImportedEmptyWidth, layout, UberText.AlignmentOptions.Center, trail);
            if (_importedEmptyText?.T != null && _importedEmptyText.T.gameObject.activeSelf) { right = importedRight; }

            if (_emptyHelp != null && _emptyHelpUnit > 0f)
            {
                var help = _emptyHelp.transform;
                help.localPosition = new Vector3(right + layout.EmptyHelpGap + layout.EmptyHelpSize / 2f, 1f,
                    layout.SizeZ + layout.EmptyHelpZ);
                help.rotation = _emptyHelpTurn;
                help.localScale = Vector3.one * (layout.EmptyHelpSize / _emptyHelpUnit);
            }
        }

        /// <summary>
        /// The arrows each side of the title's drawn text, `TitleArrowX` arrows out from its
        /// edges, turned `TitleArrowRot` each way; all sizes are in the title's letters.
        /// </summary>
        static void PlaceArrows(Layout layout)
        {
            if (_arrowPrev == null || _arrowNext == null || _title == null || _arrowUnit <= 0f) { return; }
            Bounds text;
            try { text = _title.GetTextBounds(); }
            catch (Exception e) { Plugin.Log.LogDebug("Replays arrows: " + e.Message); return; }
            float size = layout.TitleArrowSize * LetterSize(_title);
            if (size <= 0f) { return; }
            float middle = text.center.x + layout.TitleArrowShift * size;
            float apart = text.size.x / 2f + layout.TitleArrowX * size;
            float z = text.center.z + layout.TitleArrowZ * size;
            foreach (var side in new[] { -1, 1 })
            {
                var arrow = side < 0 ? _arrowPrev : _arrowNext;
                arrow.position = new Vector3(middle + side * apart, text.max.y + 0.05f * size, z);
                arrow.rotation = Quaternion.Euler(0f, side * layout.TitleArrowRot, 0f);
                var parentScale = arrow.parent.lossyScale;
                float local = size / _arrowUnit;
                // As the bug button: the parent's scale is divided out so the arrow has its world size.
                arrow.localScale = new Vector3(local / Mathf.Abs(parentScale.x), local / Mathf.Abs(parentScale.y),
                    local / Mathf.Abs(parentScale.z));
            }
        }

        /// <summary>
        /// Brings the strip up to the shown view: its size, its empty line and ?, the sort and
        /// the tabs' colours. Called every frame; it works only when the view or its rows changed
        /// (or `_shownVersion` was reset to ask for it).
        /// </summary>
        static void ShowView()
        {
            if (_strip == null) { return; }
            PlaceStripIcons();
            var view = ReplayLibrary.Current;
            if (view == _shownView && view.Version == _shownVersion) { return; }
            _shownView = view;
            _shownVersion = view.Version;

            string size = ViewSize(view);
            if (_sizeText?.Text != null) { _sizeText.Text.Text = size ?? ""; }
            // An empty Recent says nothing; an empty Saved or Imported list says how to fill it.
            bool empty = view.Entries.Count == 0;
            ShowStripText(_sizeText, size != null && !empty);
            ShowStripText(_emptyText, empty && view == ReplayLibrary.Saved);
            ShowStripText(_importedEmptyText, empty && view == ReplayLibrary.Imported);
            bool help = empty && view != ReplayLibrary.Recent && (_emptyText != null || _importedEmptyText != null);
            if (_emptyHelp != null && _emptyHelp.gameObject.activeSelf != help) { _emptyHelp.gameObject.SetActive(help); }
            if (!help) { HideEmptyTip(); }

            ShowSortButton();
            ColourTabs();
            var layout = Layout.Current;
            PlaceStrip(layout);
            PlaceViewControls(layout);
            ColourStrip();
        }

        /// <summary>
        /// The ?'s tooltip: how the shown list gets filled. It borrows the top bar menu button's
        /// tooltip, as the settings popup does, and stands to the left of the ?.
        /// </summary>
        static void ShowEmptyTip()
        {
            HideEmptyTip();
            if (_emptyHelp == null || _strip == null) { return; }
            if (_emptyTipZone == null)
            {
                var bar = BnetBar.Get();
                TooltipZone source = bar != null && bar.m_menuButton != null ? bar.m_menuButton.GetComponent<TooltipZone>() : null;
                var zone = new GameObject("EmptyTipZone") { layer = _strip.gameObject.layer };
                zone.transform.SetParent(_strip, false);
                _emptyTipZone = zone.AddComponent<TooltipZone>();
                _emptyTipZone.tooltipPrefab = source != null ? source.tooltipPrefab : null;
            }
            if (_emptyTipZone.tooltipPrefab == null)
            {
                Plugin.Log.LogWarning("Replays: no tooltip prefab for the ?");
                return;
            }
            string body = ReplayLibrary.Current == ReplayLibrary.Imported ? "page.emptyTip.imported" : "page.emptyTip.saved";
            _emptyTip = _emptyTipZone.ShowTooltip(Strings.T("page.emptyTip.title"), Strings.T(body), 0.7f, 0);
            if (_emptyTip == null) { return; }
            LayerUtils.SetLayer(_emptyTip.gameObject, _strip.gameObject.layer);
            var tip = _emptyTip.transform;
            tip.rotation = _emptyHelpTurn;
            // Placed, then measured, then moved by its drawn box, since its pivot needn't be its
            // middle: its right edge meets the ?'s left edge, level with the ?, above the page.
            var help = RendererBounds(_emptyHelp.gameObject);
            tip.position = new Vector3(help.center.x, help.max.y + 1f, help.center.z);
            var box = RendererBounds(tip.gameObject);
            tip.position += new Vector3(help.min.x - box.max.x, 0f, help.center.z - box.center.z);
        }

        static void HideEmptyTip()
        {
            _emptyTip = null;
            if (_emptyTipZone == null) { return; }
            try { _emptyTipZone.HideTooltip(); }
            catch (Exception e) { Plugin.Log.LogWarning("Replays ? tooltip: " + e.Message); }
        }

        /// <summary>
        /// The tour's picture of the tip: the tour shows an empty line on a list that has games,
        /// so the ? is brought out and placed first.
        /// </summary>
        static void TourEmptyTip()
        {
            if (_emptyHelp == null) { return; }
            _emptyHelp.gameObject.SetActive(true);
            PlaceViewControls(Layout.Current);
            ShowEmptyTip();
        }

        /// <summary>
        /// The tour's picture of the ? clicked: a press and a release on its button, as the
        /// client's input would send them.
        /// </summary>
        static void TourEmptyTap()
        {
            var button = _emptyHelp != null ? _emptyHelp.GetComponentInChildren<UIBButton>(true) : null;
            if (button == null) { return; }
            _emptyHelp.gameObject.SetActive(true);
            Traverse.Create(button).Method("OnPress").GetValue();
            Traverse.Create(button).Method("OnRelease").GetValue();
        }

        /// <summary>
        /// Every frame: the strip follows the view, and every shown row's star shows whether its
        /// game is saved, lit under the mouse; a click on it saves or unsaves the game.
        /// </summary>
        static void UpdateSaved()
        {
            ShowView();
            var l = Layout.Current;
            Vector3 mouse = Input.mousePosition;
            // A click that something else is taking (the editor's drag, a dialog, a picker, the
            // settings popup) is not a click on a star.
            bool press = _pageShown && Input.GetMouseButtonDown(0) && !ReplaysEditor.Visible && !FolderPicker.Open
                && !ReplaysOptions.Shown && DialogManager.Get()?.ShowingDialog() != true;
            RowParts clicked = null;
            foreach (var p in AllParts)
            {
                if (p.Root == null || p.Row == null || !p.Row.gameObject.activeSelf) { continue; }
                if (p.Heart == null && !AddStar(p)) { continue; }
                float x = StarX(p, l);
                p.Heart.localPosition = new Vector3(x, p.HeartY, l.StarZ);
                p.Heart.localRotation = Quaternion.identity;
                p.Heart.localScale = Vector3.one * (l.StarScale / p.HeartUnit);

                bool hover = _pageShown && !p.Hidden && p.Set.Shown && RowPoint(p, mouse, out var at)
                    && Mathf.Abs(at.x - x) <= l.StarScale / 2f && Mathf.Abs(at.z - l.StarZ) <= l.StarScale / 2f;
                bool saved = ReplayLibrary.SavedIds.Contains(p.Id);
                if (p.HeartSaved != saved || p.HeartHover != hover)
                {
                    p.HeartIcon.sharedMaterial = saved || hover ? _starLit : _starDim;
                    p.HeartSaved = saved;
                    p.HeartHover = hover;
                }
                if (hover && press) { clicked = p; }
            }
            if (clicked != null) { ToggleSaved(clicked.Set.View, clicked.Id); }
        }

        /// On Imported the trash can takes the star's spot, so the star stands beside it.
        static float StarX(RowParts p, Layout l) =>
            ReferenceEquals(p.Set.View, ReplayLibrary.Imported) ? l.StarX - (l.StarScale + l.TrashScale) / 2f : l.StarX;

        /// <summary>
        /// The row's star: a flat square in the row's plane with the game's star icon, lying a
        /// unit above the row as its glyph buttons do. False while there is nothing to draw it with.
        /// </summary>
        static bool AddStar(RowParts p)
        {
            if (!StarMaterials()) { return false; }
            if (_starMesh == null)
            {
                _starMesh = new Mesh { name = "ReplayStar" };
                _starMesh.vertices = new[]
                {
                    new Vector3(-0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f),
                    new Vector3(0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, -0.5f),
                };
                _starMesh.uv = new[] { new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f) };
                _starMesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _starMesh.RecalculateBounds();
            }
            var go = new GameObject("ReplayStar") { layer = p.Root.gameObject.layer };
            go.transform.SetParent(p.Root, false);
            go.AddComponent<MeshFilter>().sharedMesh = _starMesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = _starDim;
            p.Heart = go.transform;
            p.HeartIcon = renderer;
            p.HeartY = 1f;
            p.HeartUnit = Mathf.Max(_starMesh.bounds.size.x, _starMesh.bounds.size.z);
            p.HeartSaved = null;
            return true;
        }

        /// <summary>
        /// The star's two looks, made once: the game's star icon, and a grey dimmed copy of it for
        /// an unsaved game. Without the icon both are plain squares, gold and grey.
        /// </summary>
        static bool StarMaterials()
        {
            if (_starLit != null) { return true; }
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) { return false; }
            if (!_starTried)
            {
                _starTried = true;
                try
                {
                    AssetHandle<Texture2D> handle = AssetLoader.Get().LoadAsset<Texture2D>((AssetReference)StarTexture, AssetLoadingOptions.None);
                    // held so the loaded texture stays in memory while the stars use it
                    _starHandle = handle;
                    _star = handle != null ? handle.Asset : null;
                    if (_star != null) { _starOff = Dimmed(_star); }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Replays: the star icon: " + e.Message);
                }
                if (_star == null) { Plugin.Log.LogWarning("Replays: no star icon; the stars are plain squares"); }
            }
            _starLit = new Material(shader)
            {
                mainTexture = _star != null ? _star : Texture2D.whiteTexture,
                color = _star != null ? Color.white : new Color(1f, 0.84f, 0.43f),
                name = "ReplayStarLit",
            };
            _starDim = new Material(shader)
            {
                mainTexture = _starOff != null ? _starOff : _star != null ? _star : Texture2D.whiteTexture,
                color = _starOff != null ? Color.white : new Color(0.45f, 0.45f, 0.45f),
                name = "ReplayStarDim",
            };
            return true;
        }

        /// A readable copy, `width` x `height`, of a texture that needn't be readable: drawn into
        /// a render texture and read back.
        internal static Texture2D ReadBack(Texture source, int width, int height)
        {
            var rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            var previous = RenderTexture.active;
            // Scale one and offset zero make this a plain full copy.
            Graphics.Blit(source, rt, Vector2.one, Vector2.zero);
            RenderTexture.active = rt;
            var copy = new Texture2D(width, height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// A grey, darker copy of a texture that needn't be readable.
        static Texture2D Dimmed(Texture2D source)
        {
            var copy = ReadBack(source, source.width, source.height);
            var pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = pixels[i];
                // the brightness, at 60%, keeps the star's shape readable without its gold
                byte grey = (byte)((c.r * 0.30f + c.g * 0.59f + c.b * 0.11f) * 0.6f);
                pixels[i] = new Color32(grey, grey, grey, c.a);
            }
            copy.SetPixels32(pixels);
            copy.Apply();
            copy.name = "ReplayStarOff";
            return copy;
        }

        static void ToggleSaved(ReplayLibrary.View view, string id)
        {
            if (ReplayLibrary.SavedIds.Contains(id)) { Unsave(id); }
            else { Save(view, id); }
        }

        /// <summary>
        /// Copies the game's recording into the Saved folder and its row into the Saved catalog.
        /// Without a saved folder the player is asked for one first, and the save then goes on.
        /// </summary>
        static void Save(ReplayLibrary.View view, string id)
        {
            if (!ReplayLibrary.HasSavedDir)
            {
                PickSavedDir(() => Save(view, id));
                return;
            }
            // Looked up after any folder choice, since choosing one moves the recordings.
            string from = ReplayLibrary.RecordingIn(ReplayLibrary.FolderOf(view), id)
                ?? ReplayLibrary.RecordingIn(Plugin.Recordings, id)
                ?? ReplayLibrary.RecordingIn(ReplayLibrary.ImportedDir, id);
            if (from == null)
            {
                Plugin.Log.LogWarning("Replays: no recording to save for " + id);
                ReplayServerProcess.ScanCatalog();
                return;
            }
            try
            {
                Directory.CreateDirectory(ReplayLibrary.SavedDir);
                File.Copy(from, Path.Combine(ReplayLibrary.SavedDir, Path.GetFileName(from)), true);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Replays: couldn't save " + id + ": " + ex.Message);
                Alert(Strings.T("alert.cantSave"), ex.Message);
                return;
            }
            // The row goes in once the copy is there; the reload it does refreshes SavedIds.
            ReplayLibrary.SetSavedRow(id, true);
            Plugin.Log.LogInfo("Replays: saved " + id);
        }

        /// <summary>
        /// Takes the game out of Saved. While Recent or Imported still has it, that is only a
        /// removal (NoAskRemove skips the question); otherwise the Saved copy is the last one and
        /// the replay is deleted (NoAskDelete skips the question).
        /// </summary>
        static void Unsave(string id)
        {
            if (FolderPicker.Open) { return; }
            bool imported = ReplayLibrary.RecordingIn(ReplayLibrary.ImportedDir, id) != null;
            bool recent = ReplayLibrary.RecentIds.Contains(id);
            Action unsave = () =>
            {
                string path = ReplayLibrary.RecordingIn(ReplayLibrary.SavedDir, id);
                try
                {
                    if (path != null) { File.Delete(path); }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Replays: couldn't unsave " + id + ": " + ex.Message);
                    Alert(Strings.T("alert.cantRemove"), ex.Message);
                    return;
                }
                ReplayLibrary.SetSavedRow(id, false);
                Plugin.Log.LogInfo("Replays: unsaved " + id + (imported || recent ? "" : " (its replay deleted)"));
            };
            if (imported || recent)
            {
                AskUnless(Plugin.NoAskRemove.Value, Strings.T("popup.unsave.title"),
                    Strings.T(imported ? "popup.unsave.staysImported" : "popup.unsave.body"), Strings.T("confirm.remove"), unsave);
                return;
            }
            AskUnless(Plugin.NoAskDelete.Value, Strings.T("popup.deleteReplay.title"),
                Strings.N("popup.deleteReplay.body", Plugin.KeepGames.Value), Strings.T("options.delete"), unsave);
        }

        /// A popup with one OK button; the log keeps what it said.
        static void Alert(string header, string text)
        {
            Plugin.Log.LogInfo("Replays alert: " + header + ": " + text);
            var dialogs = DialogManager.Get();
            if (dialogs == null) { return; }
            dialogs.ShowPopup(new AlertPopup.PopupInfo
            {
                m_headerText = header,
                m_text = text,
                m_responseDisplay = AlertPopup.ResponseDisplay.OK,
            });
        }

        /// Runs `onAction` at once when `skip` (the player turned the question off), else after
        /// the player confirms with the `action` button.
        static void AskUnless(bool skip, string header, string text, string action, Action onAction)
        {
            if (skip)
            {
                onAction();
                return;
            }
            ConfirmPopup.Ask(header, text, action, onAction);
        }

        /// <summary>
        /// Asks for the saved-games folder. A folder inside the game's own is refused (an update
        /// or a repair of the game could remove it). The chosen folder becomes SavedDir, the games
        /// move into its Recent, Saved and Imported folders, the rows are read again, then `then`.
        /// </summary>
        static void PickSavedDir(Action then)
        {
            FolderPicker.Pick(Strings.T("folder.pick.description"), Strings.T("folder.pick.message"), path =>
            {
                if (path == null) { return; }
                if (InsideGame(path))
                {
                    Plugin.Log.LogWarning("Replays: refused a saved folder inside the game's: " + path);
                    Alert(Strings.T("folder.another.title"), Strings.T("folder.another.insideHs"));
                    return;
                }
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Replays: can't use " + path + ": " + ex.Message);
                    return;
                }
                Plugin.SavedDir.Value = path;
                Plugin.Log.LogInfo("Replays: saved games in " + path);
                // The library opens on the new folder as it does with the page: the games move into
                // it, the rows are read and its catalog scanned.
                ReplayLibrary.Open();
                then?.Invoke();
            });
        }

        static bool InsideGame(string path)
        {
            try
            {
                string Full(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                return Full(path).StartsWith(Full(BepInEx.Paths.GameRootPath), StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Replays: folder check: " + e.Message);
                return false;
            }
        }
    }
}
