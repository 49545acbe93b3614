/*
 * An on-screen IMGUI panel for tuning the replay card layout while the replays page is shown.
 * Update toggles the panel with the editor key and blocks page input under it. OnGUI scales
 * drawing to a 1080-point-tall space, works out the panel height from the selected tab, lets the
 * top border drag the panel, and then calls Draw. Draw reads each tab's named fields from
 * ReplaysUi.Layout.Current by reflection, writes back any slider change, and calls
 * ReplaysUi.ApplyLayout once per event when something changed. The shared statics _tab, _drag and
 * _moving carry the selected tab, the slider being dragged and the panel move from one GUI event
 * to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace HsPuzzleBridge
{
    /// <summary>
    /// An on-screen editor for the replay card, toggled by the editor key while the replays page
    /// is on screen. Every measurement the row is built with changes on the spot; Save writes the
    /// layout into the config, Revert goes back to the saved one and Defaults to the built-in one.
    /// </summary>
    internal static class ReplaysEditor
    {
        /// <summary>
        /// Toggled by Update and forced off when the page is hidden or when drawing throws; OnGUI
        /// draws nothing while it is false.
        /// </summary>
        public static bool Visible;

        /// <summary>
        /// Index into Tabs for the tab whose sliders are shown. Only a tab button click or
        /// SelectTab changes it.
        /// </summary>
        private static int _tab;
        /// <summary>
        /// Id of the slider being dragged, which is its layout field name or the colour field plus
        /// a channel index. It is null when no slider is held and is cleared on every MouseUp.
        /// </summary>
        private static string _drag;
        /// <summary>
        /// True while the panel's top border is held. It lets MovePanel follow MouseDrag events and
        /// write the position into the config.
        /// </summary>
        private static bool _moving;
        /// <summary>
        /// Offset from the panel's top-left corner to the mouse at grab time, so the panel does not
        /// jump to put its corner under the cursor.
        /// </summary>
        private static Vector2 _grab;
        /// <summary>
        /// Message shown under the Save, Revert and Defaults buttons. It starts empty.
        /// </summary>
        private static string _status = "";
        /// <summary>
        /// The editor is drawn in a 1080-point-tall space whatever the screen size, so its
        /// numbers read the same on a small screen and on a large one.
        /// </summary>
        private const float RefHeight = 1080f;

        // ---------------------------------------------------------------------------- layout

        private const float W = 360f;
        /// <summary>
        /// Inner margin, in reference points, around everything drawn inside the panel.
        /// </summary>
        private const float Pad = 10f;
        /// <summary>
        /// Height of one row, whether a slider, a label or a line of tab buttons. The panel height
        /// is counted in these rows.
        /// </summary>
        private const float RowH = 30f;

        /// <summary>
        /// One editable number: the name of a float field on ReplaysUi.Layout, the label shown
        /// beside it, and the slider's range and step.
        /// </summary>
        private sealed class Param
        {
            /// <summary>
            /// Field must match a public field of ReplaysUi.Layout exactly. Draw looks it up with
            /// GetField and casts its value to float, so a mismatched name throws inside OnGUI,
            /// which logs it and hides the editor.
            /// </summary>
            public string Field, Label;
            /// <summary>
            /// The slider clamps to Min..Max and snaps dragged values to whole multiples of Step.
            /// The minus and plus buttons move by exactly Step.
            /// </summary>
            public float Min, Max, Step;
        }

        /// <summary>
        /// A page of the editor: a button label, the sliders it shows and an optional colour field.
        /// </summary>
        private sealed class Tab
        {
            /// <summary>
            /// Also the key that SelectTab looks for.
            /// </summary>
            public string Name;
            /// <summary>
            /// Drawn one per row in array order. Their count sets part of the panel height.
            /// </summary>
            public Param[] Values;
            /// <summary>The layout field holding the tab's colour, edited as extra RGBA rows,
            /// or null when the tab has none.</summary>
            public string Color;
        }

        /// <summary>A text's tab: its position, size and plate, plus any extra values.</summary>
        private static Tab TextTab(string name, params Param[] more) => new Tab
        {
            Name = name,
            Color = name + "Color",
            Values = new[]
            {
                new Param { Field = name + "X", Label = "X", Min = -10, Max = 80, Step = 0.25f },
                new Param { Field = name + "Z", Label = "Y", Min = -30, Max = 10, Step = 0.1f },
                new Param { Field = name + "Scale", Label = "Size", Min = 0.2f, Max = 2, Step = 0.02f },
                new Param { Field = name + "Plate", Label = "Plate", Min = 0, Max = ReplaysUi.PlateStyles.Length - 1, Step = 1 },
                new Param { Field = name + "PlateW", Label = "Plate width", Min = 2, Max = 60, Step = 0.25f },
                new Param { Field = name + "PlateH", Label = "Plate height", Min = 1, Max = 15, Step = 0.1f }
            }.Concat(more).ToArray()
        };

        /// <summary>
        /// Builds a tab with just position and size for one element. The size step is chosen from
        /// the range: Minions (max 1.5) gets 0.02 and Hero (max 8) gets 0.1.
        /// </summary>
        private static Tab Element(string name, string prefix, string color, float minScale, float maxScale) => new Tab
        {
            Name = name,
            Color = color,
            Values = new[]
            {
                new Param { Field = prefix + "X", Label = "X", Min = -10, Max = 80, Step = 0.25f },
                new Param { Field = prefix + "Z", Label = "Y", Min = -30, Max = 10, Step = 0.1f },
                new Param { Field = prefix + "Scale", Label = "Size", Min = minScale, Max = maxScale,
                    Step = maxScale <= 2 ? 0.02f : 0.1f }
            }
        };

        /// <summary>
        /// All tabs, in the order their buttons appear, four to a row. There are eighteen, so the
        /// buttons take five rows.
        /// </summary>
        private static readonly Tab[] Tabs =
        {
            new Tab
            {
                // Row-wide values with no colour, so this tab adds no colour rows.
                Name = "Row",
                Values = new[]
                {
                    new Param { Field = "Pitch", Label = "Row spacing", Min = 5, Max = 40, Step = 0.5f },
                    new Param { Field = "Top", Label = "Page top offset", Min = -20, Max = 40, Step = 0.5f },
                    new Param { Field = "TextWidth", Label = "Text box width", Min = 5, Max = 60, Step = 1 },
                    new Param { Field = "PageShadow", Label = "Edge shadow", Min = 0, Max = 1, Step = 0.05f }
                }
            },
            new Tab
            {
                Name = "Background",
                Color = "BgColor",
                Values = new[]
                {
                    new Param { Field = "BgX", Label = "X", Min = 0, Max = 70, Step = 0.5f },
                    new Param { Field = "BgZ", Label = "Y", Min = -30, Max = 10, Step = 0.25f },
                    new Param { Field = "BgW", Label = "Width", Min = 10, Max = 80, Step = 0.5f },
                    new Param { Field = "BgH", Label = "Height", Min = 4, Max = 40, Step = 0.25f },
                    new Param { Field = "Border", Label = "Border", Min = 0, Max = 5, Step = 0.1f }
                }
            },
            Element("Hero", "Hero", null, 0.5f, 8),
            new Tab
            {
                Name = "Hero power",
                Values = new[]
                {
                    new Param { Field = "HpX", Label = "X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "HpZ", Label = "Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "HpScale", Label = "Size", Min = 0.5f, Max = 8, Step = 0.1f },
                    new Param { Field = "HpGap", Label = "Gap", Min = -15, Max = 15, Step = 0.25f },
                    new Param { Field = "HpLockSize", Label = "Lock size", Min = 0.1f, Max = 1.5f, Step = 0.05f },
                    new Param { Field = "HpLockZ", Label = "Lock Y", Min = -1, Max = 1, Step = 0.02f },
                    new Param { Field = "HpQuestGap", Label = "Quest cards gap", Min = 0, Max = 0.5f, Step = 0.01f },
                    new Param { Field = "HpQuestSize", Label = "Quest cards size", Min = 0.5f, Max = 2, Step = 0.01f },
                    new Param { Field = "HpQuestUp", Label = "Quest cards Y", Min = -0.5f, Max = 0.5f, Step = 0.01f },
                    new Param { Field = "HpQuestTrim", Label = "Quest cards width share", Min = 0.5f, Max = 1, Step = 0.005f },
                    new Param { Field = "HpQuestShift", Label = "Quest cards' hero power X", Min = -20, Max = 10, Step = 0.25f }
                }
            },
            new Tab
            {
                Name = "Trinkets",
                Values = new[]
                {
                    new Param { Field = "TrinketX", Label = "X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "TrinketZ", Label = "Y", Min = -30, Max = 10, Step = 0.25f },
                    new Param { Field = "TrinketScale", Label = "Size", Min = 0.5f, Max = 8, Step = 0.1f },
                    new Param { Field = "TrinketGap", Label = "Gap", Min = -15, Max = 15, Step = 0.25f }
                }
            },
            TextTab("Name"),
            TextTab("Place",
                new Param { Field = "PlaceTextLift", Label = "Text lift", Min = -3, Max = 3, Step = 0.05f },
                new Param { Field = "PlacePlateShift", Label = "Plate shift", Min = -10, Max = 10, Step = 0.1f }),
            TextTab("Date"),
            TextTab("Length"),
            Element("Minions", "Minion", null, 0.1f, 1.5f),
            Element("Watch", "Watch", null, 0.3f, 3),
            Element("Star", "Star", null, 0.3f, 5),
            new Tab { Name = "Trash", Values = new[]
            {
                new Param { Field = "TrashScale", Label = "Size (at the star's spot)", Min = 0.3f, Max = 5, Step = 0.1f }
            }},
            Element("Share", "Share", null, 0.3f, 5),
            Element("Bug", "Bug", null, 0.3f, 3),
            new Tab
            {
                Name = "Hand",
                Color = "HandCountColor",
                Values = new[]
                {
                    new Param { Field = "HandX", Label = "X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "HandZ", Label = "Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "HandScale", Label = "Size", Min = 0.5f, Max = 10, Step = 0.1f },
                    new Param { Field = "HandTilt", Label = "Tilt", Min = 0, Max = 45, Step = 1 },
                    new Param { Field = "HandCountScale", Label = "Count size", Min = 0.2f, Max = 3, Step = 0.05f },
                    new Param { Field = "HandCardsY", Label = "Focused card lift", Min = 0, Max = 12, Step = 0.25f },
                    new Param { Field = "HandCardsH", Label = "Cards height (up to 8)", Min = 2, Max = 30, Step = 0.25f },
                    new Param { Field = "HandCardsGap", Label = "Most step (up to 8)", Min = 1, Max = 20, Step = 0.25f },
                    new Param { Field = "HandPanelPad", Label = "Padding (up to 8)", Min = 0, Max = 6, Step = 0.1f },
                    new Param { Field = "HandManyH", Label = "Cards height (9+)", Min = 2, Max = 30, Step = 0.25f },
                    new Param { Field = "HandManyGap", Label = "Most step (9+)", Min = 1, Max = 20, Step = 0.25f },
                    new Param { Field = "HandManyPad", Label = "Padding (9+)", Min = 0, Max = 6, Step = 0.1f },
                    new Param { Field = "HandCardsFan", Label = "Cards turn", Min = 0, Max = 15, Step = 0.5f },
                    new Param { Field = "HandCardsArc", Label = "Cards arc", Min = 0, Max = 1, Step = 0.01f }
                }
            },
            new Tab
            {
                Name = "Hover cards",
                Values = new[]
                {
                    new Param { Field = "CardFixed", Label = "Fixed spot (0/1)", Min = 0, Max = 1, Step = 1 },
                    new Param { Field = "CardX", Label = "X", Min = -30, Max = 80, Step = 0.25f },
                    new Param { Field = "CardZ", Label = "Y", Min = -30, Max = 20, Step = 0.25f },
                    new Param { Field = "CardY", Label = "Lift", Min = 0, Max = 12, Step = 0.25f },
                    new Param { Field = "FocusH", Label = "Focused card height (all)", Min = 5, Max = 45, Step = 0.25f }
                }
            },
            new Tab
            {
                Name = "Strip",
                Color = "StripColor",
                Values = new[]
                {
                    new Param { Field = "ListTop", Label = "List top", Min = 0, Max = 20, Step = 0.25f },
                    new Param { Field = "ScrollRows", Label = "Wheel rows", Min = 0.25f, Max = 10, Step = 0.25f },
                    new Param { Field = "TitleArrowX", Label = "Title arrows apart", Min = 0, Max = 10, Step = 0.05f },
                    new Param { Field = "TitleArrowShift", Label = "Title arrows X", Min = -2, Max = 2, Step = 0.01f },
                    new Param { Field = "TitleArrowZ", Label = "Title arrows Y", Min = -5, Max = 5, Step = 0.05f },
                    new Param { Field = "TitleArrowSize", Label = "Title arrows size", Min = 1, Max = 15, Step = 0.25f },
                    new Param { Field = "TitleArrowRot", Label = "Title arrows turn", Min = -180, Max = 180, Step = 15 },
                    new Param { Field = "TabScale", Label = "Tabs size", Min = 0.6f, Max = 1.2f, Step = 0.01f },
                    new Param { Field = "TabShift", Label = "Tabs move (px)", Min = -60, Max = 60, Step = 1 },
                    new Param { Field = "TabGap", Label = "Tabs gap (px)", Min = -20, Max = 80, Step = 1 },
                    new Param { Field = "TabLift", Label = "Tabs lift", Min = 0, Max = 0.5f, Step = 0.01f },
                    new Param { Field = "TabX", Label = "Tabs X calibration (px)", Min = -40, Max = 40, Step = 0.5f },
                    new Param { Field = "TabZ", Label = "Tabs Y calibration (px)", Min = -40, Max = 40, Step = 0.5f },
                    new Param { Field = "TabPx", Label = "Tabs unit", Min = 0.005f, Max = 0.02f, Step = 0.0001f },
                    new Param { Field = "SizeX", Label = "Size X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "SizeZ", Label = "Size Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "SettingsX", Label = "Settings X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "SettingsZ", Label = "Settings Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "SettingsScale", Label = "Settings size", Min = 0.3f, Max = 3, Step = 0.05f },
                    new Param { Field = "StripIconSize", Label = "Button icons size", Min = 1, Max = 12, Step = 0.1f },
                    new Param { Field = "StripIconGap", Label = "Button icons gap", Min = -0.5f, Max = 2, Step = 0.05f },
                    new Param { Field = "StripField", Label = "Button icons + label share", Min = 0.4f, Max = 1.2f, Step = 0.01f },
                    new Param { Field = "ImportX", Label = "Import X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "ImportZ", Label = "Import Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "SortX", Label = "Sort X", Min = -10, Max = 80, Step = 0.25f },
                    new Param { Field = "SortZ", Label = "Sort Y", Min = -30, Max = 10, Step = 0.1f },
                    new Param { Field = "SortScale", Label = "Sort size", Min = 0.5f, Max = 10, Step = 0.1f },
                    new Param { Field = "SortRotY", Label = "Sort turn", Min = -180, Max = 180, Step = 90 },
                    new Param { Field = "SortWidth", Label = "Sort width (reopen)", Min = 0.3f, Max = 1.5f, Step = 0.01f },
                    new Param { Field = "SortFont", Label = "Sort font (reopen)", Min = 0.5f, Max = 2.5f, Step = 0.05f },
                    new Param { Field = "SortMenuX", Label = "Sort menu X", Min = -10, Max = 10, Step = 0.05f },
                    new Param { Field = "StripTextScale", Label = "Text size", Min = 0.2f, Max = 2, Step = 0.02f },
                    new Param { Field = "StripTextWidth", Label = "Text width", Min = 5, Max = 60, Step = 0.5f },
                    new Param { Field = "StripEmptyWidth", Label = "Empty line width", Min = 10, Max = 80, Step = 0.5f },
                    new Param { Field = "StripPlate", Label = "Plate", Min = 0, Max = ReplaysUi.PlateStyles.Length - 1, Step = 1 },
                    new Param { Field = "StripPlateH", Label = "Plate height", Min = 1, Max = 8, Step = 0.1f },
                    new Param { Field = "StripPlatePad", Label = "Plate padding", Min = 0, Max = 10, Step = 0.25f }
                }
            }
        };

        // ---------------------------------------------------------------------------- input

        public static void Update()
        {
            // Checked first so the editor never stays open or handles keys once the replays page
            // has gone.
            if (!ReplaysUi.PageShown)
            {
                // Clearing the flag here means the panel comes back closed the next time the page
                // opens.
                Visible = false;
                return;
            }

            // The key comes from the plugin config and is read each frame, so a change to it
            // applies at once.
            if (Input.GetKeyDown(Plugin.EditorKey.Value))
            {
                Visible = !Visible;
                // Set-up happens only on the press that opens the panel. Closing leaves the input
                // block as it is.
                if (Visible)
                {
                    // The panel soaks up its clicks, so the page's buttons do not fire through it.
                    PanelInputBlock.Install();
                    // Hands the block a check from ReplaysUi, so a press that would start a drag
                    // there is also judged by it.
                    PanelInputBlock.Grabs = ReplaysUi.DragWouldGrab;
                }
            }

            // Runs on every frame the page is shown, whether or not the panel is open.
            ReplaysUi.DragUpdate();
        }

        // ---------------------------------------------------------------------------- draw

        private static GUIStyle _title, _label, _value, _buttonText;
        /// <summary>
        /// One-pixel solid textures made once by EnsureStyles. _bg doubles as the flag that they
        /// exist.
        /// </summary>
        private static Texture2D _bg, _border, _bar, _fill, _button, _buttonHover, _tabOn;

        /// <summary>
        /// Unity calls this for each GUI event, such as Layout, Repaint and mouse events. Every
        /// check below runs once per event, not once per frame.
        /// </summary>
        public static void OnGUI()
        {
            if (!Visible || !ReplaysUi.PageShown) return;

            // Styles copy GUI.skin.label, which is only reachable inside OnGUI, so they are built
            // here on the first call.
            EnsureStyles();
            // Drawn before the matrix is scaled, so the overlay uses raw screen pixels.
            ReplaysUi.DrawDragOverlay();

            // Points-to-pixels factor. On a 720-pixel-tall screen it is 720 / 1080 ≈ 0.667, so a
            // 360-point panel is 240 pixels wide.
            var scale = Screen.height / RefHeight;
            var savedMatrix = GUI.matrix;
            var savedFont = GUI.skin.font;
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            try
            {
                var t = Tabs[_tab];
                // Row count: title plus one spare, tab button rows, one per value, five for a
                // colour (label and four channels), and the buttons plus status line. For the Row
                // tab: 2 + 5 + 4 + 0 + 2 = 13 rows, so the panel is 13 × 30 + 20 = 410 points
                // tall.
                var rows = 2 + (Tabs.Length + 3) / 4 + t.Values.Length
                    + (t.Color != null ? 5 : 0) + 2;
                // The position is stored in the config in reference points, so it stays in the
                // same relative place when the resolution changes.
                var panel = new Rect(Plugin.EditorX.Value, Plugin.EditorY.Value,
                    W, rows * RowH + Pad * 2);
                // The screen width is converted to points too, so the clamp in MovePanel works in
                // the same units as the panel.
                panel = MovePanel(panel, Screen.width / scale, Event.current);

                // Eaten in real pixels, the same rectangle outside the scaled GUI space
                PanelInputBlock.ScreenRect = new Rect(panel.x * scale,
                    Screen.height - panel.yMax * scale, panel.width * scale, panel.height * scale);
                // Draw runs after the move, so the controls are laid out at the panel's new spot
                // within the same event.
                Draw(panel, Event.current);
            }
            catch (Exception ex)
            {
                // Any failure, such as a layout field name that does not resolve, is logged once
                // and closes the panel, so it is not repeated on every GUI event.
                Plugin.Log.LogWarning($"Replays editor: {ex}");
                Visible = false;
            }
            finally
            {
                // Both matrix and font are restored even after an exception, so the scaling and
                // font do not leak into later GUI drawing.
                GUI.matrix = savedMatrix;
                GUI.skin.font = savedFont;
            }
        }

        /// <summary>
        /// Lays out the panel top to bottom, moving y down one row at a time. It also handles
        /// input, because IMGUI runs the same calls for every event type.
        /// </summary>
        private static void Draw(Rect panel, Event e)
        {
            // Ends any slider drag on release. MouseUp is not checked for a position, so releasing
            // anywhere in the panel's event stream ends it.
            if (e.type == EventType.MouseUp) _drag = null;

            // Textures are drawn only on Repaint. Controls still run on other events so they can
            // see clicks.
            if (e.type == EventType.Repaint)
            {
                // Background first, then four 2-point gold edges along the panel's sides.
                GUI.DrawTexture(panel, _bg);
                GUI.DrawTexture(new Rect(panel.x, panel.y, panel.width, 2), _border);
                GUI.DrawTexture(new Rect(panel.x, panel.yMax - 2, panel.width, 2), _border);
                GUI.DrawTexture(new Rect(panel.x, panel.y, 2, panel.height), _border);
                GUI.DrawTexture(new Rect(panel.xMax - 2, panel.y, 2, panel.height), _border);
            }

            // Called on every event, because OnGUI restores the previous skin font at the end of
            // each one.
            UseFont();
            var x = panel.x + Pad;
            var y = panel.y + Pad;
            // Inner width. With W = 360 and Pad = 10 it is 340, the width the slider maths below
            // is based on.
            var width = panel.width - Pad * 2;
            GUI.Label(new Rect(x, y, width, RowH), "Replay card layout", _title);
            y += RowH;

            var tabGap = 4f;
            // Four buttons per line with three 4-point gaps: (340 − 12) / 4 = 82 points each.
            var tabWidth = (width - tabGap * 3) / 4;
            for (var i = 0; i < Tabs.Length; i++)
            {
                // Tab i goes in column i % 4 on line i / 4. Tab 5 ("Name") sits in column 1 of the
                // second line.
                var col = i % 4;
                if (Button(new Rect(x + col * (tabWidth + tabGap), y + i / 4 * RowH, tabWidth, 26),
                    Tabs[i].Name, e, i == _tab))
                {
                    _tab = i;
                }
            }
            // Moves past every line of tab buttons, (18 + 3) / 4 = 5 lines, plus a 4-point gap.
            y += (Tabs.Length + 3) / 4 * RowH + 4;

            // Sliders edit this live instance in place. Revert and Defaults replace it.
            var layout = ReplaysUi.Layout.Current;
            var tab = Tabs[_tab];
            var changed = false;
            foreach (var p in tab.Values)
            {
                var field = typeof(ReplaysUi.Layout).GetField(p.Field);
                // Every Param field is expected to be a float. Colour fields are read separately
                // as strings.
                var value = (float)field.GetValue(layout);
                var next = Slider(new Rect(x, y, width, RowH), p.Label, value, p.Min, p.Max, p.Step, p.Field, e);
                // Writing back only on a real change keeps the many non-input events from marking
                // the layout changed.
                if (!Mathf.Approximately(next, value))
                {
                    field.SetValue(layout, next);
                    changed = true;
                }
                y += RowH;
            }

            // Colour tabs edit a hex string field with a status line and four 0..1 channel
            // sliders.
            if (tab.Color != null)
            {
                var field = typeof(ReplaysUi.Layout).GetField(tab.Color);
                var hex = (string)field.GetValue(layout);
                // The Place colour's fallback is the colour for place 1, and every other fallback
                // is white. The channel sliders start from the parsed result.
                var colour = ReplaysUi.ParseColor(hex,
                    tab.Color == "PlaceColor" ? ReplaysUi.PlaceColor(1) : Color.white);
                var whose = tab.Color == "PlaceColor" ? "by place" : "the asset's own";
                // An empty string means no colour is set, so the label says where the colour comes
                // from instead of showing a hex.
                GUI.Label(new Rect(x, y, width - 90, RowH), string.IsNullOrEmpty(hex)
                    ? "Colour: " + whose : "Colour: " + hex, _label);
                // Clears the field to an empty string, handing the colour back to the fallback
                // source.
                if (Button(new Rect(x + width - 86, y + 2, 86, 24), "Own colour", e, false))
                {
                    field.SetValue(layout, "");
                    changed = true;
                }
                y += RowH;

                // Value tuples in an array, so assigning channels[i].Value below changes the array
                // element itself.
                var channels = new (string Name, float Value)[]
                {
                    ("Red", colour.r), ("Green", colour.g), ("Blue", colour.b), ("Alpha", colour.a)
                };
                var recolour = false;
                for (var i = 0; i < 4; i++)
                {
                    // Each channel gets its own drag id, such as "BgColor0" for red, so two
                    // channels never share a drag.
                    var next = Slider(new Rect(x, y, width, RowH), channels[i].Name,
                        channels[i].Value, 0, 1, 0.02f, tab.Color + i, e);
                    if (!Mathf.Approximately(next, channels[i].Value))
                    {
                        channels[i].Value = next;
                        recolour = true;
                    }
                    y += RowH;
                }
                // All four channels are written together as one hex. Moving a single channel on an
                // unset colour also stores the fallback values of the other three.
                if (recolour)
                {
                    field.SetValue(layout, Hex(channels.Select(c => c.Value).ToArray()));
                    changed = true;
                }
            }

            y += 4;
            // Three buttons with two 4-point gaps: (340 − 8) / 3 ≈ 110.7 points each.
            var third = (width - 8) / 3;
            if (Button(new Rect(x, y, third, 26), "Save", e, false))
            {
                // Writes the serialized layout into the RowLayout config entry.
                Plugin.RowLayout.Value = layout.Serialize();
                _status = "Saved to the config";
            }
            if (Button(new Rect(x + third + 4, y, third, 26), "Revert", e, false))
            {
                // Reloads the saved layout. Setting changed makes the card redraw with it.
                ReplaysUi.Layout.Current = ReplaysUi.Layout.Load();
                changed = true;
                _status = "Back to the saved layout";
            }
            if (Button(new Rect(x + (third + 4) * 2, y, third, 26), "Defaults", e, false))
            {
                // A fresh Layout holds the built-in values. They stay unsaved until Save is
                // pressed.
                ReplaysUi.Layout.Current = new ReplaysUi.Layout();
                changed = true;
                _status = "Built-in layout (not saved yet)";
            }
            y += RowH;
            GUI.Label(new Rect(x, y, width, RowH), _status, _label);

            // ApplyLayout runs at most once per event, after every control has had its turn.
            if (changed)
            {
                ReplaysUi.ApplyLayout();
                // Any edit after a save clears the "Saved" message, so it never describes a layout
                // that has since changed.
                if (_status.StartsWith("Saved")) _status = "";
            }
        }

        // ---------------------------------------------------------------------------- interaction

        /// <summary>
        /// Drags the window by its top border, clamping it on screen; the spot is rounded to a
        /// whole point and saved into the config when it is let go.
        /// </summary>
        private static Rect MovePanel(Rect panel, float refW, Event e)
        {
            // The grab area is the top 40 points of the panel, which covers the title row.
            var bar = new Rect(panel.x, panel.y, panel.width, 40);
            // Ends the move when the button is up even if this GUI stream never saw the MouseUp,
            // for example after a release off screen.
            if (_moving && !Input.GetMouseButton(0)) EndMove();

            if (e.type == EventType.MouseDown && e.button == 0 && bar.Contains(e.mousePosition))
            {
                _moving = true;
                _grab = e.mousePosition - panel.position;
                // Using the event stops the title area's press from reaching the controls drawn
                // after this.
                e.Use();
            }
            else if (_moving && e.type == EventType.MouseDrag)
            {
                // Keeps the grab offset, so the panel moves with the cursor instead of snapping
                // its corner to it.
                panel.position = e.mousePosition - _grab;
                e.Use();
            }
            else if (_moving && e.type == EventType.MouseUp && e.button == 0)
            {
                EndMove();
                e.Use();
            }
            // Clamped in reference points. At 1920 × 1080 (scale 1) a 360-wide panel keeps x
            // within 0..1560. Max(0, …) keeps the range valid when the panel is bigger than the
            // screen.
            panel.x = Mathf.Clamp(panel.x, 0, Mathf.Max(0, refW - panel.width));
            panel.y = Mathf.Clamp(panel.y, 0, Mathf.Max(0, RefHeight - panel.height));
            if (_moving)
            {
                // Automatic saving is turned off around these two writes, so dragging updates the
                // entries without a file write on each event. EndMove saves once.
                Plugin.EditorX.ConfigFile.SaveOnConfigSet = false;
                Plugin.EditorX.Value = panel.x;
                Plugin.EditorY.Value = panel.y;
                Plugin.EditorX.ConfigFile.SaveOnConfigSet = true;
            }
            // The caller draws at this clamped spot even when no move is in progress, so a stored
            // spot off screen is pulled back into view.
            return panel;
        }

        private static void EndMove()
        {
            // Rounds the stored spot to whole points, then saves the config file once.
            _moving = false;
            Plugin.EditorX.Value = Mathf.Round(Plugin.EditorX.Value);
            Plugin.EditorY.Value = Mathf.Round(Plugin.EditorY.Value);
            Plugin.EditorX.ConfigFile.Save();
        }

        /// <summary>
        /// Switches to the tab with the given name.
        /// </summary>
        public static void SelectTab(string name)
        {
            // If no name matches, the current tab is kept. If names repeated, the last match would
            // win.
            for (var i = 0; i < Tabs.Length; i++)
                if (Tabs[i].Name == name) _tab = i;
        }

        /// <summary>
        /// An IMGUI slider with two buttons at the end: dragging the bar (or a click on it)
        /// moves the value, the buttons move it one step at a time.
        /// </summary>
        private static float Slider(Rect r, string label, float v, float min, float max, float step,
            string id, Event e)
        {
            // Fixed 108-point label column, so every slider's bar starts at the same x.
            GUI.Label(new Rect(r.x, r.y, 108, r.height), label, _label);
            // The bar takes what is left after the 108-point label, two 52-point spaces and 12 of
            // gaps. At the panel's inner width of 340 that is 116 points. It is 10 high.
            var bar = new Rect(r.x + 108, r.y + r.height / 2 - 5, r.width - 108 - 52 - 52 - 12, 10);
            // The click area is the full row height above the bar's x range, which makes the
            // 10-point-high bar easy to hit.
            var grab = new Rect(bar.x, r.y, bar.width, r.height);
            if (e.type == EventType.MouseDown && e.button == 0 && grab.Contains(e.mousePosition))
            {
                // A press on the bar claims the drag for this id. The check below then runs on the
                // same event, so a click jumps the value straight to the cursor.
                _drag = id;
            }
            if (_drag == id && (e.type == EventType.MouseDrag || e.type == EventType.MouseDown))
            {
                // Cursor position along the bar as a fraction, clamped so dragging past either end
                // pins the value at Min or Max.
                var frac = Mathf.Clamp01((e.mousePosition.x - bar.x) / bar.width);
                // Snaps to a multiple of step. With X's range −10..80, step 0.25 and frac 0.31:
                // −10 + 0.31 × 90 = 17.9, and 17.9 / 0.25 = 71.6 rounds to 72, giving 18.
                v = Mathf.Round((min + frac * (max - min)) / step) * step;
                e.Use();
            }
            if (e.type == EventType.Repaint)
            {
                GUI.DrawTexture(bar, _bar);
                // Fill and a 6-point handle mark where the value sits in its range.
                var fill = Mathf.Clamp01((v - min) / (max - min));
                GUI.DrawTexture(new Rect(bar.x, bar.y, bar.width * fill, bar.height), _fill);
                GUI.DrawTexture(new Rect(bar.x + bar.width * fill - 3, bar.y - 4, 6, bar.height + 8), _border);
            }
            var number = new Rect(bar.xMax + 6, r.y, 52, r.height);
            // Fields ending in "Plate" hold a style index, so the name of that plate style is
            // shown instead of the number.
            var shown = id.EndsWith("Plate")
                ? ReplaysUi.PlateStyles[Mathf.Clamp(Mathf.RoundToInt(v), 0, ReplaysUi.PlateStyles.Length - 1)]
                : v.ToString("0.###", CultureInfo.InvariantCulture);
            GUI.Label(number, shown, _value);
            // The minus and plus buttons step from the current value. The Clamp on return keeps
            // the result inside the range.
            if (Button(new Rect(number.xMax, r.y + 3, 26, r.height - 6), "-", e, false)) v -= step;
            if (Button(new Rect(number.xMax + 28, r.y + 3, 26, r.height - 6), "+", e, false)) v += step;
            return Mathf.Clamp(v, min, max);
        }

        /// <summary>
        /// A flat button in the panel's colours; true when it is clicked with the left button.
        /// </summary>
        private static bool Button(Rect r, string text, Event e, bool on)
        {
            // Hover is worked out from the event's mouse position, so it follows the cursor in the
            // scaled GUI space.
            var hover = r.Contains(e.mousePosition);
            if (e.type == EventType.Repaint)
            {
                // The selected tab uses the bronze texture ahead of the hover one, so it stays
                // marked while hovered.
                GUI.DrawTexture(r, on ? _tabOn : hover ? _buttonHover : _button);
                GUI.DrawTexture(new Rect(r.x, r.y, r.width, 1), _border);
                GUI.DrawTexture(new Rect(r.x, r.yMax - 1, r.width, 1), _border);
            }
            // The label is drawn on every event, as IMGUI labels are.
            GUI.Label(r, text, _buttonText);
            // Fires on press, not release. Using the event keeps a later control at the same spot
            // from also reacting to it.
            if (hover && e.type == EventType.MouseDown && e.button == 0)
            {
                e.Use();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns 0..1 channels into "#" plus two uppercase hex digits each: (1, 0.2, 0, 1) becomes
        /// 255, 51, 0, 255, which is "#FF3300FF".
        /// </summary>
        private static string Hex(float[] c)
        {
            var sb = new StringBuilder("#");
            foreach (var channel in c)
                sb.Append(Mathf.RoundToInt(Mathf.Clamp01(channel) * 255).ToString("X2"));
            return sb.ToString();
        }

        private static void UseFont()
        {
            // Takes the game's Franklin Gothic font when the text manager and font exist.
            // Otherwise the skin font is left as it is.
            var uber = UberTextMgr.Get();
            if (uber?.m_FranklinGothicFont != null) GUI.skin.font = uber.m_FranklinGothicFont;
        }

        /// <summary>
        /// One-pixel texture of a single colour. GUI.DrawTexture stretches it to fill any
        /// rectangle.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            t.Apply();
            return t;
        }

        /// <summary>
        /// Copies the skin's label style, then sets size, colour and alignment. Text does not wrap
        /// and may overflow its rectangle rather than being cut off.
        /// </summary>
        private static GUIStyle Style(int size, Color color, TextAnchor anchor)
        {
            return new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                alignment = anchor,
                wordWrap = false,
                clipping = TextClipping.Overflow,
                normal = { textColor = color }
            };
        }

        private static void EnsureStyles()
        {
            // Runs once. All textures and styles are built together, so _bg being set means the
            // rest are too.
            if (_bg != null) return;

            // Accent colour for the title and slider values. Cream is for labels and button text.
            var /* amber */ accent = new Color(1.0f, 0.83f, 0.42f);
            var /* cream */ cream = new Color(0.96f, 0.91f, 0.80f);
            _bg = Solid(new Color(0.110f, 0.075f, 0.05f, 0.94f));
            _border = Solid(new Color(0.78f, 0.60f, 0.27f, 1)); // gold
            _bar = Solid(new Color(0.27f, 0.18f, 0.10f, 1));
            _fill = Solid(new Color(0.62f, 0.42f, 0.13f, 1)); // bronze
            _button = Solid(new Color(0.27f, 0.18f, 0.10f, 1));
            _buttonHover = Solid(new Color(0.45f, 0.30f, 0.14f, 1));
            // The selected tab uses the same bronze as the slider fill.
            _tabOn = Solid(new Color(0.62f, 0.42f, 0.13f, 1)); // bronze

            // The title is a little larger than the 15-point text used everywhere else. Values are
            // right-aligned against the minus and plus buttons.
            _title = Style(19, accent, TextAnchor.MiddleLeft);
            _label = Style(15, cream, TextAnchor.MiddleLeft);
            _value = Style(15, accent, TextAnchor.MiddleRight);
            _buttonText = Style(15, cream, TextAnchor.MiddleCenter);
        }
    }
}
