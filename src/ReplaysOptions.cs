/*
 * Builds and runs the replay settings popup by cloning the children of the game's Sound Options
 * prefab under a new root, hiding the unused rows and reusing the master slider and the mono
 * checkbox for the replay settings. Show builds it lazily on first use, then loads the current
 * Plugin config values into the controls before animating the popup in. The slider and checkbox
 * handlers write straight back to Plugin config, except that lowering the kept count below the
 * stored games first asks for confirmation. Rebuild tears everything down so the next Show builds
 * again, and Hide releases the dialog-active input state that Show set.
 */
using System;
using BepInEx.Configuration;
using Blizzard.T5.AssetManager;
using HsPuzzleBridge.Localization;
using UnityEngine;

namespace HsPuzzleBridge
{
    /// Replays' own settings popup, built at run time from the game's Sound
    /// Options prefab; the game's own popup is never edited or shown. The
    /// master slider sets how many games are kept (5-50), its title on the
    /// left and the count on the right. Two checkboxes, no-confirm removing
    /// and deleting, sit under it, the delete one dimmed while the remove one
    /// is unticked; hovering the delete one shows a tooltip.
    internal static class ReplaysOptions
    {
        private const string SoundMenuPrefab = "OptionsMenu_Sound_phone.prefab:67dc77661d359d84ea46fbe496ee81d7";
        private const float MbPerGame = 1f;
        private const int MinKept = 5;
        private const int MaxKept = 50;
        private const float KeepSliderAt = 0.37f;
        private const float KeepGap = 0.025f;
        private const float TipWidth = 0.34f;

        /// <summary>
        /// Set by Build, and released by Rebuild with the copy made from it.
        /// </summary>
        private static object _prefabHandle;
        private static GameObject _root;
        private static Vector3 _normalScale;
        private static ScrollbarControl _keep;
        private static UberText _keepLabel;
        private static UberText _keepTitle;
        private static CheckBox _noAskRemove;
        private static CheckBox _noAskDelete;
        private static UberText _deleteLabel;
        private static Color _labelColor;
        private static TooltipZone _tipZone;
        private static TooltipPanel _tip;
        private static bool _failed;

        /// <summary>
        /// True only while the built root exists and is active, so Hide and TourTip do nothing
        /// before the first Show or after Rebuild.
        /// </summary>
        public static bool Shown => _root != null && _root.activeSelf;

        /// <summary>
        /// Maps a slider position to a whole game count, clamping first so values outside 0..1
        /// still land in 5..50. For example, 0.25 gives 0.25 * 45 = 11.25, which rounds to 11, so
        /// the count is 16.
        /// </summary>
        private static int ToKept(float unit)
        {
            return MinKept + Mathf.RoundToInt(Mathf.Clamp01(unit) * (MaxKept - MinKept));
        }

        /// <summary>
        /// Inverse of ToKept, with no clamping: 16 gives 11 / 45, or about 0.244. Passing that back
        /// through ToKept returns 16.
        /// </summary>
        private static float ToUnit(int kept)
        {
            return (kept - MinKept) / (float)(MaxKept - MinKept);
        }

        public static void Show()
        {
            // A failed load sets _failed, and nothing shown here clears it, so a popup that could
            // not be built is never tried again.
            if (_root == null)
            {
                if (_failed || !Build()) return;
            }
            if (_keep != null) _keep.SetValue(ToUnit(Plugin.KeepGames.Value));
            ShowKept(Plugin.KeepGames.Value);
            if (_noAskRemove != null) _noAskRemove.SetChecked(Plugin.NoAskRemove.Value);
            // The no-confirm delete box is shown ticked only when no-confirm remove is also on,
            // matching the rule the click handlers keep.
            if (_noAskDelete != null) _noAskDelete.SetChecked(Plugin.NoAskRemove.Value && Plugin.NoAskDelete.Value);
            ShowDeleteLocked();
            UniversalInputManager.Get().SetGameDialogActive(true);
            _root.SetActive(true);
            // Grows the popup from a tiny scale to 110% and settles on the scale recorded in
            // Build.
            AnimationUtil.ShowWithPunch(_root, 0.01f * _normalScale, 1.1f * _normalScale, _normalScale, null, true, null, null, null);
        }

        internal static void Rebuild()
        {
            // Hides first so the dialog-active input flag set by Show is released before the root
            // is destroyed.
            Hide();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            (_prefabHandle as IDisposable)?.Dispose();
            _prefabHandle = null;
        }

        internal static void TourTip()
        {
            // Anchors the delete tooltip on the delete checkbox, but only while the popup is open
            // and that checkbox was found.
            if (Shown && _noAskDelete != null) ShowTip(_noAskDelete.transform);
        }

        public static void Hide()
        {
            // Returning early keeps SetGameDialogActive(false) from being called when Show never
            // set it.
            if (!Shown) return;
            HideTip();
            UniversalInputManager.Get().SetGameDialogActive(false);
            _root.SetActive(false);
        }

        /// <summary>
        /// Returns false only when the prefab cannot be loaded. Missing rows are logged, and the
        /// popup is still built with whatever controls were found.
        /// </summary>
        private static bool Build()
        {
            GameObject source = null;
            try
            {
                AssetHandle<GameObject> handle = AssetLoader.Get().LoadAsset<GameObject>((AssetReference)SoundMenuPrefab, AssetLoadingOptions.None);
                _prefabHandle = handle;
                source = handle != null ? handle.Asset : null;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Replay settings: " + ex.Message);
            }
            if (source == null)
            {
                _failed = true;
                Plugin.Log.LogWarning("Replay settings: no Sound Options popup to build from");
                return false;
            }

            int layer = source.layer;
            _root = new GameObject("ReplaysOptions") { layer = layer };
            _root.transform.localPosition = source.transform.localPosition;
            _root.transform.localRotation = source.transform.localRotation;
            _root.transform.localScale = source.transform.localScale;
            OverlayUI.Get().AddGameObject(_root, CanvasAnchor.CENTER, false, CanvasScaleMode.WIDTH);
            // Read after AddGameObject, so the punch animation in Show ends on the scale that the
            // overlay placement left.
            _normalScale = _root.transform.localScale;
            // Copies only the prefab's children under a fresh root, so no component on the
            // prefab's own root object comes along.
            foreach (Transform child in source.transform)
            {
                UnityEngine.Object.Instantiate(child.gameObject, _root.transform, false).name = child.name;
            }
            LayerUtils.SetLayer(_root, layer, null);

            // A full-screen input blocker behind the popup. Releasing a click on it closes the
            // popup, just as Done does.
            GameObject blocker = CameraUtils.CreateInputBlocker(CameraUtils.FindFirstByLayer(layer), "ReplaysOptionsInputBlocker", _root.transform, _root.transform, 10f);
            blocker.layer = layer;
            blocker.AddComponent<PegUIElement>().AddEventListener(UIEventType.RELEASE, e => Hide());

            Transform root = _root.transform;
            UberText header = Find(Find(root, "Header"), "UberText")?.GetComponent<UberText>();
            if (header != null)
            {
                header.Text = Strings.T("options.title");
                Fit.Label(header, false);
            }

            Transform restore = Find(root, "RestoreDefaultButton");
            Transform music = Find(root, "MusicVolume");
            Transform dialog = Find(root, "DialogVolume");
            // Every lookup may be null if the prefab changes, hence the null-conditional
            // SetActive. Music and dialog stay referenced after hiding because their positions set
            // the checkbox spacing.
            foreach (Transform unused in new[] { restore, music, dialog, Find(root, "SoundEffectsVolume"), Find(root, "AmbientVolume") })
            {
                unused?.gameObject.SetActive(false);
            }

            _keep = Find(root, "MasterVolume")?.GetComponent<ScrollbarControl>();
            UberText title = Find(root, "MasterVolumeLabel")?.GetComponent<UberText>();
            if (title != null)
            {
                title.Text = Strings.T("options.keepLabel");
                Fit.Label(title, false);
                // The value label is a copy of the title, so it shares the title's font and
                // parent. Render objects copied with it are destroyed so the copy keeps none of
                // the title's.
                GameObject value = UnityEngine.Object.Instantiate(title.gameObject, title.transform.parent, false);
                value.name = "KeepValue";
                foreach (Transform part in value.transform)
                {
                    if (part.name.StartsWith("UberText_RenderObject")) UnityEngine.Object.Destroy(part.gameObject);
                }
                _keepLabel = value.GetComponent<UberText>();
                Fit.Label(_keepLabel, false);
                _keepTitle = title;
            }
            if (_keep != null)
            {
                // Dragging only updates the shown count. The config value is written in
                // OnKeptReleased.
                _keep.SetUpdateHandler(v => ShowKept(ToKept(v)));
                _keep.SetFinishHandler(OnKeptReleased);
            }

            // The prefab's mono checkbox becomes the delete box, and a copy of it becomes the
            // remove box.
            Transform deleteBox = Find(root, "MonoSoundCheckbox");
            _noAskDelete = deleteBox != null ? deleteBox.GetComponent<CheckBox>() : null;
            if (_noAskDelete != null)
            {
                GameObject removeBox = UnityEngine.Object.Instantiate(deleteBox.gameObject, deleteBox.parent, false);
                removeBox.name = "NoAskRemoveCheckbox";
                deleteBox.name = "NoAskDeleteCheckbox";
                foreach (Transform part in removeBox.GetComponentsInChildren<Transform>(true))
                {
                    if (part.name.StartsWith("UberText_RenderObject")) UnityEngine.Object.Destroy(part.gameObject);
                }
                if (music != null && dialog != null)
                {
                    // Steps by 0.6 of the offset between the dialog and music rows. The delete box
                    // moves one step, and the remove box lands 2.2 steps from the delete box's old
                    // spot, which is 1.2 steps past its new one.
                    Vector3 step = (music.position - dialog.position) * 0.6f;
                    removeBox.transform.position = deleteBox.position + step * 2.2f;
                    deleteBox.position += step;
                }
                _noAskRemove = removeBox.GetComponent<CheckBox>();
                _noAskRemove.SetButtonText(Strings.T("options.noAskRemove"));
                _noAskDelete.SetButtonText(Strings.T("options.noAskDelete"));
                foreach (CheckBox box in new[] { _noAskRemove, _noAskDelete })
                {
                    // Each label is made three times as wide, then shifted right by its old width
                    // scaled into the parent's units.
                    UberText label = box.m_uberText;
                    if (label == null) continue;
                    float width = label.Width;
                    label.Width = width * 3f;
                    Fit.Label(label, false);
                    label.transform.localPosition += new Vector3(width * label.transform.localScale.x, 0f, 0f);
                }
                _deleteLabel = _noAskDelete.m_uberText;
                // All row texts take the delete label's colour, with white as the fallback, so
                // ShowDeleteLocked can dim from one shared base colour.
                _labelColor = _deleteLabel != null ? _deleteLabel.TextColor : Color.white;
                foreach (UberText text in new[] { _keepTitle, _keepLabel })
                {
                    if (text != null) text.TextColor = _labelColor;
                }

                // Turning remove off also clears the delete setting and its box, so delete can
                // never stay on without remove.
                _noAskRemove.AddEventListener(UIEventType.RELEASE, e =>
                {
                    Plugin.NoAskRemove.Value = _noAskRemove.IsChecked();
                    if (!Plugin.NoAskRemove.Value)
                    {
                        Plugin.NoAskDelete.Value = false;
                        _noAskDelete.SetChecked(false);
                    }
                    ShowDeleteLocked();
                });
                _noAskDelete.AddEventListener(UIEventType.RELEASE, e =>
                {
                    // Clicking delete while remove is off is undone before it is saved, so the
                    // stored value stays false.
                    if (!Plugin.NoAskRemove.Value) _noAskDelete.SetChecked(false);
                    Plugin.NoAskDelete.Value = _noAskDelete.IsChecked();
                });
                _noAskDelete.AddEventListener(UIEventType.ROLLOVER, e => ShowTip(_noAskDelete.transform));
                _noAskDelete.AddEventListener(UIEventType.ROLLOUT, e => HideTip());
            }

            KeepRow(root);
            Button(root, "Button_left", "ButtonText_left", Strings.T("options.openFolder"), OpenFolder);
            Button(root, "Button_right", "ButtonText_right", Strings.T("options.done"), Hide);

            BnetBar bar = BnetBar.Get();
            TooltipZone barTip = bar != null && bar.m_menuButton != null ? bar.m_menuButton.GetComponent<TooltipZone>() : null;
            GameObject zone = new GameObject("TooltipZone") { layer = layer };
            zone.transform.SetParent(root, false);
            _tipZone = zone.AddComponent<TooltipZone>();
            // The tooltip prefab is borrowed from the top bar's menu button. Without it, ShowTip
            // logs a warning and shows nothing.
            _tipZone.tooltipPrefab = barTip != null ? barTip.tooltipPrefab : null;

            _root.SetActive(false);
            if (_keep == null || _keepLabel == null || _noAskRemove == null)
            {
                Plugin.Log.LogWarning("Replay settings: the Sound Options popup has changed; some settings are missing");
            }
            Plugin.Log.LogInfo("Replay settings popup built");
            return true;
        }

        private static void Button(Transform root, string name, string textName, string text, Action onRelease)
        {
            // Searches the named object's children, inactive ones included, for the button. A
            // missing button is logged and skipped.
            UIBButton button = Find(root, name)?.GetComponentInChildren<UIBButton>(true);
            if (button == null)
            {
                Plugin.Log.LogWarning("Replay settings: no " + name);
                return;
            }
            UberText label = Find(button.transform, textName)?.GetComponent<UberText>();
            // Prefers the named text child and falls back to the button's own SetText. The fit is
            // applied to whichever label was set.
            if (label != null) label.Text = text;
            else button.SetText(text);
            Fit.Label(label ?? button.m_ButtonText, false);
            button.AddEventListener(UIEventType.RELEASE, e => onRelease());
        }

        private static void ShowDeleteLocked()
        {
            if (_deleteLabel == null) return;
            Color color = _labelColor;
            // Dims the delete label to 65% of the base alpha while remove is off, so an alpha of 1
            // becomes 0.65.
            _deleteLabel.TextColor = Plugin.NoAskRemove.Value ? color : new Color(color.r, color.g, color.b, color.a * 0.65f);
        }

        private static void KeepRow(Transform root)
        {
            if (_keep == null || _keepTitle == null || _keepLabel == null) return;
            // Lays out one row: the title, the slider and the count, spanning the frame
            // symmetrically.
            Bounds frame = Bounds(Find(root, "OptionFrame"));
            Transform thumb = _keep.m_Thumb != null ? _keep.m_Thumb.transform : null;
            Bounds slider = default(Bounds);
            bool measured = false;
            // The slider's extent joins every renderer except those under the thumb, so the
            // thumb's current position does not change the measured width.
            foreach (Renderer renderer in _keep.GetComponentsInChildren<Renderer>(true))
            {
                if (thumb != null && renderer.transform.IsChildOf(thumb)) continue;
                if (!measured)
                {
                    slider = renderer.bounds;
                    measured = true;
                }
                else
                {
                    slider.Encapsulate(renderer.bounds);
                }
            }
            if (!measured || frame.size.x <= 0f)
            {
                Plugin.Log.LogWarning("Replay settings: can't measure the slider or the frame; the keep row stays as it was");
                return;
            }
            float left = slider.min.x;
            // Mirrors the slider's left edge about the frame centre to get the right edge. With
            // the centre at 0 and left at -2, right is 2, the width is 4, the gap is 0.1, and the
            // slider moves to start at -0.52.
            float right = 2f * frame.center.x - left;
            float width = right - left;
            float gap = KeepGap * width;
            float sliderX = left + KeepSliderAt * width;
            float z = slider.center.z;
            _keep.transform.position += new Vector3(sliderX - slider.min.x, 0f, 0f);
            float sliderEnd = sliderX + slider.size.x;
            // Continuing that example, the title fills -2 to -0.62 aligned right, and the count
            // starts 0.1 past the slider's end and runs to 2, aligned left.
            PlaceRowText(_keepTitle, left, sliderX - gap, z, UberText.AlignmentOptions.Right);
            PlaceRowText(_keepLabel, sliderEnd + gap, right, z, UberText.AlignmentOptions.Left);
        }

        private static void PlaceRowText(UberText text, float x0, float x1, float z, UberText.AlignmentOptions align)
        {
            Transform t = text.transform;
            // Converts the world-space span into the text's local Width by dividing by its world
            // scale. A zero scale or an empty span leaves the text untouched.
            float scale = Mathf.Abs(t.lossyScale.x);
            if (scale <= 0f || x1 <= x0) return;
            text.Width = (x1 - x0) / scale;
            text.Alignment = align;
            text.Anchor = UberText.AnchorOptions.Middle;
            t.position = new Vector3((x0 + x1) / 2f, t.position.y, z);
        }

        private static void ShowTip(Transform at)
        {
            // Only one tooltip is kept, so any earlier one is hidden first.
            HideTip();
            if (_tipZone == null || _tipZone.tooltipPrefab == null)
            {
                Plugin.Log.LogWarning("Replay settings: no tooltip prefab");
                return;
            }
            _tip = _tipZone.ShowTooltip(Strings.T("options.tip.title"), Strings.T("options.tip.body"), 0.7f, 0);
            if (_tip == null) return;
            Transform tip = _tip.transform;
            LayerUtils.SetLayer(_tip.gameObject, _root.layer, null);
            tip.rotation = _root.transform.rotation;
            tip.localScale = Vector3.one;
            Bounds frame = Bounds(Find(_root.transform, "OptionFrame"));
            Bounds tipBounds = Bounds(tip);
            if (frame.size.x > 0f && tipBounds.size.x > 0f)
            {
                // Scales the tooltip so its rendered width is 34% of the frame's width. The ratio
                // comes from its width measured at unit scale just before.
                tip.localScale = Vector3.one * (TipWidth * frame.size.x / tipBounds.size.x);
            }
            // Centres the tip a quarter of the frame width right of the frame's centre, or over
            // the anchor when the frame cannot be measured. Its depth is midway between the two
            // checkboxes.
            float x = frame.size.x > 0f ? frame.center.x + frame.size.x * 0.25f : at.position.x;
            float z = (Bounds(_noAskRemove.transform).center.z + Bounds(_noAskDelete.transform).center.z) / 2f;
            tip.position = new Vector3(x, at.position.y + 2f, z);
            tipBounds = Bounds(tip);
            // The tooltip's pivot need not be its visual centre, so it is re-measured and shifted
            // until its bounds are centred on the target x and z.
            tip.position += new Vector3(x - tipBounds.center.x, 0f, z - tipBounds.center.z);
        }

        /// <summary>
        /// Joins the world bounds of every active renderer under t. With no renderer, or a null t,
        /// it returns a zero-size box at the origin, which callers detect through size.x &lt;= 0.
        /// </summary>
        private static Bounds Bounds(Transform t)
        {
            Bounds bounds = default(Bounds);
            bool found = false;
            if (t == null) return bounds;
            foreach (Renderer renderer in t.GetComponentsInChildren<Renderer>())
            {
                if (!found)
                {
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }
            return bounds;
        }

        private static void HideTip()
        {
            if (_tipZone != null) _tipZone.HideTooltip();
            _tip = null;
        }

        private static void ShowKept(int kept)
        {
            if (_keepLabel != null)
            {
                // Shows the count and a size estimate of one megabyte per game, formatted with no
                // decimals.
                _keepLabel.Text = Strings.N("options.kept", kept, Texts.Number(kept * MbPerGame, "0"));
            }
        }

        private static void OnKeptReleased()
        {
            // Snaps the released slider to the position of the nearest whole count, so the thumb
            // never rests between steps.
            int kept = ToKept(_keep.GetValue());
            _keep.SetValue(ToUnit(kept));
            int current = Plugin.KeepGames.Value;
            if (kept == current) return;
            int extra = ReplaysUi.RealGames - kept;
            // Raising the count, or lowering it to no fewer than the stored games, is applied at
            // once. For example, with 30 stored games, dropping from 25 to 20 leaves 10 extra and
            // asks first.
            if (kept > current || extra <= 0)
            {
                Plugin.KeepGames.Value = kept;
                return;
            }
            ConfirmPopup.Ask(Strings.T("options.keepFewer.title"), Strings.N("options.keepFewer.body", extra), Strings.T("options.delete"), () =>
            {
                Plugin.KeepGames.Value = kept;
                // Accepting saves the new count and rescans the catalog.
                ReplayServerProcess.ScanCatalog();
            }, () =>
            {
                // Cancelling puts the slider and the count back to the saved value.
                _keep.SetValue(ToUnit(Plugin.KeepGames.Value));
                ShowKept(Plugin.KeepGames.Value);
            });
        }

        /// <summary>
        /// Opens the saved-games root when one is set, and otherwise the imported folder.
        /// </summary>
        private static void OpenFolder() => OpenFolder(ReplayLibrary.HasSavedDir ? ReplayLibrary.SavedRoot : ReplayLibrary.ImportedDir);

        internal static void OpenFolder(string dir)
        {
            try
            {
                // Creates the folder, which does nothing if it already exists, so Explorer always
                // opens a real directory. Quoting keeps a path with spaces as a single argument.
                // Any failure is only logged.
                System.IO.Directory.CreateDirectory(dir);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Replay settings: can't open " + dir + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Depth-first search that includes root itself and inactive objects, and returns the first
        /// name match. It returns null for a null root or when no object has that name.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root == null) return null;
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (child.name == name) return child;
            }
            return null;
        }
    }
}
