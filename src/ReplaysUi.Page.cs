/*
 * Adds a Replays button beside the Battlegrounds stats button and a replays page cloned from the
 * stats frame widget, then keeps that page's rows current every frame. CreateButton clones the
 * stats button, and its release calls OpenPage. OpenPage creates the page on first use; the page
 * is shown once SetUpPage has run from the widget's ready callback and the page is still wanted.
 * Update does the per-frame work once _pageReady is set. It places and reveals rows, rebuilds any
 * RowSet whose view version changed, and otherwise adds queued rows one at a time. FitPaper
 * stretches the page background to the list length with a custom mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Hearthstone.DataModels;
using Hearthstone.UI;
using HsPuzzleBridge.Localization;
using PegasusShared;
using UnityEngine;

namespace HsPuzzleBridge
{
    internal static partial class ReplaysUi
    {
        /// <summary>
        /// Returns early when there is no stats widget or a replays button already exists, so
        /// repeated calls never make a second button. The clone copies the stats button's parent,
        /// local pose and layer, and then moves down along world Z by ButtonDropWorld.
        /// </summary>
        static void CreateButton(Hearthstone.UI.VisualController statsButtonController)
        {
            if (statsButtonController == null) return;

            _statsButton = statsButtonController.GetComponentInParent<WidgetInstance>();
            // _statsButton is refreshed even when the replays button already exists.
            if (_statsButton == null || _replaysButton != null) return;

            // The source is read off the widget rather than off a hard-coded path that would
            // survive a Blizzard rename silently.
            string asset = AssetOf(_statsButton);
            if (asset == null) return;

            Transform statsTransform = _statsButton.transform;

            // The widget loads asynchronously, so its children and button are only reachable
            // inside the ready listener below.
            _replaysButton = WidgetInstance.Create(asset);
            _replaysButton.name = "ReplaysButton";

            Transform replaysTransform = _replaysButton.transform;
            // Passing false keeps local values, so copying Stats' local pose puts the clone
            // exactly on top of Stats before the drop is applied.
            replaysTransform.SetParent(statsTransform.parent, false);
            replaysTransform.localPosition = statsTransform.localPosition;
            replaysTransform.localRotation = statsTransform.localRotation;
            replaysTransform.localScale = statsTransform.localScale;

            // The prefab sits 7.4 along local Z while the scene's own row is at 2.0, and
            // loading as a child of BaconDisplay makes Unity carry that 7.4 on top of what was
            // just read off Stats.
            replaysTransform.position += new Vector3(0f, 0f, -ButtonDropWorld);

            // The clone takes Stats' layer so the same camera renders it.
            _replaysButton.gameObject.layer = statsTransform.gameObject.layer;

            // Ready fires once the prefab has instantiated, which also tells us where its
            // UIBButton actually lives - the button component moves between the outer widget
            // and its child between Hearthstone builds.
            _replaysButton.RegisterReadyListener(_ =>
            {
                try
                {
                    // The true argument includes inactive children, so the button is found even if
                    // its object is switched off.
                    UIBButton button = _replaysButton
                        .GetComponentInChildren<UIBButton>(true);

                    if (button == null)
                    {
                        Plugin.Log.LogWarning("Replays button: no UIBButton in the instance");
                        return;
                    }

                    // This runs on the clone before the listener is added, so it cannot remove the
                    // OpenPage listener.
                    StripReleasedActions(_replaysButton.gameObject);

                    button.SetText(HsPuzzleBridge.Localization.Strings.T("lobby.replays"));
                    HsPuzzleBridge.Localization.Fit.Label(button.m_ButtonText, true);

                    // OpenPage is the only action this code attaches to the clone.
                    button.AddEventListener(UIEventType.RELEASE, (UIEvent e) => OpenPage());

                    Plugin.Log.LogInfo("Replays button ready");
                }
                catch (Exception ex)
                {
                    // A failure here is only logged, which can leave a visible button with no
                    // label or no listener.
                    Plugin.Log.LogWarning("Replays button setup: " + ex);
                }
            }, null);
        }

        /// <summary>
        /// _pageWanted is set before anything else, so a page that becomes ready later is shown by
        /// SetUpPage. While the page exists but is not ready, nothing more happens here.
        /// </summary>
        static void OpenPage()
        {
            ReplayLibrary.Open();
            _pageWanted = true;

            if (_page == null)
            {
                CreatePage();
                return;
            }

            // A widget that failed to instantiate can be shown but never becomes ready, and
            // ShowPage enables a GameObject with no populated children - a blank page rather
            // than an error.
            if (_pageReady) ShowPage();
        }

        static void CreatePage()
        {
            BaconDisplay display = BaconDisplay.Get();
            // Without a BaconDisplay, _page stays null and the next OpenPage tries again.
            if (display == null) return;

            // The true argument lets an inactive stats frame be found by name.
            _statsFrame = display.GetComponentsInChildren<WidgetInstance>(true)
                .FirstOrDefault(w => w.name == "BaconStatsFrame_PC");

            string asset = _statsFrame != null ? AssetOf(_statsFrame) : null;
            if (asset == null)
            {
                Plugin.Log.LogWarning("Replays page: stats frame not found");
                return;
            }

            Transform frame = _statsFrame.transform;

            // Every set gets BuiltVersion -1, so Update's version check sees each view as changed
            // and rebuilds all sets against the new page's slots.
            _pageReady = false;
            foreach (RowSet set in Sets) { set.Clear(); set.BuiltVersion = -1; }
            _shownSet = null;
            _paper = null;
            _paperMesh = null;
            // -1 never equals a real piece count, which is at least 2, so the first FitPaper on
            // this page always builds the mesh.
            _paperPieces = -1;
            _tabsBuilt = false;

            _page = WidgetInstance.Create(asset);
            _page.name = "ReplaysPage";

            Transform t = _page.transform;
            t.SetParent(frame.parent, false);
            t.localPosition = frame.localPosition;
            t.localRotation = frame.localRotation;
            t.localScale = frame.localScale;
            _page.gameObject.layer = frame.gameObject.layer;

            // The clone is the stats frame asset itself, so it is bound to a stats-frame data
            // model set to Battlegrounds.
            _page.BindDataModel(new BaconStatsFrameDataModel { GameType = GameType.GT_BATTLEGROUNDS });

            // If SetUpPage throws, _pageReady stays false and Update skips all per-frame work for
            // this page.
            _page.RegisterReadyListener(_ =>
            {
                try { SetUpPage(); }
                catch (Exception ex) { Plugin.Log.LogWarning("Replays page setup: " + ex); }
            }, null);
        }

        /// <summary>
        /// Finds the page's parts by name, hides the stock stats content and reuses GameHistories
        /// as the container for replay rows. It then wires the back button, adds the bug button and
        /// the strip, and marks the page ready.
        /// </summary>
        static void SetUpPage()
        {
            Transform page = _page.transform;

            _title = Find(page, "UberText_HeaderText")?.GetComponent<UberText>();

            Transform contents = Find(page, "BaconStatsContents");
            _contents = contents;
            if (contents != null)
            {
                Transform statItems = Find(contents, "StatItems");
                Transform history = Find(contents, "GameHistories");
                if (history != null)
                {
                    _slot1 = Find(history, "GameHistory1");
                    _slot2 = Find(history, "GameHistory2");

                    _paperBg = Find(history, "PaperBg")?.GetComponent<Tile9Mesh>();
                    _headerBg = Find(history, "HeaderBg")?.GetComponent<Tile9Mesh>();

                    // The slots in the asset only serve as templates for the rows, so all of
                    // them are hidden.
                    foreach (Transform child in history) child.gameObject.SetActive(false);

                    _rowsParent = history;

                    // The rows start where the stat items stood.
                    if (statItems != null && _slot1 != null) history.position += statItems.position - _slot1.position;
                    _rowsHome = history.localPosition;
                }

                statItems?.gameObject.SetActive(false);
                Find(contents, "HeroStats")?.gameObject.SetActive(false);
            }

            _shadow = Find(Find(page, "PCStatPopupFrame"), "Plane")?.GetComponent<Renderer>();
            _shadowStrength = -1f;
            ApplyShadow(Layout.Current.PageShadow);

            var back = Find(page, "BackButton")?.GetComponent<UIBButton>();
            back?.AddEventListener(UIEventType.RELEASE, (UIEvent e) => HidePage());

            // Each optional piece is guarded on its own, so a failing bug button or strip still
            // lets the page become ready.
            try { CreateBugButton(back != null ? back.transform : null); }
            catch (Exception ex) { Plugin.Log.LogWarning("Replays bug button: " + ex); }

            try { CreateStrip(); }
            catch (Exception ex) { Plugin.Log.LogWarning("Replays settings: " + ex); }

            _pageReady = true;
            Plugin.Log.LogInfo("Replays page ready");
            LocaleProbe.Log();

            // If HidePage ran before the widget was ready, _pageWanted is false and the page stays
            // hidden.
            if (_pageWanted) ShowPage();
        }

        static void ShowPage()
        {
            // _pageShown gates the title, the paste key, bug-button placement and BuildNextRow.
            _page.gameObject.SetActive(true);
            _page.TriggerEvent("SHOW");
            _pageShown = true;
        }

        // ---- ui check ----------------------------------------------------

        // Internal because UiCheck reads a page it does not own.
        internal static string ProbeRows
        {
            // Counts only the current set. Example output: "rows 3 active / 5 built / 12, scroll
            // 0.250". The scroll value shows -1 when no scroller has been found.
            get
            {
                if (_page == null) return "no page";

                RowSet set = Current;
                int active = 0;
                int built = 0;
                foreach (RowParts p in set.Parts)
                {
                    if (p.Row == null) continue;
                    built++;
                    if (p.Row.gameObject.activeSelf) active++;
                }

                return string.Format("rows {0} active / {1} built / {2}, scroll {3:0.000}",
                    active, built, set.Rows.Count,
                    _scroll != null ? _scroll.ScrollValue : -1f);
            }
        }

        // ---- page lifecycle ----------------------------------------------

        internal static bool PageShown => _pageShown && _page != null;

        /// <summary>
        /// Clears _pageWanted so a page still loading does not show itself on ready. Only the HIDE
        /// event is triggered: the GameObject, built rows and sets all remain for the next
        /// OpenPage.
        /// </summary>
        static void HidePage()
        {
            _pageWanted = false;
            _pageShown = false;
            _hiddenAt = Time.unscaledTime;
            _wheelOn = false;
            ReplaysOptions.Hide();
            HideEmptyTip();
            ReplayLibrary.Close();

            if (_page != null) _page.TriggerEvent("HIDE");
        }

        public static void Update()
        {
            // Nothing runs until SetUpPage has completed and found GameHistories.
            if (!_pageReady || _page == null || _rowsParent == null) return;

            SyncTabLayers();

            string title = HasTabs ? MiddleTabName : CurrentTitle;
            if (_pageShown && _title != null && _title.Text != title)
            {
                // Lookup is switched off before assigning, so the tab or title text is used as
                // given.
                _title.GameStringLookup = false;
                _title.Text = title;
            }

            // Alt plus the configured dump key reloads the plugin config and the layout, then
            // reapplies the layout to the page.
            if (Input.GetKeyDown(Plugin.UiDumpKey.Value) && Input.GetKey(KeyCode.LeftAlt))
            {
                Plugin.Instance.Config.Reload();
                Layout.Current = Layout.Load();
                ApplyLayout();
                Plugin.Log.LogInfo("Replays: layout reloaded");
            }

            // ShowSet returns at once when this set is already the shown one, so calling it every
            // frame is cheap.
            ShowSet(Current);
            if (_pageShown) PlaceBugButton(Layout.Current);

            // Ctrl+V imports from the clipboard, unless something else has the keyboard.
            if (_pageShown && Input.GetKeyDown(KeyCode.V)
                && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && !ReplaysOptions.Shown && !FolderPicker.Open
                && DialogManager.Get()?.ShowingDialog() != true)
            {
                PasteImport();
            }

            HidePortraitNames();
            OpenTrinkets();
            LockHeroPowers();
            UpdateSaved();
            if (_scroll == null) SetWheel(Layout.Current);
            UpdateWheel();
            UpdateHandSlides();
            CullRows();

            // AllParts includes parked sets. Parts without a root and inactive rows are skipped.
            foreach (RowParts p in AllParts)
            {
                if (p.Root == null || !p.Row.gameObject.activeSelf) continue;

                PlaceBigCards(p);
                SyncHpQuestCards(p);
                HoldPlaces(p, Layout.Current);
                UpdateHand(p);

                // Each plate follows its text onto whatever layer the text is on.
                foreach (RowText text in new[] { p.Name, p.PlaceText, p.Date, p.Length })
                {
                    if (text?.Plate != null && text.T != null && text.Plate.layer != text.T.gameObject.layer)
                        text.Plate.layer = text.T.gameObject.layer;
                }

                RevealSettled(p);
            }

            // On a frame that rebuilt any set, no queued row is created. Otherwise BuildNextRow
            // may create at most one.
            bool rebuilt = false;
            foreach (RowSet set in Sets)
            {
                if (set.View.Version == set.BuiltVersion) continue;

                // BuiltVersion is updated before BuildRows, so a build that throws is not retried
                // every frame, only after the view's version changes again.
                set.BuiltVersion = set.View.Version;
                try { BuildRows(set); }
                catch (Exception ex) { Plugin.Log.LogWarning("Replays rows: " + ex); }
                rebuilt = true;
            }

            if (!rebuilt) BuildNextRow();
        }

        /// <summary>
        /// First throws InvalidOperationException if no set's View is ReplayLibrary.Current.
        /// </summary>
        static RowSet Current => Sets.First(s => s.View == ReplayLibrary.Current);

        static List<RowParts> Parts => Current.Parts;

        static IEnumerable<RowParts> AllParts => Sets.SelectMany(s => s.Parts);

        /// <summary>
        /// Every set's built rows are repositioned. Sets that are not shown move by ParkOffset, and
        /// their scroll extents go inactive, so only the shown set counts for scrolling.
        /// </summary>
        static void ShowSet(RowSet set)
        {
            if (_shownSet == set) return;

            Layout layout = Layout.Current;
            foreach (RowSet s in Sets)
            {
                s.Shown = s == set;
                foreach (RowParts p in s.Parts)
                {
                    if (p.Row != null) p.Row.localPosition = RowPosition(s, p.Index, layout);
                }

                if (s.Extent != null)
                    s.Extent.m_active = s.Shown ? UIBScrollableItem.ActiveState.Active : UIBScrollableItem.ActiveState.Inactive;
            }

            _shownSet = set;

            RowParts first = set.Parts.FirstOrDefault(p => p.Index == 0);
            if (first != null)
            {
                UpdateExtent(first, layout);
                return;
            }

            // An empty set resets the paper to its stock height. If rows exist but row 0 has no
            // parts yet, the extent and paper are left unchanged.
            if (set.Rows.Count == 0) FitPaper(null, null);
        }

        /// <summary>
        /// index is a slot. CreateRow passes set.Slots[i], and ShowSet passes p.Index. Example:
        /// ListTop 0.5, Pitch 2, slot 3 and no push gives slot 1's position plus 6.5 units along
        /// _down.
        /// </summary>
        static Vector3 RowPosition(RowSet set, int index, Layout l)
        {
            return _slot1.localPosition
                + _down * (l.ListTop + l.Pitch * index + PushAbove(set, index))
                + (set.Shown ? Vector3.zero : ParkOffset);
        }

        static void BuildRows(RowSet set)
        {
            // The row asset and _down are derived again on every build from the GameHistory
            // templates.
            set.Clear();

            WidgetInstance template = _slot1 != null ? _slot1.GetComponent<WidgetInstance>() : null;
            _rowAsset = template != null ? AssetOf(template) : null;
            if (_rowAsset == null)
            {
                Plugin.Log.LogWarning("Replays rows: no GameHistory template");
                return;
            }

            // _down is the unit direction from GameHistory1 to GameHistory2, or Vector3.back when
            // there is no second slot.
            _down = _slot2 != null ? (_slot2.localPosition - _slot1.localPosition).normalized : Vector3.back;

            List<ReplayLibrary.Entry> entries = set.View.Entries;
            set.Slots = SlotsOf(set.View);

            // Null placeholders make Rows.Count equal the entry count, so entry indices can be
            // used before rows exist.
            for (int i = 0; i < entries.Count; i++) set.Rows.Add(null);

            // The first rows of the showing set are built at once, the rest one at a time.
            for (int i = 0; i < entries.Count; i++)
            {
                // Rows of a shown set whose slot is under EagerRows are created now. All other
                // entries go into the queue for BuildNextRow.
                if (set.Shown && set.Slots[i] < EagerRows) CreateRow(set, i);
                else set.Queue.Add(i);
            }

            // Starts the wait clock that caps how long BuildNextRow defers for slow frames.
            set.QueueWaitingSince = Time.realtimeSinceStartup;

            if (set.Shown && set.Rows.Count == 0) FitPaper(null, null);

            Plugin.Log.LogInfo(string.Format("Replays page: {0} {1} row(s)", entries.Count, set.View.Name));
        }

        /// <summary>
        /// Each row starts hidden and is shown by RevealSettled. Loading counts rows whose widgets
        /// are not ready yet.
        /// </summary>
        static void CreateRow(RowSet set, int i)
        {
            ReplayLibrary.Entry entry = set.View.Entries[i];

            WidgetInstance row = WidgetInstance.Create(_rowAsset);
            row.name = "ReplayRow_" + entry.Id;

            Transform t = row.transform;
            t.SetParent(_rowsParent, false);
            t.localPosition = RowPosition(set, set.Slots[i], Layout.Current);
            t.localRotation = _slot1.localRotation;
            t.localScale = _slot1.localScale;
            row.gameObject.layer = _slot1.gameObject.layer;
            row.Hide();

            set.Rows[i] = row.gameObject;
            set.Loading++;

            // A rebuild in between makes this row stale.
            int generation = set.Generation;
            row.RegisterReadyListener(_ =>
            {
                if (generation != set.Generation) return;

                set.Loading--;
                try { SetUpRow(set, row, entry, i); }
                catch (Exception ex) { Plugin.Log.LogWarning("Replays row: " + ex); }
            }, null);
        }

        /// <summary>
        /// Creates at most one row per call. It prefers the current set, or else any set with
        /// queued or loading rows, and waits while that set still has a row loading. It is also
        /// throttled to one row per RowInterval.
        /// </summary>
        static void BuildNextRow()
        {
            if (!_pageShown) return;

            RowSet set = Current;
            if (set.Queue.Count == 0 && set.Loading == 0)
                set = Sets.FirstOrDefault(s => s.Queue.Count > 0 || s.Loading > 0);

            if (set == null || set.Queue.Count == 0 || set.Loading > 0) return;

            float now = Time.realtimeSinceStartup;
            if (now < _nextRowAt) return;

            // Slow frames are waited out, but for no longer than a second.
            if (Time.unscaledDeltaTime > SmoothFrame && now - set.QueueWaitingSince < RowWaitLimit) return;

            _nextRowAt = now + RowInterval;
            set.QueueWaitingSince = now;

            FindScroll();

            // The row nearest the view goes first; rows above it come after all those below.
            int pick = 0;
            if (_scroll != null && set.Shown)
            {
                // The top row is estimated as ScrollValue times (rows minus 3). Example: 23 rows
                // at 0.5 gives row 10.
                int top = Mathf.RoundToInt(_scroll.ScrollValue * Mathf.Max(0, set.Rows.Count - 3));
                int best = int.MaxValue;
                for (int q = 0; q < set.Queue.Count; q++)
                {
                    int distance = set.Slots[set.Queue[q]] - top;
                    // Slots at or below one above the top rank by distance. Slots higher up rank
                    // 100 minus distance, so slot 7 with top 10 ranks 103, behind slot 30 at rank
                    // 20. Ties keep the earlier queue entry. Without a scroller, or on a hidden
                    // set, the queue head is used.
                    int rank = distance >= -1 ? distance : 100 - distance;
                    if (rank < best)
                    {
                        best = rank;
                        pick = q;
                    }
                }
            }

            int index = set.Queue[pick];
            set.Queue.RemoveAt(pick);
            CreateRow(set, index);
        }

        static void RevealSettled(RowParts p)
        {
            // A row is never revealed on the frame it was set up.
            if (!p.Hidden || p.Widget == null || Time.frameCount <= p.SetUpFrame) return;

            bool settled = !p.Widget.IsChangingStates && !p.Widget.HasPendingActions;
            // Rows are revealed once the widget has no state change or pending actions, or in any
            // case after RevealLimit seconds.
            if (!settled && Time.unscaledTime - p.SetUpAt < RevealLimit) return;

            p.Hidden = false;
            p.Widget.Show();
        }

        /// <summary>
        /// Gives the scroller a fixed-bounds item under row 0's root. Its offset sits at the last
        /// row, so the scrollable length covers the whole list. Its size comes from the layout's
        /// background width and height.
        /// </summary>
        static void UpdateExtent(RowParts first, Layout l)
        {
            if (first == null || first.Root == null || _rowsParent == null) return;

            RowSet set = first.Set;

            if (set.Extent == null)
            {
                var extentObject = new GameObject("ReplayRowsExtent");
                extentObject.layer = first.Root.gameObject.layer;
                extentObject.transform.SetParent(first.Root, false);
                set.Extent = extentObject.AddComponent<UIBScrollableItem>();
                set.Extent.m_boundsMode = UIBScrollableItem.BoundsMode.Fixed;
            }
            else if (set.Extent.transform.parent != first.Root)
            {
                set.Extent.transform.SetParent(first.Root, false);
            }

            set.Extent.m_active = set.Shown ? UIBScrollableItem.ActiveState.Active : UIBScrollableItem.ActiveState.Inactive;

            int last = Math.Max(0, set.Rows.Count - 1);
            // One row pitch is converted from the rows container's space through world space into
            // row 0's local space, so scale differences between them are included.
            Vector3 pitch = first.Root.InverseTransformVector(_rowsParent.TransformVector(_down * l.Pitch));

            Transform extent = set.Extent.transform;
            extent.localPosition = Vector3.zero;
            extent.localRotation = Quaternion.identity;
            extent.localScale = Vector3.one;

            // PushAbove with int.MaxValue gives the push that applies past every row.
            Vector3 push = first.Root.InverseTransformVector(_rowsParent.TransformVector(_down * PushAbove(set, int.MaxValue)));
            set.Extent.m_offset = new Vector3(l.BgX, 0f, l.BgZ) + pitch * last + push;
            set.Extent.m_size = new Vector3(l.BgW, 1f, l.BgH);

            if (set.Shown) FitPaper(first, set.Extent);
        }

        /// <summary>
        /// Finds PageBg lazily and remembers its stock height. It works out the height needed to
        /// reach below the list, rounds it to an even number of band pieces, and rebuilds the mesh
        /// only when that number changes.
        /// </summary>
        static void FitPaper(RowParts first, UIBScrollableItem extent)
        {
            if (_paper == null)
            {
                _paper = Find(_contents, "PageBg")?.GetComponent<Tile9Mesh>();
                if (_paper == null) return;

                // _stockUnits is the minimum, so the paper never gets shorter than the asset.
                _paperUnits = _stockUnits = _paper.height;
                Plugin.Log.LogInfo(
                    string.Format("Replays page: PageBg {0:0.##} x {1:0.##} units, uv top {2:0.###} ", _paper.width, _paper.height, _paper.uvTop)
                    + string.Format("bottom {0:0.###} left {1:0.###} right {2:0.###}, ", _paper.uvBottom, _paper.uvLeft, _paper.uvRight)
                    + string.Format("uv scale {0:0.##} x {1:0.##}, pivot {2}", _paper.uvToWorldScaleX, _paper.uvToWorldScaleY, _paper.pivot));
            }

            Renderer paperRenderer = _paper.GetComponent<Renderer>();
            if (paperRenderer == null || _paperUnits <= 0f) return;

            float cap, band, vCap, vBand;
            PaperPieces(_paper, out cap, out band, out vCap, out vBand);
            if (band <= 0f) return;

            // The paper has to reach past the bottom of the list by the same margin it keeps
            // above the first row.
            float wanted = _stockUnits;
            Renderer rowBg = first?.Bg != null ? first.Bg.GetComponent<Renderer>() : null;
            if (rowBg != null && extent != null)
            {
                Vector3 min = default, max = default;
                extent.GetWorldBounds(ref min, ref max);
                float listBottom = Mathf.Min(min.z, max.z);
                // The margin is the gap from the paper's top to row 0's background top, minus the
                // ListTop gap in world units. The same margin is then kept below the list.
                float margin = paperRenderer.bounds.max.z - rowBg.bounds.max.z
                    - _rowsParent.TransformVector(_down * Layout.Current.ListTop).magnitude;
                float perUnit = paperRenderer.bounds.size.z / _paperUnits;
                if (perUnit <= 0f) return;

                // Example: perUnit 0.5, paper bottom at z -4, list bottom at -6 and margin 1. The
                // paper must reach -7, which needs 3 / 0.5 = 6 more units.
                wanted = Mathf.Max(wanted, _paperUnits + (paperRenderer.bounds.min.z - (listBottom - margin)) / perUnit);
            }

            // Example: cap 1, band 2, wanted 9 gives 3.5, which becomes 4 pieces and a new height
            // of 2 + 8 = 10. The 0.001 stops float noise on an exact fit from adding a piece.
            int pieces = Mathf.Max(2, Mathf.CeilToInt((wanted - 2f * cap) / band - 0.001f));
            if ((pieces & 1) == 1) pieces++;
            if (pieces == _paperPieces) return;

            _paperPieces = pieces;
            _paper.enabled = false;

            MeshFilter filter = _paper.GetComponent<MeshFilter>();
            if (_paperMesh == null) _paperMesh = new Mesh { name = "ReplayPageBg" };
            BuildPaper(_paperMesh, _paper, pieces);
            filter.sharedMesh = _paperMesh;

            // The new height in units keeps the next perUnit division matched to the rebuilt mesh.
            _paperUnits = 2f * cap + pieces * band;
        }

        /// <summary>
        /// The band's v range starts at least at uvBottom and PaperBandTop and is at least 0.05
        /// tall. Both lengths are converted to world units with uvToWorldScaleY.
        /// </summary>
        static void PaperPieces(Tile9Mesh t, out float cap, out float band, out float vCap, out float vBand)
        {
            vCap = Mathf.Max(t.uvBottom, PaperBandTop);
            vBand = Mathf.Max(vCap + 0.05f, PaperBandBottom);
            cap = vCap * t.uvToWorldScaleY;
            band = (vBand - vCap) * t.uvToWorldScaleY;
        }

        /// <summary>
        /// Builds a grid four vertices wide: outer edges from the pivot and inner edges inset by
        /// the uv margins. Each stop adds one row. An even piece count makes the last band end at
        /// vCap, where the top cap starts.
        /// </summary>
        static void BuildPaper(Mesh mesh, Tile9Mesh t, int pieces)
        {
            if ((pieces & 1) == 1) pieces++;

            float width = t.width;
            float height = t.height;

            float cap, band, vCap, vBand;
            PaperPieces(t, out cap, out band, out vCap, out vBand);

            float left = -t.pivot.x * width;
            float innerLeft = left + t.uvLeft * t.uvToWorldScaleX;
            float innerRight = left + width - t.uvRight * t.uvToWorldScaleX;
            float right = left + width;
            float bottom = -t.pivot.y * height;

            // Stops down the length: x is the position, y the v coordinate. The band is laid
            // back and forth so neighbouring pieces meet on the same texture row.
            var stops = new List<Vector2> { new Vector2(bottom, 0f), new Vector2(bottom + cap, vCap) };
            float y = bottom + cap;
            bool toBand = true;
            for (int i = 0; i < pieces; i++)
            {
                y += band;
                stops.Add(new Vector2(y, toBand ? vBand : vCap));
                toBand = !toBand;
            }
            // The top cap mirrors the bottom one, running v from vCap back to 0.
            stops.Add(new Vector2(y + cap, 0f));

            float[] xs = { left, innerLeft, innerRight, right };
            float[] us = { 0f, t.uvLeft, 1f - t.uvRight, 1f };

            var vertices = new Vector3[stops.Count * 4];
            var uvs = new Vector2[stops.Count * 4];
            for (int row = 0; row < stops.Count; row++)
            {
                for (int col = 0; col < 4; col++)
                {
                    vertices[row * 4 + col] = new Vector3(xs[col], stops[row].x, 0f);
                    uvs[row * 4 + col] = new Vector2(us[col], stops[row].y);
                }
            }

            // Each pair of stops makes three quads of two triangles. Example: 2 pieces give 5
            // stops, 20 vertices and 72 indices.
            var triangles = new int[(stops.Count - 1) * 3 * 6];
            int n = 0;
            for (int row = 0; row + 1 < stops.Count; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    int a = row * 4 + col;
                    int b = (row + 1) * 4 + col;
                    int c = (row + 1) * 4 + col + 1;
                    int d = row * 4 + col + 1;
                    triangles[n++] = a;
                    triangles[n++] = b;
                    triangles[n++] = c;
                    triangles[n++] = a;
                    triangles[n++] = c;
                    triangles[n++] = d;
                }
            }

            mesh.Clear();
            mesh.vertices = vertices;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Caches the first scroller whose ScrollObject contains the page contents. While none is
        /// found, _scroll stays null and every call searches again. Watch is called only once a
        /// scroller is cached.
        /// </summary>
        static void FindScroll()
        {
            if (_scroll != null || _page == null) return;

            _scroll = _page.GetComponentsInChildren<UIBScrollable>(true).FirstOrDefault(sc =>
                sc.ScrollObject != null && _contents != null && _contents.IsChildOf(sc.ScrollObject.transform));

            if (_scroll != null) PageSlideGuard.Watch(_scroll, _page.name);
        }
    }
}
