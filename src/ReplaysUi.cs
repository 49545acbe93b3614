/*
 * Adds a bug-report button beside the Back button, imports replay files through an external Python
 * importer, and builds the share and trash glyphs on replay rows plus the empty-page texts and "?"
 * help for the replays strip. An import runs in two steps. Import starts the process, and its
 * stdout lines pile up in _importLines on background threads. UpdateImport does nothing until the
 * Exited handler has set _importDone, so it must be polled; it then parses the lines, reports them
 * and refreshes the catalog. A non-null _import means a run is in progress, and new import
 * requests are dropped until UpdateImport clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Hearthstone.UI;
using UnityEngine;

namespace HsPuzzleBridge
{
    internal static partial class ReplaysUi
    {
        /// <summary>
        /// The bug button once built; non-null also stops CreateBugButton from building a second
        /// one.
        /// </summary>
        static Transform _bug;
        static Transform _backButton;
        static Material _bugMaterial;
        static bool _bugLogged;
        /// <summary>
        /// The running importer process; non-null from a successful Start until UpdateImport
        /// disposes it.
        /// </summary>
        static Process _import;
        /// <summary>
        /// Set by the process Exited event on another thread and read by UpdateImport, hence
        /// volatile.
        /// </summary>
        static volatile bool _importDone;
        /// <summary>
        /// Trash and share meshes (normal and hover) are built on first use and shared by every
        /// row.
        /// </summary>
        static Mesh _trashMesh;
        static Mesh _trashHover;
        static Mesh _shareMesh;
        static Mesh _shareHover;
        static Material _glyphMaterial;
        static Transform _arrowPrev;
        static Transform _arrowNext;
        static float _arrowUnit;
        static RowText _emptyText;
        static RowText _importedEmptyText;
        /// <summary>
        /// Fallback asset for the "?" button when no InfoButton is found in the lobby.
        /// </summary>
        const string InfoButtonPrefab = "InfoButton.prefab:8e5dfa80406cb834aa17883b26045ddd";
        static WidgetInstance _emptyHelp;
        static Quaternion _emptyHelpTurn;
        static float _emptyHelpUnit;
        static TooltipZone _emptyTipZone;
        static TooltipPanel _emptyTip;
        static ReplayLibrary.View _shownView;
        const string StarTexture = "StarIcon.png:966599a9bd4f8d4468c07cbca2bf67ab";
        static Texture2D _star;
        static Texture2D _starOff;
        static bool _starTried;
        static object _starHandle;
        const string FromImportedFile = ".from_imported.txt";
        static Transform _strip;
        static Transform _settings;
        static Transform _importButton;
        static RowText _sizeText;
        static Transform _stripTextSource;
        const string OptionsMenuPrefab = "OptionsMenu.prefab:a6e5621068fd7c8429475b3e1a1aa991";
        const string OldHeroSort = "By hero";
        const float SortTextLift = 1f;
        static Transform _sortT;
        static DropdownControl _sort;
        static Vector3 _sortMenuHome;
        static object _optionsHandle;
        const float SortCapEnd = 0.6f;
        const float SortCapButton = 1.65f;
        const float SortMenuCap = 0.35f;
        const float ButtonDropWorld = 5.4f;
        static WidgetInstance _statsButton;
        static WidgetInstance _replaysButton;
        static WidgetInstance _statsFrame;
        static WidgetInstance _page;
        static bool _pageReady;
        static bool _pageWanted;
        static bool _pageShown;
        static Transform _rowsParent;
        static Transform _slot1;
        static Transform _slot2;
        static Vector3 _rowsHome;
        static Tile9Mesh _paperBg;
        static Tile9Mesh _headerBg;
        static UberText _title;
        const float CloseSlideSeconds = 1.5f;
        static RowSet _shownSet;
        const int EagerRows = 10;
        const float RowInterval = 0.2f;
        const float SmoothFrame = 0.025f;
        const float RowWaitLimit = 1f;
        const float RevealLimit = 1f;
        static float _nextRowAt;
        static string _rowAsset;
        static UIBScrollable _scroll;
        static Tile9Mesh _paper;
        static Transform _contents;
        static Mesh _paperMesh;
        static float _paperUnits;
        static float _stockUnits;
        const float PaperBandTop = 0.22f;
        const float PaperBandBottom = 0.42f;
        const float CullMargin = 1.5f;
        static bool _cullWarned;
        const float WheelEase = 12f;
        static bool _wheelOn;
        static float _wheelTarget;
        static float _wheelShown;
        static Renderer _shadow;
        static Texture2D _shadowTex;
        static Color32[] _shadowSource;
        const float CardScalePerUnit = 0.24966668f;
        static DragTarget _selected;
        static RowParts _selectedRow;
        static DragMode _dragMode;
        static Vector3 _dragStart;
        static Vector3 _dragPivot;
        static float _startX;
        static float _startZ;
        static float _startSize;
        static float _startW;
        static float _startH;
        static Texture2D _outline;
        static Texture2D _outlineFaint;
        static Texture2D _handle;
        const float HandlePx = 14f;
        const int ClassicCardBack = 0;
        const float HandSlideSeconds = 0.25f;
        static Vector3 _mouseRow;
        static UnityEngine.GameObject _lockTemplate;
        static Quaternion _lockRotation;
        static float _lockSearchAt;
        const float TabPlateU = 509f;
        const float TabPlateV = 49f;
        const float TabPlateLeft = 367f;
        const float TabPlateRight = 651f;
        const float TabSlantTopV = 40f;
        const float TabSlantBottomV = 89f;
        const float TabBarTopV = 18f;
        const float TabBottomV = 96f;
        const float TabEdgeTopV = 86f;
        const float TabPaintedHalfW = 210f;
        static Transform _tabFrame;
        static Transform _tabPanel;
        static Color _tabActive;
        static Vector3 _titleHome;
        static Vector3 _titleScale;
        static bool _tabsBuilt;
        static bool _tabsLogged;
        const float TabPlateTopV = 21f;
        const float TabPlateBottomV = 77f;
        const float BarShare = 0.32f;
        static bool _touring;
        static float _nextTourPoll;

        /// <summary>
        /// Builds the bug glyph once as a sibling of the Back button, so it shares Back's parent
        /// transform. It returns early if Back is missing, the sprite shader isn't found, or the
        /// button already exists.
        /// </summary>
        static void CreateBugButton(Transform back)
        {
            var shader = Shader.Find("Sprites/Default");
            if (back == null || shader == null || _bug != null) { return; }
            _backButton = back;

            var go = new GameObject("BugButton") { layer = back.gameObject.layer };
            _bug = go.transform;
            _bug.SetParent(back.parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Glyph.Build("BugButton", BugGlyph.Shapes(Vector2.zero, 1f),
                new[] { BugGlyph.Split(Vector2.zero, 1f) }, false, null);
            _bugMaterial = new Material(shader)
            { mainTexture = Texture2D.whiteTexture, color = Glyph.Idle, name = "BugButton" };
            go.AddComponent<MeshRenderer>().sharedMaterial = _bugMaterial;
            // The 1 x 0.1 x 1 collider matches the unit-sized glyph mesh, so the clickable area
            // scales with localScale.
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.1f, 1f);

            var element = go.AddComponent<PegUIElement>();
            element.AddEventListener(UIEventType.RELEASE, _ => BugReport.Start());
            // Hover only swaps the shared material colour between white and Glyph.Idle.
            element.AddEventListener(UIEventType.ROLLOVER, _ => _bugMaterial.color = Color.white);
            element.AddEventListener(UIEventType.ROLLOUT, _ => _bugMaterial.color = Glyph.Idle);

            PlaceBugButton(Layout.Current);
        }

        /// <summary>
        /// Places the bug button from the union of the bounds of Back's enabled, active renderers.
        /// Their z extent serves as the reference height, and every offset is a multiple of it.
        /// </summary>
        static void PlaceBugButton(Layout l)
        {
            if (_bug == null || _backButton == null) { return; }
            Bounds? found = null;
            foreach (var r in _backButton.GetComponentsInChildren<Renderer>())
            {
                // Hidden renderers are skipped so invisible parts of Back don't widen the box.
                if (!r.enabled || !r.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (found.HasValue)
                {
                    var grown = found.Value;
                    grown.Encapsulate(r.bounds);
                    found = grown;
                }
                else
                {
                    found = r.bounds;
                }
            }
            // Nothing visible, or a degenerate height, leaves the button where it was.
            if (!found.HasValue) { return; }
            var bounds = found.Value;
            float height = bounds.size.z;
            if (height < 0.0001f) { return; }
            float size = l.BugScale * height;
            // The right edge sits BugX heights left of Back, because the centre is moved a further
            // size/2. Example: height 2, BugScale 0.5, BugX 0.1 gives size 1 and centre x = min.x
            // - 0.2 - 0.5. It is also lifted 5% of the height above Back's top.
            _bug.position = new Vector3(bounds.min.x - l.BugX * height - size / 2f, bounds.max.y + 0.05f * height,
                bounds.center.z + l.BugZ * height);
            _bug.rotation = Quaternion.identity;
            var parentScale = _bug.parent.lossyScale;
            // Dividing by the parent's world scale makes the world size equal `size` whatever
            // Back's parent is scaled to.
            _bug.localScale = new Vector3(size / Mathf.Abs(parentScale.x), size / Mathf.Abs(parentScale.y),
                size / Mathf.Abs(parentScale.z));
            // Logs the placement only the first time.
            if (!_bugLogged)
            {
                _bugLogged = true;
                Plugin.Log.LogInfo(string.Format("Bug button placed at {0} ({1:0.00} wide) beside Back {2} (size {3})",
                    _bug.position, size, bounds.center, bounds.size));
            }
        }

        /// <summary>
        /// Makes a row label for an import result. With no hero it falls back to the file name with
        /// underscores shown as spaces.
        /// </summary>
        static string ImportedName(ImportResult r)
        {
            if (string.IsNullOrEmpty(r.hero))
            {
                return r.file.Replace('_', ' ');
            }
            string hero = r.hero;
            try
            {
                // Any failure or null in the card-definition lookup keeps the raw hero id.
                hero = DefLoader.Get()?.GetEntityDef(r.hero)?.GetName() ?? r.hero;
            }
            catch
            {
            }
            string date = Localization.Texts.Date(r.start);
            // A place of zero or below uses the template without a placement.
            if (r.place <= 0)
            {
                return Localization.Strings.F("import.nameNoPlace", hero, date);
            }
            return Localization.Strings.F("import.name", hero, Localization.Texts.Place(r.place), date);
        }

        /// <summary>
        /// An empty list from the picker, as on cancel, imports nothing.
        /// </summary>
        static void PickImport()
        {
            FolderPicker.PickFiles(Localization.Strings.T("import.dialog.title"), Localization.Strings.T("import.dialog.filter"),
                Localization.Strings.T("import.dialog.message"), files =>
                {
                    if (files.Count > 0)
                    {
                        Import(files);
                    }
                });
        }

        /// <summary>
        /// Imports the files on the clipboard. Only paths ending in one of ImportTypes
        /// (case-insensitive) are passed on, and each empty case gets its own error status.
        /// </summary>
        static void PasteImport()
        {
            List<string> pasted = FileClipboard.GetFiles();
            if (pasted.Count == 0)
            {
                ImportStatus(Localization.Strings.T("import.paste.nothing"), true);
                return;
            }
            var replays = pasted.Where(f => ImportTypes.Any(t => f.EndsWith(t, StringComparison.OrdinalIgnoreCase))).ToList();
            if (replays.Count == 0)
            {
                ImportStatus(Localization.Strings.T("import.paste.notReplays"), true);
                return;
            }
            Import(replays);
        }

        /// <summary>
        /// Quotes one command-line argument in the Windows argv convention. Backslashes are literal
        /// unless they come before a quote or the closing quote; there they are doubled. A quote
        /// gets one more backslash to escape it. Examples: a"b becomes "a\"b", and C:\dir\ becomes
        /// "C:\dir\\". Null is treated as empty and yields "".
        /// </summary>
        internal static string Quote(string s)
        {
            var quoted = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                quoted.Append('\\', ch == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                quoted.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote isn't escaped.
            quoted.Append('\\', slashes * 2).Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Starts the importer on the given files. The call is ignored while one is already
        /// running, and the files are returned as JSON lines that UpdateImport reads.
        /// </summary>
        static void Import(List<string> files)
        {
            if (_import != null) { return; }
            // Without a saved-replays folder, asks for one and retries the same files once it is
            // chosen.
            if (!ReplayLibrary.HasSavedDir)
            {
                PickSavedDir(() => Import(files));
                return;
            }
            ReplayLibrary.SplitSavedDir();
            var args = new StringBuilder();
            if (Plugin.PythonExe.Value.Length == 0)
            {
                // -I is Python's isolated-mode flag; it is added only when the PythonExe setting
                // is empty.
                args.Append("-I ");
            }
            // Existing saved replays and recordings are passed as --known folders, and new imports
            // go --into the imported folder.
            args.Append("-m hsserver.importer --into ").Append(Quote(ReplayLibrary.ImportedDir))
                .Append(" --known ").Append(Quote(ReplayLibrary.SavedDir))
                .Append(" --known ").Append(Quote(Plugin.Recordings));
            foreach (string f in files)
            {
                args.Append(' ').Append(Quote(f));
            }
            var info = new ProcessStartInfo
            {
                FileName = Plugin.Python,
                Arguments = args.ToString(),
                WorkingDirectory = Plugin.Server,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // Clears the previous run's output before starting, so UpdateImport never mixes two
            // runs.
            lock (_importLines)
            {
                _importLines.Clear();
            }
            _importDone = false;
            try
            {
                // EnableRaisingEvents is needed for Exited to fire, and Exited is the only thing
                // that sets _importDone.
                _import = new Process { StartInfo = info, EnableRaisingEvents = true };
                _import.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        // Output callbacks arrive on thread-pool threads, so the shared list is
                        // locked.
                        lock (_importLines)
                        {
                            _importLines.Add(e.Data);
                        }
                    }
                };
                // Stderr only goes to the debug log; results are read from stdout alone.
                _import.ErrorDataReceived += (_, e) =>
                {
                    if (e.Data != null)
                    {
                        Plugin.Log.LogDebug("Import: " + e.Data);
                    }
                };
                _import.Exited += (_, __) => _importDone = true;
                _import.Start();
                _import.BeginOutputReadLine();
                _import.BeginErrorReadLine();
                Plugin.Log.LogInfo($"Import: {files.Count} file(s)");
                ImportStatus(Localization.Strings.N("import.running", files.Count), false);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Import: didn't start (" + info.FileName + "): " + ex.Message);
                // Clearing _import after a failed start lets a later import try again.
                _import = null;
                Alert(Localization.Strings.T("alert.cantImport"), ex.Message);
            }
        }

        /// <summary>
        /// Main-thread half of the import. It returns at once until the process has exited, then
        /// collects and reports the results a single time.
        /// </summary>
        internal static void UpdateImport()
        {
            if (_import == null || !_importDone) { return; }
            // The parameterless WaitForExit also waits for the redirected async output to drain,
            // so every line is in _importLines before the copy.
            _import.WaitForExit();
            _import.Dispose();
            _import = null;
            List<string> lines;
            lock (_importLines)
            {
                lines = new List<string>(_importLines);
            }
            var results = new List<ImportResult>();
            foreach (string line in lines)
            {
                try
                {
                    // Each stdout line is expected to be one JSON ImportResult. Lines that fail to
                    // parse are logged and skipped.
                    results.Add(JsonUtility.FromJson<ImportResult>(line));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Import: unreadable result " + line + ": " + ex.Message);
                }
            }
            foreach (var r in results)
            {
                Plugin.Log.LogInfo("Import: " + r.file + ": " + r.result + " " + r.id + " " + r.reason);
            }
            int imported = results.Count(r => r.result == "imported");
            Alert(Localization.Strings.T(imported > 0 ? "import.result.some" : "import.result.none"), ImportText(results));
            // The catalog is rescanned and the Imported view opened only when at least one file
            // was actually imported.
            if (imported > 0)
            {
                ReplayServerProcess.ScanCatalog();
                ReplayLibrary.Show(ReplayLibrary.Imported);
            }
        }

        /// <summary>
        /// Builds the summary text with imported, already-present and refused sections, in that
        /// order. Empty sections are left out, and sections are separated by a blank line.
        /// </summary>
        static string ImportText(List<ImportResult> results)
        {
            int imported = results.Count(r => r.result == "imported");
            var text = new StringBuilder();

            void Section(string title, IEnumerable<ImportResult> rs, Func<ImportResult, string> line)
            {
                var list = rs.ToList();
                if (list.Count == 0) { return; }
                if (text.Length > 0)
                {
                    text.Append("\n\n");
                }
                text.Append(title);
                // At most six lines per section. Example: 9 refused gives 6 lines and an
                // "import.more" line with 3.
                foreach (var r in list.Take(6))
                {
                    text.Append("\n").Append(line(r));
                }
                if (list.Count > 6)
                {
                    text.Append("\n").Append(Localization.Strings.F("import.more", list.Count - 6));
                }
            }

            Section(Localization.Strings.N("import.section.imported", imported), results.Where(r => r.result == "imported"), ImportedName);
            Section(Localization.Strings.T("import.section.exists"), results.Where(r => r.result == "exists"), ImportedName);
            Section(Localization.Strings.T("import.section.refused"), results.Where(r => r.result == "refused"),
                r => Localization.Strings.F("import.refused", ImportedName(r), Reason(r)));
            // Only a run with no parsed results at all gets the no-answer text. Results outside
            // the three categories give an empty body.
            if (results.Count == 0)
            {
                text.Append(Localization.Strings.T("import.noAnswer"));
            }
            return text.ToString();
        }

        /// <summary>
        /// Uses a localized template keyed by the result's code, filled with its detail. Otherwise
        /// it falls back to the importer's raw reason text.
        /// </summary>
        static string Reason(ImportResult r)
        {
            string key = "import.reason." + r.code;
            if (string.IsNullOrEmpty(r.code) || !Localization.Strings.Has(key))
            {
                return r.reason;
            }
            return Localization.Strings.F(key, r.detail);
        }

        /// <summary>
        /// Shows a transient status message as an error or as info. UI failures are logged instead
        /// of thrown, so an import is never stopped by its status line.
        /// </summary>
        static void ImportStatus(string text, bool error)
        {
            try
            {
                if (error)
                {
                    UIStatus.Get()?.AddError(text, -1f);
                }
                else
                {
                    UIStatus.Get()?.AddInfo(text);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("UIStatus: " + ex.Message);
            }
        }

        /// <summary>
        /// Gives a row its share glyph and, for rows in the Imported view, a trash glyph. Each
        /// glyph is created once per row, but both are re-placed on every call so layout changes
        /// take effect.
        /// </summary>
        static void UpdateRowButtons(RowParts p)
        {
            if (p.Root == null) { return; }
            var l = Layout.Current;
            if (p.Share == null)
            {
                if (_shareMesh == null)
                {
                    _shareMesh = Glyph.Build("ShareButton", Glyph.Share(Vector2.zero, 1f), null, true, Glyph.GreyPalette);
                    _shareHover = Glyph.Build("ShareButton", Glyph.Share(Vector2.zero, 1f), null, true, Glyph.BluePalette);
                }
                // Id and view are copied into locals so the click handler uses this row's values.
                string id = p.Id;
                ReplayLibrary.View view = p.Set.View;
                p.Share = RowGlyph(p.Root, "ShareButton", _shareMesh, _shareHover, () => ReplayShare.Share(view, id));
            }
            PlaceRowGlyph(p, p.Share, l.ShareX, l.ShareZ, l.ShareScale);
            // Reference equality with ReplayLibrary.Imported decides whether the row gets a trash
            // button.
            if (object.ReferenceEquals(p.Set.View, ReplayLibrary.Imported))
            {
                if (p.Trash == null)
                {
                    if (_trashMesh == null)
                    {
                        _trashMesh = Glyph.Build("TrashButton", Glyph.Trash(Vector2.zero, 1f), Glyph.TrashSlits(Vector2.zero, 1f), false, Glyph.GreyPalette);
                        _trashHover = Glyph.Build("TrashButton", Glyph.Trash(Vector2.zero, 1f), Glyph.TrashSlits(Vector2.zero, 1f), false, Glyph.RedPalette);
                    }
                    string id = p.Id;
                    p.Trash = RowGlyph(p.Root, "TrashButton", _trashMesh, _trashHover, () => RemoveImported(id));
                }
                // The trash glyph uses the star's layout position with its own scale.
                PlaceRowGlyph(p, p.Trash, l.StarX, l.StarZ, l.TrashScale);
            }
        }

        /// <summary>
        /// Creates a clickable glyph under the row. Hover swaps the mesh for the hover variant
        /// instead of changing the shared glyph material.
        /// </summary>
        static Transform RowGlyph(Transform parent, string name, Mesh mesh, Mesh hover, Action onClick)
        {
            var go = new GameObject(name) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            var filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = GlyphMaterial();
            go.AddComponent<BoxCollider>().size = new Vector3(1f, 0.1f, 1f);
            var element = go.AddComponent<PegUIElement>();
            element.AddEventListener(UIEventType.RELEASE, _ => onClick());
            element.AddEventListener(UIEventType.ROLLOVER, _ => filter.sharedMesh = hover);
            element.AddEventListener(UIEventType.ROLLOUT, _ => filter.sharedMesh = mesh);
            return go.transform;
        }

        static void PlaceRowGlyph(RowParts p, Transform glyph, float x, float z, float size)
        {
            // Local y of 1 lifts the glyph above the row surface. The world rotation is reset, and
            // the local scale is set without correcting for the parent's scale.
            glyph.position = p.Root.TransformPoint(new Vector3(x, 1f, z));
            glyph.rotation = Quaternion.identity;
            glyph.localScale = Vector3.one * size;
        }

        /// <summary>
        /// Deletes an imported replay after confirmation. The call does nothing while the folder
        /// picker is open.
        /// </summary>
        static void RemoveImported(string id)
        {
            if (FolderPicker.Open) { return; }
            string path = ReplayLibrary.RecordingIn(ReplayLibrary.ImportedDir, id);
            // If the file can't be found, the catalog is rescanned instead, so the stale row goes
            // away.
            if (path == null)
            {
                ReplayServerProcess.ScanCatalog();
                return;
            }
            // The warning text differs when the same id is also among the saved replays.
            string body = Localization.Strings.T(ReplayLibrary.SavedIds.Contains(id) ? "popup.removeImported.starred" : "popup.removeImported.body");
            // The confirmation is skipped when the NoAskRemove setting is on.
            AskUnless(Plugin.NoAskRemove.Value, Localization.Strings.T("popup.removeImported.title"), body,
                Localization.Strings.T("confirm.remove"), () =>
                {
                    try
                    {
                        File.Delete(path);
                        Plugin.Log.LogInfo("Replays: removed imported " + id);
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning("Replays: couldn't remove " + id + ": " + ex.Message);
                        Alert(Localization.Strings.T("alert.cantRemove"), ex.Message);
                        // On a failed delete the row and catalog are left untouched.
                        return;
                    }
                    // Drops the row at once, then rescans so the catalog matches the folder.
                    ReplayLibrary.SetRow(ReplayLibrary.Imported, id, null);
                    ReplayServerProcess.ScanCatalog();
                });
        }

        static string CurrentTitle => ReplayLibrary.Current.Title;

        /// <summary>
        /// Builds the view switcher once: tabs when CreateTabs succeeds, arrows if it returns false
        /// or throws. When a text source exists it also adds the hidden empty-page labels and the
        /// "?" help, then places everything for the current layout.
        /// </summary>
        static void CreateViewControls()
        {
            if (_strip == null || _arrowPrev != null || HasTabs) { return; }
            bool tabs;
            try
            {
                tabs = CreateTabs();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Replays tabs: " + ex);
                tabs = false;
            }
            if (!tabs)
            {
                CreateViewArrows();
            }
            if (_stripTextSource != null)
            {
                _emptyText = NewText(_stripTextSource, "SavedEmpty", Localization.Strings.T("page.empty.saved"), _strip);
                Localization.Fit.Label(_emptyText.Text, false);
                ShowStripText(_emptyText, false);
                _importedEmptyText = NewText(_stripTextSource, "ImportedEmpty", Localization.Strings.T("page.empty.imported"), _strip);
                Localization.Fit.Label(_importedEmptyText.Text, false);
                ShowStripText(_importedEmptyText, false);
                CreateEmptyHelp();
            }
            PlaceViewControls(Layout.Current);
        }

        /// <summary>
        /// Creates the "?" help widget on the strip. It clones the lobby's own info button asset if
        /// one is found, else the prefab constant, and copies its rotation from the lobby button,
        /// the stats button or the strip, in that order.
        /// </summary>
        static void CreateEmptyHelp()
        {
            if (_strip == null || _emptyHelp != null) { return; }
            var lobbyButton = LobbyInfoButton();
            string asset = (lobbyButton != null ? AssetOf(lobbyButton) : null) ?? InfoButtonPrefab;
            _emptyHelpTurn = lobbyButton != null ? lobbyButton.transform.rotation
                : _statsButton != null ? _statsButton.transform.rotation
                : _strip.rotation;
            var w = WidgetInstance.Create(asset, false, default(WidgetInstance.LoadingPolicy));
            w.name = "EmptyHelp";
            w.transform.SetParent(_strip, false);
            w.gameObject.layer = _strip.gameObject.layer;
            // Setup waits for the widget to be ready. Failures are logged and leave the button
            // without its hover tip.
            w.RegisterReadyListener(_ =>
            {
                try
                {
                    StripReleasedActions(w.gameObject);
                    var button = w.GetComponentInChildren<UIBButton>(true);
                    if (button == null)
                    {
                        Plugin.Log.LogWarning("Replays: the ? button has no UIBButton");
                        return;
                    }
                    // Clears the button's private m_bubbleUpEvent field by reflection before
                    // adding the tooltip listeners.
                    HarmonyLib.Traverse.Create(button).Field("m_bubbleUpEvent").SetValue(null);
                    button.AddEventListener(UIEventType.ROLLOVER, e => ShowEmptyTip());
                    button.AddEventListener(UIEventType.ROLLOUT, e => HideEmptyTip());
                    w.transform.localScale = Vector3.one;
                    w.transform.rotation = _emptyHelpTurn;
                    var mesh = w.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r.name.StartsWith("InfoButton_mesh"));
                    Vector3 size = mesh != null ? mesh.bounds.size : RendererBounds(w.gameObject).size;
                    // Size in strip-local units at scale 1: the larger x or z extent of the
                    // InfoButton mesh, or of all renderers if there is no such mesh, divided by
                    // the strip's world x scale.
                    _emptyHelpUnit = Mathf.Max(size.x, size.z) / Mathf.Abs(_strip.lossyScale.x);
                    Plugin.Log.LogInfo(string.Format("Replays: ? button ready ({0}, {1:0.###} strip units at scale 1)", asset, _emptyHelpUnit));
                    // Re-shows the view now that the button's size is known.
                    ShowView();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Replays ? button setup: " + ex);
                }
            }, null, true);
            // Stored right after creation, so repeated calls return early even before the widget
            // is ready.
            _emptyHelp = w;
        }

        /// <summary>
        /// Walks up from the stats button through its ancestors. The first ancestor whose name
        /// starts with BaconLobby and holds an InfoButton widget supplies it. With no stats button,
        /// or no match, it returns null.
        /// </summary>
        static WidgetInstance LobbyInfoButton()
        {
            for (Transform t = _statsButton != null ? _statsButton.transform : null; t != null; t = t.parent)
            {
                if (t.name.StartsWith("BaconLobby"))
                {
                    var found = t.GetComponentsInChildren<WidgetInstance>(true).FirstOrDefault(w => w.name == "InfoButton");
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            Plugin.Log.LogInfo("Replays: no InfoButton in the BG lobby; the ? is made from its prefab");
            return null;
        }
    }
}
