/*
 * Builds and lays out the strip above the replay rows and keeps each view's replay rows in the
 * chosen sort order. Strip icons are registered by AddStripIcon into _stripIcons, and
 * PlaceStripIcons handles each of them in stages across calls: it measures the label, narrows it
 * once to leave room for the icon, measures again, then centres icon and text together over the
 * button art. PlaceStrip positions the size text, the settings and import buttons and the sort
 * dropdown relative to _strip. The sort dropdown is cloned once from the game's Options menu. The
 * chosen order is stored per view in a config entry, mapped to an index by SortOf, and turned into
 * row slots by SlotsOf when Resort runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Blizzard.T5.AssetManager;
using Hearthstone.UI;
using HarmonyLib;
using UnityEngine;
using HsPuzzleBridge.Localization;

namespace HsPuzzleBridge
{
    internal static partial class ReplaysUi
    {
        /// <summary>
        /// The make callback builds the icon in the given colour and may return null to skip it.
        /// The icon's mesh bounds give its width-to-depth aspect, and the label's current Width is
        /// kept as Box, the widest the label may later be made.
        /// </summary>
        private static void AddStripIcon(Transform anchor, UberText label, Func<Color, GameObject> make)
        {
            if (label == null || make == null)
            {
                return;
            }

            // The icon takes the label's colour, unless the layout says otherwise
            var colour = ParseColor(Layout.Current.StripIconColor, label.TextColor);
            // The icon is expected to carry a MeshFilter with a shared mesh, because its bounds
            // are read below.
            var go = make(colour);
            if (go == null)
            {
                return;
            }
            go.transform.SetParent(anchor, false);
            LayerUtils.SetLayer(go, anchor.gameObject.layer);

            var extent = go.GetComponent<MeshFilter>().sharedMesh.bounds.size;
            // Aspect is x over z of the mesh bounds, for example 2 for a mesh 2 wide and 1 deep. A
            // mesh with no depth falls back to 1.
            _stripIcons.Add(new StripIcon
            {
                Label = label,
                LabelHome = label.transform.localPosition,
                Icon = go.transform,
                Aspect = extent.z > 0f ? extent.x / extent.z : 1f,
                Box = label.Width,
            });
            Plugin.Log.LogInfo($"Replays strip: {anchor.name} icon in {colour} (label {label.TextColor})");
        }

        /// <summary>
        /// Measurements are cached per icon in Measured. A label is measured only while it is
        /// active and draws text, so the work may take several calls: measure, narrow once (which
        /// clears Measured), measure again, and only then place.
        /// </summary>
        private static void PlaceStripIcons()
        {
            var layout = Layout.Current;
            foreach (var si in _stripIcons)
            {
                if (si.Icon == null || si.Label == null || !si.Label.gameObject.activeInHierarchy)
                {
                    continue;
                }
                var anchor = si.Icon.parent;
                if (!si.Measured)
                {
                    // The label goes back to its recorded home position before measuring.
                    // Otherwise the shift applied on an earlier call would be measured as part of
                    // the text position and added again.
                    si.Label.transform.localPosition = si.LabelHome;
                    Bounds text;
                    try
                    {
                        text = si.Label.GetTextBounds();
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogDebug("Replays strip icon: " + e.Message);
                        continue;
                    }
                    // Text under 0.01 in either axis counts as not drawn. The icon is hidden and
                    // Measured stays false, so the label is measured again on a later call.
                    var drawn = text.size.x > 0.01f && text.size.z > 0.01f;
                    if (si.Icon.gameObject.activeSelf != drawn)
                    {
                        si.Icon.gameObject.SetActive(drawn);
                    }
                    if (!drawn)
                    {
                        continue;
                    }
                    // Every world-to-anchor conversion below divides by this scale, so a zero
                    // scale skips the icon for this call.
                    var scale = Mathf.Abs(anchor.lossyScale.x);
                    if (scale <= 0f)
                    {
                        continue;
                    }
                    // Centre is the top-centre of the text bounds in anchor space, LabelAt is the
                    // label pivot in anchor space, and Right is the world x axis expressed in
                    // anchor space. Width and Letter are turned from world units into anchor
                    // units.
                    si.Centre = anchor.InverseTransformPoint(new Vector3(text.center.x, text.max.y, text.center.z));
                    si.LabelAt = anchor.InverseTransformPoint(si.Label.transform.position);
                    si.Right = anchor.InverseTransformDirection(Vector3.right).normalized;
                    si.Width = text.size.x / scale;
                    si.Letter = LetterSize(si.Label) / scale;
                    var art = ButtonArt(anchor, si);
                    var textAt = Vector3.Dot(si.Centre, si.Right);
                    // Middle is where the button art is centred along Right. When no art renderer
                    // is found, it falls back to the text centre, and Across falls back to the
                    // label's original Box width converted to world and then anchor units.
                    si.Middle = art.size.x > 0f ? Vector3.Dot(anchor.InverseTransformPoint(art.center), si.Right) : textAt;
                    si.Across = art.size.x > 0f
                        ? art.size.x / scale
                        : si.Box * Mathf.Abs(si.Label.transform.lossyScale.x) / scale;
                    // Once this is used as the icon's local rotation under the anchor, the icon
                    // ends up with no world rotation whatever the anchor's rotation is.
                    si.Turn = Quaternion.Inverse(anchor.rotation);
                    si.Measured = true;
                    if (!si.Narrowed)
                    {
                        Plugin.Log.LogInfo($"Replays strip: {anchor.name} label '{si.Label.Text}' drawn {si.Width:0.###} x " +
                                           $"{text.size.z / scale:0.###}, letter {si.Letter:0.###}, text at {textAt:0.###}, " +
                                           $"button {si.Middle:0.###} across {si.Across:0.###}");
                    }
                }

                // The icon is sized in letters. For example, StripIconSize 1.2 with a letter of
                // 0.5 gives size 0.6, an aspect of 2 gives an icon 1.2 wide, and the gap is
                // StripIconGap times the size.
                var size = layout.StripIconSize * si.Letter;
                var iconWidth = size * si.Aspect;
                var gap = layout.StripIconGap * size;
                // Narrowing runs once per icon. The room is the button width times StripField,
                // minus the icon and gap, converted from anchor units into the label's own units
                // and capped at Box. The label is refitted only for a usable change (above 0.05
                // and differing by more than 0.001), and then Measured is cleared so the new text
                // size is measured before placing.
                if (!si.Narrowed)
                {
                    var labelScale = Mathf.Abs(si.Label.transform.lossyScale.x);
                    if (labelScale > 0f)
                    {
                        var room = si.Across * layout.StripField - iconWidth - gap;
                        var width = Mathf.Min(si.Box, room * Mathf.Abs(anchor.lossyScale.x) / labelScale);
                        if (width > 0.05f && Mathf.Abs(width - si.Label.Width) > 0.001f)
                        {
                            si.Label.Width = width;
                            Fit.Now(si.Label);
                            si.Measured = false;
                        }
                    }
                    si.Narrowed = true;
                    // The label was refitted, so placement waits until a later call has measured
                    // it again.
                    if (!si.Measured)
                    {
                        continue;
                    }
                }

                // Icon, gap and text are laid out as one group centred on Middle, and start is its
                // left edge. With Middle 0, icon 1, gap 0.2 and text 3, start is -2.1, the text
                // centre lands at 0.6 and the icon centre at -1.6. Shift is how far the measured
                // text centre has to move to reach that point.
                var start = si.Middle - (iconWidth + gap + si.Width) / 2f;
                var shift = start + iconWidth + gap + si.Width / 2f - Vector3.Dot(si.Centre, si.Right);
                si.Label.transform.position = anchor.TransformPoint(si.LabelAt + si.Right * shift);
                si.Icon.localPosition = si.Centre + si.Right * (start + iconWidth / 2f - Vector3.Dot(si.Centre, si.Right));
                si.Icon.localRotation = si.Turn;
                si.Icon.localScale = Vector3.one * size;
            }
        }

        /// <summary>
        /// Returns the world height of one character. The private size modifier is read by
        /// reflection and falls back to 1 when it is missing or not positive. For example,
        /// CharacterSize 5, modifier 1 and a label scale of 2 give 0.1.
        /// </summary>
        private static float LetterSize(UberText label)
        {
            var modifier = 1f;
            try
            {
                modifier = Traverse.Create(label).Field("m_CharacterSizeModifier").GetValue<float>();
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Replays strip letter size: " + e.Message);
            }
            if (modifier <= 0f)
            {
                modifier = 1f;
            }
            return label.CharacterSize * modifier * 0.01f * Mathf.Abs(label.transform.lossyScale.x);
        }

        /// <summary>
        /// Combines the world bounds of the enabled renderers under the anchor, leaving out the
        /// label's and the icon's own subtrees. When none qualify, the default Bounds of size zero
        /// is returned, which makes the caller use its fallbacks. Each renderer's x range is logged
        /// only on the first pass before narrowing.
        /// </summary>
        private static Bounds ButtonArt(Transform anchor, StripIcon si)
        {
            var art = default(Bounds);
            var found = false;
            foreach (var renderer in anchor.GetComponentsInChildren<Renderer>())
            {
                if (!renderer.enabled
                    || renderer.transform.IsChildOf(si.Label.transform)
                    || renderer.transform.IsChildOf(si.Icon))
                {
                    continue;
                }
                if (!found)
                {
                    art = renderer.bounds;
                    found = true;
                }
                else
                {
                    art.Encapsulate(renderer.bounds);
                }
                if (!si.Narrowed && !si.Logged)
                {
                    Plugin.Log.LogInfo($"Replays strip: {anchor.name} art {renderer.name} x " +
                                       $"{renderer.bounds.min.x:0.###}..{renderer.bounds.max.x:0.###}");
                }
            }
            si.Logged = true;
            return art;
        }

        /// <summary>
        /// Builds the glyph mesh in the icon colour at unit size, so the icon's local scale alone
        /// sets its size.
        /// </summary>
        private static GameObject ImportIcon(Color colour)
        {
            var mesh = Glyph.Build("ImportIcon", Glyph.Import(Vector2.zero, 1f), null, true, Glyph.Plain(colour));
            return IconObject("ImportIcon", mesh, GlyphMaterial());
        }

        private static GameObject GearIcon(Color colour)
        {
            var mesh = Glyph.Build("GearIcon", Glyph.Gear(Vector2.zero, 1f), null, true, Glyph.Plain(colour));
            return IconObject("GearIcon", mesh, GlyphMaterial());
        }

        /// <summary>
        /// Creates a bare object holding the given mesh and material. The caller parents it.
        /// </summary>
        private static GameObject IconObject(string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        /// <summary>
        /// Created on first use and shared by every glyph icon. The white main texture adds no tint
        /// of its own.
        /// </summary>
        private static Material GlyphMaterial()
        {
            if (_glyphMaterial == null)
            {
                _glyphMaterial = new Material(Shader.Find("Sprites/Default"))
                {
                    mainTexture = Texture2D.whiteTexture,
                    name = "RowGlyph",
                };
            }
            return _glyphMaterial;
        }

        /// <summary>
        /// Does nothing until the strip exists. Each call moves the strip onto the first slot's
        /// position and then places every strip element relative to it.
        /// </summary>
        private static void PlaceStrip(Layout l)
        {
            if (_strip == null)
            {
                return;
            }
            _strip.localPosition = _slot1.localPosition;
            PlaceStripText(_sizeText, l.SizeX, l.SizeZ, l.StripTextWidth, l, UberText.AlignmentOptions.Center);
            PlaceStripButton(_settings, l.SettingsX, l.SettingsZ, l.SettingsScale);
            PlaceStripButton(_importButton, l.ImportX, l.ImportZ, l.SettingsScale);
            PlaceSortDropdown(l);
        }

        /// <summary>
        /// Gives the button the stats button's rotation and scales it so its world size is the
        /// stats button's times scale. It is divided by the strip's scale because the button sits
        /// under the strip. For example, stats 0.5, scale 1.2 and strip 2 give a local scale of
        /// 0.3.
        /// </summary>
        private static void PlaceStripButton(Transform button, float x, float z, float scale)
        {
            if (button == null || _statsButton == null)
            {
                return;
            }
            button.localPosition = new Vector3(x, 1f, z);
            button.rotation = _statsButton.transform.rotation;
            var world = _statsButton.transform.lossyScale.x * scale;
            button.localScale = Vector3.one * (world / Mathf.Abs(_strip.lossyScale.x));
        }

        /// <summary>
        /// The result is cached per view and recomputed only when the view's Version changes.
        /// Entries with no recording file, or whose file length can't be read, are left out of both
        /// the count and the total. When nothing is counted the result is null, and that null is
        /// cached too.
        /// </summary>
        private static string ViewSize(ReplayLibrary.View view)
        {
            if (_sizes.TryGetValue(view, out var cached) && cached.Key == view.Version)
            {
                return cached.Value;
            }
            var folder = ReplayLibrary.FolderOf(view);
            var count = 0;
            long bytes = 0L;
            if (folder != null)
            {
                foreach (var entry in view.Entries)
                {
                    var path = ReplayLibrary.RecordingIn(folder, entry.Id);
                    if (path == null)
                    {
                        continue;
                    }
                    try
                    {
                        bytes += new FileInfo(path).Length;
                        count++;
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogDebug("Replays size: " + e.Message);
                    }
                }
            }
            // Megabytes under 10 keep one decimal and larger values none, so 5,452,595 bytes shows
            // as 5.2 and 15 MB as 15.
            var megabytes = bytes / 1048576d;
            var size = count == 0
                ? null
                : Strings.N("page.size", count, Texts.Number(megabytes, megabytes < 10d ? "0.0" : "0"));
            _sizes[view] = new KeyValuePair<int, string>(view.Version, size);
            return size;
        }

        /// <summary>
        /// Takes the first row length text it finds and derives how large one unit of
        /// StripTextScale must be, in strip space, to match that text's size. It returns 1 when no
        /// row text exists yet or LengthScale is not positive. It reads _strip, so it must only be
        /// called once the strip is built.
        /// </summary>
        private static float RowTextUnit()
        {
            foreach (var parts in AllParts)
            {
                if (parts.Length?.T != null && Layout.Current.LengthScale > 0f)
                {
                    return parts.Length.T.lossyScale.x / Layout.Current.LengthScale / _strip.lossyScale.x;
                }
            }
            return 1f;
        }

        /// <summary>
        /// What x means depends on align: the right edge for Right, the left edge for Left, and the
        /// centre otherwise. Trail reserves room after the text and shrinks the width, which never
        /// drops below 1. The return value is the plate's right edge, so the next element can be
        /// placed after it.
        /// </summary>
        private static float PlaceStripText(RowText t, float x, float z, float width, Layout l, UberText.AlignmentOptions align, float trail = 0f)
        {
            if (t?.T == null)
            {
                return x;
            }
            var tr = t.T;
            var scale = l.StripTextScale * RowTextUnit();
            tr.localScale = Vector3.one * scale;
            t.Text.Anchor = UberText.AnchorOptions.Middle;
            width = Mathf.Max(1f, width - trail);
            // Width is given in strip units, so it is divided by the text scale to set the text's
            // own width.
            t.Text.Width = width / scale;
            Fit.Now(t.Text);

            // The plate style index is clamped into PlateStyles. Style 0 draws no plate and keeps
            // the requested alignment. Any other style centres the text and shrinks the plate to
            // the measured text plus padding on both sides, capped at width: width 10, measured 4
            // and pad 0.5 give 5.
            var plate = Mathf.Clamp(Mathf.RoundToInt(l.StripPlate), 0, PlateStyles.Length - 1);
            var plateWidth = width;
            if (plate != 0)
            {
                t.Text.Alignment = UberText.AlignmentOptions.Center;
                var measured = MeasureStripText(t);
                if (measured > 0f)
                {
                    plateWidth = Mathf.Min(width, measured + 2f * l.StripPlatePad);
                }
            }
            else
            {
                t.Text.Alignment = align;
            }

            var centre = align == UberText.AlignmentOptions.Right
                ? x - trail - plateWidth / 2f
                : align == UberText.AlignmentOptions.Left
                    ? x + plateWidth / 2f
                    : x - trail / 2f;
            // The text's visual centre comes from a private method through reflection. Moving it
            // into strip space puts the visible text, not its pivot, at the centre and z, and the
            // text is placed at y 0.5, above the plate at 0.35.
            var textCentre = Traverse.Create(t.Text).Method("GetTextCenter").GetValue<Vector3>();
            var offset = _strip.InverseTransformVector(tr.TransformVector(textCentre));
            tr.localPosition = new Vector3(centre - offset.x, 0.5f, z - offset.z);

            // A plate behind multi-line text is drawn twice as tall.
            var plateHeight = l.StripPlateH * (plate != 0 && t.Text.IsMultiLine() ? 2f : 1f);
            SetPlate(_strip, AnyBuiltRow(), true, t, plate, new Vector3(centre, 0.35f, z), plateWidth, plateHeight);
            // The plate follows the text's active state, so hiding the text also hides its plate.
            if (t.Plate != null && t.Plate.activeSelf != tr.gameObject.activeSelf)
            {
                t.Plate.SetActive(tr.gameObject.activeSelf);
            }
            return centre + plateWidth / 2f;
        }

        /// <summary>
        /// Returns the last good width in strip units. The stored value is kept while the text is
        /// inactive, when measuring throws, and when the result is 0.5 or less, NaN or infinite.
        /// </summary>
        private static float MeasureStripText(RowText t)
        {
            if (!t.T.gameObject.activeInHierarchy)
            {
                return t.Measured;
            }
            try
            {
                var bounds = t.Text.GetTextBounds();
                var width = bounds.size.x / Mathf.Abs(_strip.lossyScale.x);
                if (width > 0.5f && !float.IsNaN(width) && !float.IsInfinity(width))
                {
                    t.Measured = width;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Replays strip text measure: " + e.Message);
            }
            return t.Measured;
        }

        private static void ColourStrip()
        {
            var l = Layout.Current;
            foreach (var t in new[] { _sizeText, _emptyText, _importedEmptyText })
            {
                if (t?.Text != null)
                {
                    // Colour falls back in order: StripColor, then LengthColor, then the text's
                    // own default.
                    t.Text.TextColor = ParseColor(l.StripColor, ParseColor(l.LengthColor, t.Default));
                }
            }
        }

        private static void ShowStripText(RowText t, bool on)
        {
            if (t?.T == null)
            {
                return;
            }
            t.T.gameObject.SetActive(on);
            if (t.Plate != null)
            {
                t.Plate.SetActive(on);
            }
        }

        /// <summary>
        /// SortKeys and SortNames share indices. The label is the translated key, and SortChosen
        /// maps a translated label back to its index the same way.
        /// </summary>
        private static string SortLabel(int order)
        {
            return Strings.T(SortKeys[order]);
        }

        /// <summary>
        /// Uses the Options menu's graphics quality dropdown as a template. The load handle is kept
        /// in _optionsHandle. Any failure is logged and gives null, which means there is no sort
        /// control.
        /// </summary>
        private static DropdownControl OptionsDropdown()
        {
            try
            {
                AssetHandle<GameObject> handle = AssetLoader.Get().LoadAsset<GameObject>((AssetReference)OptionsMenuPrefab, AssetLoadingOptions.None);
                _optionsHandle = handle;
                return handle?.Asset != null
                    ? handle.Asset.GetComponentInChildren<OptionsMenu>(true)?.m_graphicsQuality
                    : null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Replays: the Options menu's dropdown: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Runs once, after the strip exists, and the _sortT check stops a second clone. The clone
        /// loses its copied text render objects and its Label child, and its fonts are scaled by
        /// SortFont. It is narrowed before the menu's home position is taken, so
        /// PlaceSortDropdown's offset starts from the narrowed menu.
        /// </summary>
        private static void CreateSortDropdown()
        {
            if (_strip == null || _sortT != null)
            {
                return;
            }
            var source = OptionsDropdown();
            if (source == null)
            {
                Plugin.Log.LogWarning("Replays: no dropdown in the Options menu; no sort");
                return;
            }

            var go = UnityEngine.Object.Instantiate(source.gameObject, _strip, false);
            go.name = "SortDropdown";
            go.SetActive(true);
            LayerUtils.SetLayer(go, _strip.gameObject.layer);
            _sortT = go.transform;
            _sort = go.GetComponent<DropdownControl>();

            foreach (var child in go.GetComponentsInChildren<Transform>(true))
            {
                if (child.name.StartsWith("UberText_RenderObject"))
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }
            var label = go.transform.Find("Label");
            if (label != null)
            {
                label.gameObject.SetActive(false);
            }

            var l = Layout.Current;
            foreach (var text in go.GetComponentsInChildren<UberText>(true))
            {
                text.FontSize = Mathf.RoundToInt(text.FontSize * l.SortFont);
            }
            NarrowSort(go.transform, l.SortWidth);
            if (_sort.m_menu != null)
            {
                _sortMenuHome = _sort.m_menu.transform.localPosition;
            }

            // One item is added per sort key, in index order. The selection starts at the current
            // view's stored sort.
            for (var i = 0; i < SortKeys.Length; i++)
            {
                _sort.addItem(SortLabel(i));
            }
            foreach (var item in _sort.GetComponentsInChildren<DropdownMenuItem>(true))
            {
                Fit.Label(item.m_text, false);
            }
            if (_sort.m_selectedItem?.m_text != null)
            {
                _sort.m_selectedItem.m_text.Alignment = UberText.AlignmentOptions.Center;
            }
            _sort.setSelection(SortLabel(SortOf(ReplayLibrary.Current)));
            _sort.setItemChosenCallback((chosen, previous) => SortChosen(chosen as string));
            _sort.setMenuShownCallback(shown =>
            {
                if (shown)
                {
                    LiftSortBars();
                }
            });
            PlaceSortDropdown(Layout.Current);
        }

        /// <summary>
        /// Finds the highest sorting order among the menu's direct children named Dropdown that
        /// have a mesh renderer. Item meshes named DropdownSelection are then drawn one above that.
        /// When no such child exists, nothing changes.
        /// </summary>
        private static void LiftSortBars()
        {
            if (_sort?.m_menu == null || _sort.m_menuItemContainer == null)
            {
                return;
            }
            var top = int.MinValue;
            foreach (Transform child in _sort.m_menu.transform)
            {
                var renderer = child.GetComponent<MeshRenderer>();
                if (renderer != null && child.name.StartsWith("Dropdown"))
                {
                    top = Mathf.Max(top, renderer.sortingOrder);
                }
            }
            if (top == int.MinValue)
            {
                return;
            }
            foreach (var item in _sort.m_menuItemContainer.GetComponentsInChildren<DropdownMenuItem>(true))
            {
                foreach (var renderer in item.GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer.GetComponent<MeshFilter>()?.sharedMesh?.name.StartsWith("DropdownSelection") ?? false)
                    {
                        renderer.sortingOrder = top + 1;
                    }
                }
            }
        }

        /// <summary>
        /// The dropdown's y scale stays 1, and only x and z take SortScale. The menu is reset to
        /// its home position before the world x offset is added, so repeated calls don't add up.
        /// The selected text is held at SortTextLift above the dropdown in world y.
        /// </summary>
        private static void PlaceSortDropdown(Layout l)
        {
            if (_sortT == null)
            {
                return;
            }
            _sortT.localPosition = new Vector3(l.SortX, 1f, l.SortZ);
            _sortT.localRotation = Quaternion.Euler(0f, l.SortRotY, 0f);
            _sortT.localScale = new Vector3(l.SortScale, 1f, l.SortScale);
            if (_sort?.m_menu != null)
            {
                var menu = _sort.m_menu.transform;
                menu.localPosition = _sortMenuHome;
                menu.position = menu.position + Vector3.right * (l.SortMenuX * Mathf.Abs(_strip.lossyScale.x));
            }
            var selected = _sort?.m_selectedItem != null ? _sort.m_selectedItem.m_text : null;
            if (selected != null)
            {
                var at = selected.transform.position;
                selected.transform.position = new Vector3(at.x, _sortT.position.y + SortTextLift, at.z);
            }
        }

        /// <summary>
        /// Width is a fraction of the current size, and 1 or more leaves the dropdown unchanged.
        /// The cut is the span times (1 minus width): a box spanning -2 to 2 at 0.75 loses 1. It
        /// reads _sort, so it must run after _sort is assigned.
        /// </summary>
        private static void NarrowSort(Transform root, float width)
        {
            if (width >= 1f)
            {
                return;
            }
            var box = root.GetComponent<MeshFilter>();
            var button = _sort.m_button != null ? _sort.m_button.transform : null;
            var menu = _sort.m_menu != null ? _sort.m_menu.transform : null;
            var label = root.Find("Label");
            var skip = new HashSet<Transform>();
            if (label != null)
            {
                skip.Add(label);
            }
            if (_sort.m_cancelCatcher != null)
            {
                skip.Add(_sort.m_cancelCatcher.transform);
            }

            if (box != null && Narrowing.Span(root, new[] { box }, out var lo, out var hi))
            {
                // The button's side sets which end keeps the button cap. With the button left of
                // the box middle, or with no button, the left end uses SortCapButton and the right
                // end SortCapEnd.
                var buttonLeft = button == null || root.InverseTransformPoint(button.position).x < (lo + hi) / 2f;
                var narrowing = Narrowing.Over(root, lo, hi,
                    buttonLeft ? SortCapButton : SortCapEnd,
                    buttonLeft ? SortCapEnd : SortCapButton,
                    (hi - lo) * (1f - width));
                // The button and the open menu are passed as transforms to keep, while the hidden
                // label and the cancel catcher are skipped.
                var keep = new HashSet<Transform>();
                if (button != null)
                {
                    keep.Add(button);
                }
                if (menu != null)
                {
                    keep.Add(menu);
                }
                narrowing.Apply(root, keep, skip);
            }
            else
            {
                Plugin.Log.LogWarning("Replays sort: no box mesh; the dropdown keeps its width");
            }

            if (menu == null)
            {
                return;
            }
            // The menu frame is made of its top, middle and bottom meshes, matched by name, and is
            // narrowed by the same fraction with SortMenuCap at both ends.
            var frame = menu.GetComponentsInChildren<MeshFilter>(true)
                .Where(f => f.name.StartsWith("DropdownTop") || f.name.StartsWith("DropdownMiddle") || f.name.StartsWith("DropdownBottom"))
                .ToList();
            if (Narrowing.Span(menu, frame, out var menuLo, out var menuHi))
            {
                Narrowing.Over(menu, menuLo, menuHi, SortMenuCap, SortMenuCap, (menuHi - menuLo) * (1f - width))
                    .Apply(menu, new HashSet<Transform>(), skip);
                return;
            }
            Plugin.Log.LogWarning("Replays sort: no menu frame meshes; the menu keeps its width");
        }

        /// <summary>
        /// Only the Saved and Imported views have a stored sort, and every other view sorts by
        /// index 0. A stored OldHeroSort value is rewritten in the config as SortNames[3]. An
        /// unknown name gives 0.
        /// </summary>
        private static int SortOf(ReplayLibrary.View view)
        {
            ConfigEntry<string> entry = view == ReplayLibrary.Saved ? Plugin.SortSaved
                : view == ReplayLibrary.Imported ? Plugin.SortImported
                : null;
            if (entry == null)
            {
                return 0;
            }
            if (entry.Value == OldHeroSort)
            {
                entry.Value = SortNames[3];
            }
            var index = Array.IndexOf(SortNames, entry.Value);
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// Returns, for each entry index, its display slot. Ties always fall back to the stored
        /// order. For sort 2 with places [3, 0, 1], the keys are 3, 99 and 1, because unplaced
        /// entries count as 99. The order is then entries 2, 0, 1, and the slots are [1, 2, 0].
        /// </summary>
        private static int[] SlotsOf(ReplayLibrary.View view)
        {
            var entries = view.Entries;
            IEnumerable<int> order = Enumerable.Range(0, entries.Count);
            switch (SortOf(view))
            {
                case 1:
                    order = order.Reverse();
                    break;
                case 2:
                    order = order.OrderBy(i => entries[i].Place > 0 ? entries[i].Place : 99).ThenBy(i => i);
                    break;
                case 3:
                    order = order.OrderBy(i => HeroName(entries[i].Hero), StringComparer.OrdinalIgnoreCase).ThenBy(i => i);
                    break;
                case 4:
                    order = order.OrderByDescending(i => entries[i].Minutes)
                        .ThenByDescending(i => entries[i].Turns)
                        .ThenBy(i => i);
                    break;
            }
            var slots = new int[entries.Count];
            var slot = 0;
            foreach (var i in order)
            {
                slots[i] = slot++;
            }
            return slots;
        }

        /// <summary>
        /// Falls back to the card id when the lookup finds nothing or throws, so the sort still has
        /// a key to compare.
        /// </summary>
        private static string HeroName(string card)
        {
            try
            {
                return DefLoader.Get()?.GetEntityDef(card)?.GetName() ?? card;
            }
            catch
            {
                return card;
            }
        }

        /// <summary>
        /// Ignores labels that match no key, views without a stored sort, and choices that are
        /// already stored. Only a real change is saved and leads to a resort.
        /// </summary>
        private static void SortChosen(string label)
        {
            var view = ReplayLibrary.Current;
            ConfigEntry<string> entry = view == ReplayLibrary.Saved ? Plugin.SortSaved
                : view == ReplayLibrary.Imported ? Plugin.SortImported
                : null;
            var index = label == null ? -1 : Array.FindIndex(SortKeys, k => Strings.T(k) == label);
            if (entry == null || index < 0 || entry.Value == SortNames[index])
            {
                return;
            }
            entry.Value = SortNames[index];
            Resort(Current);
        }

        /// <summary>
        /// The dropdown is shown only for the Saved and Imported views, and its selection is synced
        /// to that view's stored sort.
        /// </summary>
        private static void ShowSortButton()
        {
            if (_sortT == null)
            {
                return;
            }
            var view = ReplayLibrary.Current;
            var sortable = view == ReplayLibrary.Saved || view == ReplayLibrary.Imported;
            _sortT.gameObject.SetActive(sortable);
            if (sortable)
            {
                _sort.setSelection(SortLabel(SortOf(view)));
            }
        }

        /// <summary>
        /// Rows and Slots are indexed by entry, so a length mismatch means the set no longer
        /// matches its view and is skipped. Every part gets its new slot, and each built row is
        /// moved to its slot's position.
        /// </summary>
        private static void Resort(RowSet set)
        {
            if (set.Slots.Length != set.View.Entries.Count)
            {
                return;
            }
            set.Slots = SlotsOf(set.View);
            var l = Layout.Current;
            foreach (var parts in set.Parts)
            {
                parts.Index = set.Slots[parts.Entry];
            }
            for (var i = 0; i < set.Rows.Count; i++)
            {
                if (set.Rows[i] != null)
                {
                    set.Rows[i].transform.localPosition = RowPosition(set, set.Slots[i], l);
                }
            }
            // The entry that now heads the list is built at once if it hasn't been yet, and is
            // taken out of the creation queue so it isn't built twice.
            var top = Array.IndexOf(set.Slots, 0);
            if (top >= 0 && set.Rows[top] == null)
            {
                set.Queue.Remove(top);
                CreateRow(set, top);
            }
            var first = set.Parts.FirstOrDefault(p => p.Index == 0);
            if (first != null)
            {
                KeepScroll(() => UpdateExtent(first, l));
            }
            // A shown set scrolls back to the top, and the wheel target and shown values are reset
            // so the scroll doesn't move on afterwards.
            if (set.Shown && _scroll != null)
            {
                _scroll.SetScrollImmediate(0f);
                _wheelTarget = 0f;
                _wheelShown = 0f;
            }
            Plugin.Log.LogInfo("Replays: " + set.View.Name + " sorted " + SortNames[SortOf(set.View)] + "; first " + first?.Id);
        }

        /// <summary>
        /// True only for menu items inside the cloned sort dropdown, which tells them apart from
        /// items in any other dropdown.
        /// </summary>
        internal static bool IsSortItem(DropdownMenuItem item)
        {
            return _sortT != null && item != null && item.transform.IsChildOf(_sortT);
        }
    }
}
