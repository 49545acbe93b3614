using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Hearthstone.UI;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HsPuzzleBridge
{
    internal static partial class ReplaysUi
    {
        /// <summary>
        /// Builds a file-name fragment for a timeline point: the kind or verb, then "-on" when the
        /// point has a target and "-arg" when it has an argument, with spaces turned into dashes.
        /// </summary>
        static string Slug(ReplayTimeline.Point p)
        {
            // a turn end and a reconnect point have no verb to name
            string name = p.Kind == "ce" ? "tavern" : p.Kind == "rc" ? "reconnected" : p.Verb ?? "action";
            // An empty target or argument counts as absent, the same as null, so neither adds a
            // suffix.
            bool target = !string.IsNullOrEmpty(p.Target), arg = !string.IsNullOrEmpty(p.Arg);
            return (name + (target ? "-on" : "") + (arg ? "-arg" : "")).Replace(' ', '-');
        }

        // a dialog only exists once we show it
        static IEnumerator PopupShot(string dir, string name, List<string> done, Action show)
        {
            // If showing the dialog throws, nothing is captured and nothing is added to `done`;
            // the coroutine ends before waiting.
            try { show(); } catch (Exception e) { Plugin.Log.LogWarning($"Tour: {name}: {e.Message}"); yield break; }
            // Waits up to five seconds of real time; if no dialog appears, the shot below is still
            // taken of whatever is on screen.
            yield return Until(() => CurrentDialog() != null, 5f);
            yield return new WaitForSecondsRealtime(1f);           // let the fade and the text settle
            yield return Shot(dir, name, 1f, done);
            // the way to discard is also the one that unsets the flags the old dialog set; a dismiss
            // that skips them leaves the next show looking already-seen and nothing comes up.
            var popup = CurrentDialog() as AlertPopup;
            // Only an AlertPopup is answered; any other dialog type is left up, and the wait below
            // then runs its full five seconds.
            if (popup != null) Traverse.Create(popup).Method("ButtonPress", new[] { typeof(AlertPopup.Response) }).GetValue(AlertPopup.Response.CANCEL);
            yield return Until(() => CurrentDialog() == null, 5f);
            yield return new WaitForSecondsRealtime(0.5f);         // let it finish leaving before the next one comes up
        }

        /// <summary>
        /// The dialog manager's private current-dialog field, read by reflection; null when there
        /// is no manager or no dialog is up.
        /// </summary>
        static DialogBase CurrentDialog()
        {
            var m = DialogManager.Get();
            return m == null ? null : Traverse.Create(m).Field("m_currentDialog").GetValue<DialogBase>();
        }

        /// <summary>
        /// Ends as soon as `ready` returns true, or when the time runs out, whichever comes first;
        /// it never reports which. Real time is used so a paused or slowed game clock does not
        /// stretch the wait.
        /// </summary>
        static IEnumerator Until(Func<bool> ready, float timeout)
        {
            float until = Time.realtimeSinceStartup + timeout;
            while (Time.realtimeSinceStartup < until)
            {
                bool done;
                // A check that throws counts as not ready, so a half-built dialog is polled again
                // next frame instead of ending the coroutine.
                try { done = ready(); } catch { done = false; }
                if (done) yield break;
                yield return null;
            }
        }

        /// <summary>
        /// Saves the top `share` of the screen as "&lt;name&gt;.png" in `dir` and records
        /// "&lt;folder&gt;/&lt;name&gt;.png" in `done`; a failed capture or write is logged and
        /// leaves `done` unchanged.
        /// </summary>
        static IEnumerator Shot(string dir, string name, float share, List<string> done)
        {
            // ReadPixels reads the back buffer, which holds the finished frame only after
            // rendering ends.
            yield return new WaitForEndOfFrame();
            Texture2D tex = null;
            try
            {
                int w = Screen.width, h = Screen.height;
                // For example, a 1080-row screen with share 0.5 gives 540 rows; the clamp keeps at
                // least one row and never more than the screen.
                int rows = Mathf.Clamp(Mathf.RoundToInt(h * share), 1, h);
                tex = new Texture2D(w, rows, TextureFormat.RGB24, false);
                // Screen-space rows count up from the bottom, so starting at h - rows takes the
                // top of the screen.
                tex.ReadPixels(new Rect(0f, h - rows, w, rows), 0, 0, false);
                tex.Apply(false);
                File.WriteAllBytes(Path.Combine(dir, name + ".png"), tex.EncodeToPNG());
                // Added only after the write succeeds, so the list names only files that exist.
                done.Add(Path.GetFileName(dir) + "/" + name + ".png");
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Tour: shot {name}: {e.Message}"); }
            finally { if (tex != null) UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// Longer extensions come first, so ".jsonl.gz" is matched before ".gz" when the list is
        /// checked in order.
        /// </summary>
        static readonly string[] ImportTypes = { ".jsonl.gz", ".jsonl", ".gz", ".log" };
        static readonly List<string> _importLines = new List<string>();
        static int _shownVersion = -1;
        static readonly Dictionary<ReplayLibrary.View, KeyValuePair<int, string>> _sizes =
            new Dictionary<ReplayLibrary.View, KeyValuePair<int, string>>();
        /// <summary>
        /// One icon of the strip with its label; the measured fields hold the pose seen once the
        /// centre column was measured, so the strip can be rebuilt from them.
        /// </summary>
        sealed class StripIcon { public UberText Label; public Vector3 LabelHome; public Transform Icon; public float Aspect;
            // what was seen when the centre column was measured, to rebuild the strip from
            public bool Measured; public Vector3 Centre, LabelAt, Right; public float Width, Letter, Middle, Across; public Quaternion Turn;
            public float Box; public bool Narrowed, Logged; }
        static readonly List<StripIcon> _stripIcons = new List<StripIcon>();
        /// <summary>
        /// SortNames and SortKeys are parallel arrays: the same index is the same sort, so they
        /// must keep the same order and length.
        /// </summary>
        static readonly string[] SortNames = { "Newest first", "Oldest first", "Best place", "Hero name (A-Z)", "Longest" };
        static readonly string[] SortKeys = { "sort.newestFirst", "sort.oldestFirst", "sort.bestPlace", "sort.heroName", "sort.longest" };

        // decor hidden since when, or -10s while nothing is hiding anything
        static float _hiddenAt = -10f;

        /// <summary>
        /// A plate style is an index into this array, and values 1 to 3 also index PlateUv;
        /// "ribbon" (4) has no UV entry here and is not given a generated mesh in RowSet.Clear.
        /// </summary>
        internal static readonly string[] PlateStyles = { "none", "tab", "pill", "band", "ribbon" };

        // every style is a bundled icon: this mesh is only the shape, the icon's transparency is the outline
        static readonly Rect[] PlateUv =
        {
            default,
            Rect.MinMaxRect(0.376f, 0.906f, 0.620f, 1.000f),   // tab, the quest frame
            Rect.MinMaxRect(0.309f, 0.453f, 0.693f, 0.566f),   // pill, a reward splat's name
            Rect.MinMaxRect(0.030f, 0.578f, 0.970f, 0.836f),   // band, span title management
        };

        // built once, one per view
        static readonly RowSet[] Sets = ReplayLibrary.Views.Select(v => new RowSet(v)).ToArray();

        /// <summary>
        /// Adds the replays button once the mode's stats button is ready; any exception is logged
        /// rather than passed back into the game's own setup.
        /// </summary>
        [HarmonyPatch(typeof(BaconDisplay), "OnStatsButtonReady")]
        static class AddButton
        {
            static void Postfix(VisualController buttonVisualController)
            {
                try { CreateButton(buttonVisualController); }
                catch (Exception e) { Plugin.Log.LogWarning("Replays button: " + e); }
            }
        }

            /// <summary>
            /// Every row position, size and colour, overridable field by field from the RowLayout
            /// setting. Field names are the setting's keys and DragTarget refers to them by name,
            /// so renaming a field breaks saved layouts and dragging.
            /// </summary>
            internal sealed class Layout
            {
                public float Pitch = 17f;
                public float TextWidth = 32f;
                public float PageShadow = 0.20f;
                public float BgX = 38.8f, BgZ = -8.5f, BgW = 73.9f, BgH = 16.25f, Border = 2f;
                public float HeroX = 9.25f, HeroZ = -10.1f, HeroScale = 5.7f;
                public float HpX = 17.75f, HpZ = -4.85f, HpScale = 2.9f, HpGap = 5.5f;
                // the padlock on a hero power with no recorded choices, `LockSize` of the power's
                // width, and the gap between the quest cards, a share of the power's frame width
                public float HpLockSize = 0.36f, HpQuestGap = 0.06f;
                // the quest cards beside the big hero power: their height in its frames, how far
                // up from the frame's middle, and the share of a card's width the next one starts at
                public float HpQuestSize = 1.29f, HpQuestUp = 0.04f, HpQuestTrim = 0.785f;
                public float HpQuestShift = -3f;
                public float TrinketX = 17.75f, TrinketZ = -10.4f, TrinketScale = 2.9f, TrinketGap = 5.5f;
                public float NameX = 8.8f, NameZ = -14.4f, NameScale = 0.63f;
                public float StarX = 29.15f, StarZ = -1.4f, StarScale = 3.6f, TrashScale = 1.8f;
                public float ShareX = 39.1f, ShareZ = -1.4f, ShareScale = 1.8f;
                public float PlaceX = 34f, PlaceZ = -2f, PlaceScale = 0.84f, PlaceTextLift = 0.6f;
                public float DateX = 60.95f, DateZ = -2.15f, DateScale = 0.76f;
                public float LengthX = 50.2f, LengthZ = -2.15f, LengthScale = 0.76f;
                public float MinionX = 26.35f, MinionZ = -3.9f, MinionScale = 0.82f;
                public float WatchX = 70.25f, WatchZ = -3.2f, WatchScale = 0.8f;
                public float BugX = 0.4f, BugScale = 0.9f;
                // the back-pointing arrow to the left of the title heading
                public float TitleArrowX = 1.39f, TitleArrowShift = 0.11f, TitleArrowSize = 2.6f, TitleArrowRot = 90f;
                // the tab bar: each plate is the mesh the game's own tabs are built from, this much
                // bigger than a tab by one shared scale, shifted by these along the slot pitch and
                // a row below, with `TabLift` raised above the bar's top by the lip's thickness
                public float TabPx = 0.01066f, TabPlateSX = 1.43f, TabPlateSY = 1.45f, TabScale = 0.91f;
                public float TabShift = 23f, TabGap = 28f, TabLift = 0.03f;
                // a tab's inlay at rest, optional
                public string TabIdleColor = "";
                public float ListTop = 3.55f;
                public float SizeX = 40f, SizeZ = -0.25f;
                public float SettingsX = 70.25f, SettingsZ = -0.25f, SettingsScale = 0.8f;
                public float ImportX = 59.5f, ImportZ = -0.25f;
                public float SortX = 12.1f, SortZ = -0.25f, SortScale = 4f;
                public float SortRotY = 180f, SortWidth = 0.78f;
                // how big the sort's text is, as a fraction of the button
                public float SortFont = 1.35f;
                // the sort dropdown's menu, sideways from the button and level with it
                public float SortMenuX = 1.9f;
                public float StripTextScale = 0.8f, StripTextWidth = 24f, StripEmptyWidth = 38f;
                public float ImportedEmptyX = 38f, ImportedEmptyWidth = 34f;
                public float EmptyHelpSize = 3.2f, EmptyHelpGap = 0.8f;
                // how big the tip lines on the Import page are and how much space each leaves for
                // its wrapped lines
                public float EmptyTipText = 1.15f;
                public float EmptyTipGap = 0.5f;
                public float StripPlate = 4f, StripPlateH = 3.4f, StripPlatePad = 2f;
                public string StripColor = "";
                // the four icons and their labels beside them, as the bundled strip's
                public float StripIconSize = 5.2f, StripIconGap = 0.25f, StripField = 0.68f;
                // their tint when lit, optional
                public string StripIconColor = "";
                // how many height-capped rows the list shows before it scrolls: fractional, so a
                // third row can peek. `CardFixed` below 1 hands the spare height back to the rows.
                public float ScrollRows = 1f;
                public float CardFixed = 1f;
                public float CardX = 38.75f, CardZ = -10.75f, CardY = 10f, FocusH = 27f;
                // every color below is optional and set by hand
                public string BgColor = "#FFFFFFFF";
                public string NameColor = "#F5F5F5FF";
                // this row's `Place` and `Date` and `Length` settings, as `Name`'s:
                // `NamePlate` is the style (0 none, 1 tab, 2 pill, 3 band, 4 ribbon).
                public string PlaceColor = "";
                public string DateColor = "";
                public string LengthColor = "";
                public float NamePlate = 2f, NamePlateW = 11.85f, NamePlateH = 3.4f;
                public float PlacePlate = 1f, PlacePlateW = 15.2f, PlacePlateH = 3.05f;
                public float DatePlate = 3f, DatePlateW = 29.45f, DatePlateH = 3f;
                public float LengthPlate = 3f, LengthPlateW = 24.25f, LengthPlateH = 3f;
                public float PlaceMaxW = 7.6f, DateMaxW = 10f, LengthMaxW = 11.5f;
                // the hand icon, its tilt and count, and the panel its cards open in
                public float HandX = 20.75f, HandZ = -14.55f, HandScale = 3.4f;
                public float HandTilt = 12f;
                public float HandCountScale = 0.8f;
                // optional, as `BgColor`; it colours the count's text alone
                public string HandCountColor = "";
                public float HandCardsY = 10f, HandCardsH = 14f;
                public float HandCardsGap = 10.5f;
                public float HandPanelPad = 1.5f;
                public float HandManyH = 12f, HandManyGap = 10f;
                public float TabZ = 0f;
                public float BugZ = 0f;
                public float TitleArrowZ = 0f;
                public float TabX = 0f;
                public float EmptyHelpZ = 0f;
                public float HandCardsFan = 0f, HandCardsArc = 0f;
                public float HandManyPad = 0f;
                public float PlacePlateShift = 0f;
                public float Top = 0f, HpLockZ = 0f;

                /// Reads the `RowLayout` setting: `CardX=38.75;CardZ=-10.75`.
                public static Layout Load()
                {
                    var layout = new Layout();
                    // A part without "=", or with nothing before it, is skipped, as are unknown
                    // names and numbers that do not parse; those fields keep their defaults.
                    foreach (var part in Plugin.RowLayout.Value.Split(';'))
                    {
                        int at = part.IndexOf('=');
                        if (at <= 0) continue;
                        // The lookup is exact and case-sensitive against public fields, so the
                        // saved key must match the field name as written.
                        var field = typeof(Layout).GetField(part.Substring(0, at).Trim());
                        string value = part.Substring(at + 1).Trim();
                        if (field != null && !field.IsStatic)
                        {
                            // a field that is not a number is a colour, kept as the words it was saved as
                            if (field.FieldType == typeof(string)) field.SetValue(layout, value);
                            else if (float.TryParse(value, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var number))
                                field.SetValue(layout, number);
                        }
                    }
                    return layout;
                }

                /// <summary>
                /// Read once when the type is first used; later changes to the setting apply only
                /// where Current is reassigned.
                /// </summary>
                public static Layout Current = Load();

                /// Every field that differs from the defaults, as the words `Load` reads back.
                public string Serialize()
                {
                    // A fresh instance supplies the defaults, so a layout equal to the defaults
                    // serializes to an empty string.
                    var defaults = new Layout();
                    var parts = new List<string>();
                    foreach (var field in typeof(Layout).GetFields())
                        if (!field.IsStatic)
                        {
                            object here = field.GetValue(this), there = field.GetValue(defaults);
                            if (!Equals(here, there))
                                parts.Add(field.Name + "=" + (here is float number
                                    ? number.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) : here));
                        }
                    return string.Join(";", parts.ToArray());
                }
            }

        /// <summary>
        /// One text field of a row, with the colour it started with and the optional plate behind
        /// it.
        /// </summary>
        sealed class RowText
        {
            public Transform T;
            public UberText Text;
            public Color Default;
            // the board's own rounded plate behind this row's text, when its settings turn one on
            public GameObject Plate;
            public int PlateStyle;
            public float Measured;   // the text's own width
        }

        sealed class RowParts
        {
            public RowSet Set;
            public WidgetInstance Widget;
            public bool Hidden;
            public int SetUpFrame;
            public float SetUpAt;
            public int Index, Entry, Place, MinionCount;
            public string Id;
            public Transform Heart;   // the plate's star
            public Renderer HeartIcon;
            public float HeartY, HeartUnit;
            public bool? HeartSaved;        // the heart as this row last drew it
            public bool HeartHover;
            public Transform Trash;   // the trash can, beside the heart
            public Transform Share;   // the share icon
            public Transform Row;     // the clone under Roster: a child, so the clip clamps it
            public Transform Root, Bg, Hero, HeroPower, DualHeroPower, Trinket1, Trinket2, Minions;
            public Transform Watch;
            public Tile9Mesh Tile;
            public Material BgMaterial;          // the background's recolored copy, if any
            public Color BgDefault;              // its quad's stock colour, for the settings window
            public readonly List<Transform> TrinketSlots = new List<Transform>();
            // the portrait big beside a tray plate, and its slot's own cost when it has one
            public readonly List<KeyValuePair<Transform, Transform>> BigCards = new List<KeyValuePair<Transform, Transform>>();
            public readonly List<Transform> MinionBigCards = new List<Transform>();
            public RowText Name, PlaceText, Date, Length;
            public MeshFilter Roster;
            public bool PortraitNameHidden;
            public bool TrinketsOpened;
            public bool HpLocked;
            public Transform HpLock;
            public Transform HpBig;
            public int HpQuestGoal;
            public readonly List<string> HpQuestIds = new List<string>();
            public readonly List<List<KeyValuePair<int, int>>> HpQuestTags =
                new List<List<KeyValuePair<int, int>>>();
            public readonly List<Transform> HpQuestCards = new List<Transform>();
            public HandParts Hand;
        }

        /// <summary>
        /// The rows of one view, built once for each view.
        /// </summary>
        sealed class RowSet
        {
            public readonly ReplayLibrary.View View;
            public readonly List<GameObject> Rows = new List<GameObject>();
            public readonly List<RowParts> Parts = new List<RowParts>();
            public readonly List<int> Queue = new List<int>();
            // which import each visible slot shows, slot-only so a scroll just rebuilds them
            public int[] Slots = new int[0];
            public int Loading;
            public int BuiltVersion = -1;
            /// <summary>
            /// A download that ends after a rebuild sees a different generation and is discarded
            /// instead of being shown on the wrong page.
            /// </summary>
            public int Generation;      // bumped by every rebuild
            public float QueueWaitingSince;
            public UIBScrollableItem Extent;
            public bool Shown;  // its parts stand somewhere and its rows load
            public RowSet(ReplayLibrary.View view) { View = view; }

            /// <summary>
            /// Destroys everything the set built and resets it to empty; Generation is bumped so
            /// work still in flight for the old rows is ignored.
            /// </summary>
            public void Clear()
            {
                foreach (var part in Parts)
                {
                    if (part.BgMaterial != null) UnityEngine.Object.Destroy(part.BgMaterial);
                    // a rectangle's own generated mesh dies with the row, as the clone's did
                    foreach (var text in new[] { part.Name, part.PlaceText, part.Date, part.Length })
                        if (text?.Plate != null && text.PlateStyle != 4)
                        {
                            var generated = text.Plate.GetComponent<MeshFilter>()?.sharedMesh;
                            if (generated != null) UnityEngine.Object.Destroy(generated);
                        }
                }
                foreach (var row in Rows) if (row != null) UnityEngine.Object.Destroy(row);
                Rows.Clear(); Parts.Clear(); Queue.Clear(); Loading = 0; Generation++;
                if (Extent != null) UnityEngine.Object.Destroy(Extent.gameObject);
                Extent = null;
            }
        }

        /// <summary>
        /// The hand icon of one row, with its count and the panel of cards that slides out.
        /// </summary>
        sealed class HandParts
        {
            public List<ReplayLibrary.Minion> Entries;
            public Transform Icon;
            public RowText Count;
            public List<Actor> Cards;
            public GameObject Panel;
            public Tile9Mesh PanelTile;
            public bool Open;
            public float Slide;                 // 0 tucked in, 1 out
            public float CardTop, CardBottom, CardW;   // the layout's own, kept to scale it by
        }

        /// <summary>
        /// One import's outcome; fields are lowercase and default to empty so a missing value is
        /// never null.
        /// </summary>
        [Serializable]
        sealed class ImportResult
        {
            public int place;
            public string @file = "";
            public string result = "";
            public string id = "";
            public string reason = "";
            public string code = "";
            public string detail = "";
            public string hero = "";
            public string start = "";
        }

        static int _paperPieces = -1;
        static float _shadowStrength = -1f;

        /// A corner of a tab's mesh: where it stands and where it reads the texture.
        struct TabVert { public Vector2 At, Tex; public TabVert(Vector2 at, Vector2 tex) { At = at; Tex = tex; } }

        /// <summary>
        /// Links a settings tab to the Layout fields it edits, found by name, and the row parts it
        /// moves; an empty Size, W or H means that tab has no such control.
        /// </summary>
        sealed class DragTarget
        {
            public string Tab, X, Z, Size, W, H;
            public Func<RowParts, IEnumerable<Transform>> Objects;
        }

        static readonly DragTarget[] DragTargets =
        {
            new DragTarget { Tab = "Background", X = "BgX", Z = "BgZ", W = "BgW", H = "BgH", Objects = p => new[] { p.Bg } },
            new DragTarget { Tab = "Hero", X = "HeroX", Z = "HeroZ", Size = "HeroScale", Objects = p => new[] { p.Hero } },
            new DragTarget { Tab = "Hero power", X = "HpX", Z = "HpZ", Size = "HpScale", Objects = p => new[] { p.HeroPower } },
            new DragTarget { Tab = "Trinkets", X = "TrinketX", Z = "TrinketZ", Size = "TrinketScale", Objects = p => new[] { p.Trinket1, p.Trinket2 } },
            TextTarget("Name", p => p.Name), TextTarget("Place", p => p.PlaceText),
            TextTarget("Date", p => p.Date), TextTarget("Length", p => p.Length),
            new DragTarget { Tab = "Minions", X = "MinionX", Z = "MinionZ", Size = "MinionScale", Objects = p => new[] { p.Minions } },
            new DragTarget { Tab = "Watch", X = "WatchX", Z = "WatchZ", Size = "WatchScale", Objects = p => new[] { p.Watch } },
            // the star is the plate's own heart now, with the trash can beside it
            new DragTarget { Tab = "Star", X = "StarX", Z = "StarZ", Size = "StarScale", Objects = p => new[] { p.Heart } },
            new DragTarget { Tab = "Trash", X = "StarX", Z = "StarZ", Size = "TrashScale", Objects = p => new[] { p.Trash } },
            new DragTarget { Tab = "Share", X = "ShareX", Z = "ShareZ", Size = "ShareScale", Objects = p => new[] { p.Share } },
            new DragTarget { Tab = "Hand", X = "HandX", Z = "HandZ", Size = "HandScale", Objects = p => new[] { p.Hand?.Icon } },
        };

        // The tab's outline over its own texture's pixels (top-referenced, as the strip's UVs are),
        // one slant per side as its own face slants
        static readonly Vector2[] TabPlate =
        {
            new Vector2(385, TabPlateTopV), new Vector2(633, TabPlateTopV), new Vector2(TabPlateRight, 39), new Vector2(TabPlateRight, 59),
            new Vector2(641, TabPlateBottomV), new Vector2(379, TabPlateBottomV), new Vector2(TabPlateLeft, 59), new Vector2(TabPlateLeft, 39),
        };
        static readonly Vector2[] TabLeftSlant = { new Vector2(349, TabSlantTopV), new Vector2(357, TabSlantTopV), new Vector2(383, TabSlantBottomV), new Vector2(375, TabSlantBottomV) };
        static readonly Vector2[] TabRightSlant = { new Vector2(660, TabSlantTopV), new Vector2(668, TabSlantTopV), new Vector2(651, TabSlantBottomV), new Vector2(643, TabSlantBottomV) };

        /// <summary>
        /// Source rectangles in texture pixels for the tab's face and its edge.
        /// </summary>
        static readonly UnityEngine.Rect TabFaceSrc = new UnityEngine.Rect(112, 20, 250, 18);
        static readonly UnityEngine.Rect TabEdgeSrc = new UnityEngine.Rect(400, 77, 220, 10);

        static Vector3 _down = Vector3.back;

        /// <summary>
        /// TabNames, TabKeys and the three per-tab arrays are indexed alike and must stay three
        /// long.
        /// </summary>
        static readonly string[] TabNames = { "Recent", "Saved", "Imported" };
        static readonly string[] TabKeys = { "page.tab.recent", "page.tab.saved", "page.tab.imported" };
        static readonly UberText[] _tabTexts = new UberText[3];
        static readonly bool[] _tabHover = new bool[3];
        static readonly Transform[] _tabHits = new Transform[3];

        static readonly string[] TourLocales = { "xxXX", "enUS", "deDE", "frFR", "esES", "esMX", "itIT", "ptBR", "plPL", "jaJP", "koKR", "zhCN", "zhTW", "thTH" };

        /// <summary>
        /// Moves an object sideways far enough to take it out of view without disabling it.
        /// </summary>
        static readonly Vector3 ParkOffset = new Vector3(400f, 0f, 0f);

        /// The stock row's parts, by name.
        static readonly string[] StockRowParts = { "RosterBg", "TitleText", "Reward", "HeroBuddy", "AnomalySpace" };

        /// <summary>
        /// Pairs every outline point with itself as the texture coordinate and `place` as the
        /// position, so the mesh shows the texture exactly as the outline cuts it.
        /// </summary>
        static List<TabVert> TabVerts(Vector2[] pts, Func<Vector2, Vector2> place) =>
            pts.Select(p => new TabVert(place(p), p)).ToList();
    }
}
