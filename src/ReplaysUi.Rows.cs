/*
 * Builds each recorded game's row from a stock stats-page row widget, lays the rows out from the
 * current Layout, and keeps the scrolled list light and smooth. SetUpRow binds a past-game data
 * model, hides unused stock pieces, adds a backing, text copies and a watch button, gathers it all
 * in a RowParts, adds that to its set and runs Apply. ApplyLayout reruns Apply over every part
 * after a layout change; Apply places the row's holders, big cards, texts and plates. CullRows,
 * HidePortraitNames and OpenTrinkets share per-row flags on RowParts, and CullRows clears them
 * when a row reappears so the other two redo it. WheelStep and UpdateWheel share _wheelOn,
 * _wheelShown and _wheelTarget: the first collects wheel steps, the second eases the list towards
 * them.
 */
using System.Collections.Generic;
using HarmonyLib;
using Hearthstone.DataModels;
using Hearthstone.UI;
using UnityEngine;
using HsPuzzleBridge.Localization;

namespace HsPuzzleBridge
{
    // Shows the local recorded boards in Hearthstone's own Battlegrounds stats page: its list of
    // past games and its framed card displays.
    internal static partial class ReplaysUi
    {
        // Hide a row whose centre has left the scrollbox's own box (padded by a row, for a row
        // still moving into view), showing every other one.
        //
        // Fails open on a scrollbox without a real volume: the rows stay as they were.
        private static void CullRows()
        {
            // Without the scrollbox, its bounds or the rows' parent there is nothing to measure
            // against, so every row keeps its current active state.
            FindScroll();
            if (_scroll == null || _scroll.m_ScrollBounds == null || _rowsParent == null)
            {
                return;
            }

            var box = _scroll.m_ScrollBounds.bounds;
            // A zero or negative depth can't tell rows in view from rows out of it; _cullWarned
            // keeps the warning to a single log line.
            if (box.size.z <= 0f)
            {
                if (!_cullWarned)
                {
                    _cullWarned = true;
                    Plugin.Log.LogWarning("Replays page: the scroll bounds have no size; rows aren't culled");
                }
                return;
            }

            // The layout's row pitch is in the rows-parent's local units; TransformVector turns it
            // into a world length so it can be compared with the world-space bounds and row
            // positions. E.g. a local pitch of 2 under a parent scaled 0.5 gives 1.
            var pitch = _rowsParent.TransformVector(_down * Layout.Current.Pitch).magnitude;
            // Example: bounds z from -5 to 5, pitch 1, CullMargin 1 give a window of -6 to 6; a
            // row at z 6.8 passes because 6.8 - 1 = 5.8 ≤ 6, while one at 7.5 is hidden.
            var minZ = box.min.z - pitch * CullMargin;
            var maxZ = box.max.z + pitch * CullMargin;

            foreach (var set in Sets)
            {
                foreach (var p in set.Parts)
                {
                    // Parts still marked Hidden, as every row is when SetUpRow creates it, are
                    // left alone here.
                    if (p.Row == null || p.Hidden) continue;

                    var z = p.Row.position.z;
                    // Rows stay eligible while the page is up and for CloseSlideSeconds after
                    // _hiddenAt, and only when their set is shown.
                    var show = (_pageShown || Time.unscaledTime - _hiddenAt < CloseSlideSeconds) &&
                               set.Shown && z + pitch >= minZ && z - pitch <= maxZ;
                    // SetActive is only called on a change, so rows already in the right state are
                    // not toggled again on every pass.
                    if (p.Row.gameObject.activeSelf != show)
                    {
                        p.Row.gameObject.SetActive(show);

                        // A row shown again gets its portrait name, hearts and trinkets redone
                        if (show)
                        {
                            p.PortraitNameHidden = false;
                            p.HeartSaved = null;
                            p.TrinketsOpened = false;
                        }
                    }
                }
            }
        }

        // Size the scroll wheel's per-scroll-event jump at about LayoutSettings.ScrollRows rows.
        private static void SetWheel(Layout l)
        {
            FindScroll();
            if (_scroll == null || _rowsParent == null)
            {
                return;
            }

            // Same world-space pitch as in CullRows. The jump per wheel event is ScrollRows ×
            // pitch × 10; e.g. ScrollRows 3 and pitch 0.8 give 24.
            var pitch = _rowsParent.TransformVector(_down * l.Pitch).magnitude;
            _scroll.m_ScrollWheelMode = UIBScrollable.ScrollWheelMode.FIXED_AMOUNT;
            _scroll.m_ScrollWheelAmount = l.ScrollRows * pitch * 10f;
        }

        // Returns false when we've taken over the move (so the caller skips its own scroll), true
        // to let the game do it unchanged.
        internal static bool WheelStep(UIBScrollable scroll, float amount)
        {
            // Off the page the stock wheel is untouched
            if (scroll == null || scroll != _scroll || !_pageShown)
            {
                // Returning true leaves other scrollables, and this one while the page is closed,
                // to the stock behaviour.
                return true;
            }

            // The first step of a wheel gesture stops any scroll already running and seeds the
            // shown and target values from the list's current ScrollValue, so the easing starts
            // where the list really is.
            if (!_wheelOn)
            {
                _wheelOn = true;

                // A failing StopScroll is swallowed so the wheel still takes over.
                try { scroll.StopScroll(); } catch { }

                _wheelShown = _wheelTarget = scroll.ScrollValue;
            }

            // Repeated scrolling builds up, and the eased value chases it frame by frame (UpdateWheel)
            _wheelTarget = Mathf.Clamp01(_wheelTarget + amount);
            // The target is kept in 0..1; e.g. a target of 0.9 plus a step of 0.2 clamps to 1.
            return false;
        }

        // Eases the list towards the wheel's target.
        private static void UpdateWheel()
        {
            // Runs only while a wheel gesture is active, i.e. after WheelStep and until the target
            // is reached or the list is moved by something else.
            if (!_wheelOn || _scroll == null)
            {
                return;
            }

            // Something else moved the list: abandon
            var value = _scroll.ScrollValue;
            if (Mathf.Abs(value - _wheelShown) > 1e-5f)
            {
                // With _wheelOn cleared, the next WheelStep reseeds from wherever the list now is.
                _wheelOn = false;
                return;
            }

            // Exponential easing that doesn't depend on the frame rate: each frame covers the
            // fraction 1 - e^(-WheelEase·dt) of the remaining distance. E.g. WheelEase 10 and dt
            // 0.016 give about 0.148, so from 0.2 towards 0.5 the list moves to about 0.244.
            var next = Mathf.Lerp(value, _wheelTarget, 1f - Mathf.Exp(-WheelEase * Time.unscaledDeltaTime));
            if (Mathf.Abs(next - _wheelTarget) < 1e-4f)
            {
                // Within 1e-4 of the target it snaps there and ends the gesture, so the easing
                // doesn't creep on forever.
                next = _wheelTarget;
                _wheelOn = false;
            }

            _scroll.SetScrollImmediate(next);
            // The value the scrollable actually reports is kept, so next frame's check compares
            // against the real position rather than the requested one.
            _wheelShown = _scroll.ScrollValue;
        }

        /// <summary>
        /// Builds one row: binds the entry's past-game model and its hero model, records the pieces
        /// in a RowParts, adds it to set.Parts and applies the current layout. index is the entry's
        /// position in the set; set.Slots maps it to the row slot used for placement.
        /// </summary>
        private static void SetUpRow(RowSet set, WidgetInstance row, ReplayLibrary.Entry entry, int index)
        {
            var data = PastGame(entry);
            row.BindDataModel(data);
            row.BindDataModel(data.Hero);

            // All child lookups use the widget's content when it exists, otherwise the instance
            // itself.
            var rowTransform = row.Widget != null ? row.Widget.transform : row.transform;
            var parts = new RowParts
            {
                Set = set,
                Widget = row,
                Hidden = true,
                SetUpFrame = Time.frameCount,
                SetUpAt = Time.unscaledTime,
                Index = set.Slots[index],
                Entry = index,
                Id = entry.Id,
                Place = entry.Place,
                MinionCount = entry.Board.Count,
                Row = row.transform,
                Root = rowTransform,
            };

            // The stock parts this row doesn't use are shrunk away
            foreach (var name in StockRowParts)
            {
                var t = Find(rowTransform, name);
                if (t != null)
                {
                    t.localScale = Vector3.zero;
                }
            }

            // A copy of the page's paper backing behind the row
            if (_paperBg != null)
            {
                // The copy is parented without keeping world position, so it sits in the row's
                // local space. Its scale is reset to one so the Tile9Mesh width and height set in
                // Apply alone decide its size.
                var bg = Object.Instantiate(_paperBg.gameObject, rowTransform, false);
                bg.name = "ReplayRowBg";
                bg.SetActive(true);

                bg.transform.localRotation = _paperBg.transform.localRotation;
                bg.transform.localScale = Vector3.one;

                parts.Bg = bg.transform;
                parts.Tile = bg.GetComponent<Tile9Mesh>();
                // Renderer.material gives this row its own material instance, so the colour Apply
                // sets affects only this backing; BgDefault keeps the original colour as
                // ParseColor's fallback.
                parts.BgMaterial = bg.GetComponent<Renderer>()?.material;
                if (parts.BgMaterial != null && parts.BgMaterial.HasProperty("_Color"))
                {
                    parts.BgDefault = parts.BgMaterial.color;
                }
            }

            parts.Roster = Find(rowTransform, "RosterBg")?.GetComponent<MeshFilter>();

            parts.Hero = Find(rowTransform, "Hero1");
            parts.Minions = Find(rowTransform, "MinionParent");
            // Show turns each holder on only when the model has a card for it and returns the same
            // transform, which may be null if the holder isn't found.
            parts.HeroPower = Show(Find(rowTransform, "HeroPower"), data.HeroPower != null);

            // A hero power without recorded hero power choices
            parts.HpLocked = data.HeroPower != null && entry.HeroPowers.Count == 0;
            var dualHeroPower = Show(Find(rowTransform, "Dual HeroPower"), data.DualHeroPower != null);
            parts.DualHeroPower = dualHeroPower;
            parts.Trinket1 = Show(Find(rowTransform, "Trinket1"), data.Trinket1 != null);
            parts.Trinket2 = Show(Find(rowTransform, "Trinket2"), data.Trinket2 != null);

            // The row's widget template is the target every card model is bound through.
            var template = row.Widget;
            BindCard(template, parts.HeroPower, data.HeroPower);
            BindCard(template, dualHeroPower, data.DualHeroPower);
            BindCard(template, parts.Trinket1, data.Trinket1);
            BindCard(template, parts.Trinket2, data.Trinket2);

            // Every slot that holds a trinket card, whichever slot it was bound to
            foreach (var slot in new[]
            {
                new KeyValuePair<Transform, CardDataModel>(parts.HeroPower, data.HeroPower),
                new KeyValuePair<Transform, CardDataModel>(dualHeroPower, data.DualHeroPower),
                new KeyValuePair<Transform, CardDataModel>(parts.Trinket1, data.Trinket1),
                new KeyValuePair<Transform, CardDataModel>(parts.Trinket2, data.Trinket2),
            })
            {
                if (slot.Key != null && slot.Value != null && IsTrinket(slot.Value.CardId))
                {
                    parts.TrinketSlots.Add(slot.Key);
                }
            }

            // Each BigCard call that succeeds records an (icon, big card) pair for PlaceBigCards.
            BigCard(parts, template, parts.HeroPower, Find(rowTransform, "HeroPowerBigCard"), data.HeroPower);
            AddHpQuestCards(parts, Find(rowTransform, "HeroPowerBigCard"), entry);
            BigCard(parts, template, dualHeroPower, Find(rowTransform, "DualHeroPowerBigCard"), data.DualHeroPower);
            BigCard(parts, template, parts.Trinket1, Find(rowTransform, "Trinket1BigCard"), data.Trinket1);
            BigCard(parts, template, parts.Trinket2, Find(rowTransform, "Trinket2BigCard"), data.Trinket2);

            // Includes inactive descendants, so minion big cards that are currently hidden are
            // gathered for resizing too.
            foreach (var t in rowTransform.GetComponentsInChildren<Transform>(true))
            {
                if (t.name.StartsWith("MinionBigCard"))
                {
                    parts.MinionBigCards.Add(t);
                }
            }

            // The hero name, and copies of it for the place, the date and the game's length
            var heroName = Find(rowTransform, "HeroName");
            if (heroName != null)
            {
                // A null copy name edits the original hero name text itself; the other three are
                // clones of it.
                parts.Name = NewText(heroName, null, data.HeroName);
                // A place of zero or less gets empty text.
                parts.PlaceText = NewText(heroName, "ReplayPlace", entry.Place > 0 ? Texts.Place(entry.Place) : "");
                parts.Date = NewText(heroName, "ReplayDate", Texts.Date(entry.Start));
                parts.Length = NewText(heroName, "ReplayLength", Strings.N("row.length", entry.Turns, entry.Minutes));
                foreach (var rt in new[] { parts.PlaceText, parts.Date, parts.Length })
                {
                    // Fit.Label runs on the three copies only, not on the hero name.
                    Fit.Label(rt.Text);
                }
            }

            SetUpHand(parts, entry, heroName);

            parts.Watch = AddWatchButton(row, rowTransform, entry.Id);

            // The part joins the set before Apply, which reads p.Set and, for slot 0, updates the
            // set's extent.
            set.Parts.Add(parts);
            Apply(parts, Layout.Current);
        }

        // A big card shown for the part it belongs to
        private static void BigCard(RowParts parts, WidgetTemplate template, Transform icon, Transform big, CardDataModel card)
        {
            // If the icon, the big card or the card model is missing, nothing is bound and no pair
            // is recorded, so PlaceBigCards never sees it.
            if (icon == null || big == null || card == null)
            {
                return;
            }

            var c = big.GetComponent<Hearthstone.UI.Card>();
            if (c != null)
            {
                c.HideManaGemVisibility = false;
            }

            BindCard(template, big, card);
            parts.BigCards.Add(new KeyValuePair<Transform, Transform>(icon, big));
        }

        private static void BindCard(WidgetTemplate template, Transform slot, CardDataModel card)
        {
            if (template == null || slot == null || card == null)
            {
                return;
            }

            // A failed bind is only logged; the row is still built with that slot unbound.
            if (!template.BindDataModel(card, slot.gameObject, true, true))
            {
                Plugin.Log.LogWarning("Replays row: couldn't bind " + card.CardId + " to " + slot.name);
            }

            // The cards render the data model's tag overrides only when told to
            if (card.GameTagOverrides.Count > 0)
            {
                foreach (var c in slot.GetComponentsInChildren<Hearthstone.UI.Card>(true))
                {
                    c.UseTagOverridesFromDataModel = true;
                }
            }
        }

        /// <summary>
        /// Returns its argument so it can be used inline in assignments; a null transform passes
        /// through unchanged.
        /// </summary>
        private static Transform Show(Transform t, bool on)
        {
            if (t != null)
            {
                t.gameObject.SetActive(on);
            }

            return t;
        }

        // The hero name's text, or a copy of it named copyName
        private static RowText NewText(Transform heroName, string copyName, string value, Transform parent = null)
        {
            // heroName must be non-null and carry an UberText; SetUpRow only calls this after
            // checking it. A copy goes under parent when one is given, otherwise beside the
            // original.
            var t = heroName;
            if (copyName != null)
            {
                t = Object.Instantiate(heroName.gameObject, parent != null ? parent : heroName.parent, false).transform;
                t.name = copyName;
                t.gameObject.SetActive(true);

                // The copy rebuilds its own render objects
                foreach (Transform child in t)
                {
                    if (child.name.StartsWith("UberText_RenderObject"))
                    {
                        Object.Destroy(child.gameObject);
                    }
                }
            }

            var text = t.GetComponent<UberText>();
            text.GameStringLookup = false;
            text.Text = value;
            // Default is the colour read before any layout recolours the text; Text falls back to
            // it when the layout colour can't be used.
            return new RowText { T = t, Text = text, Default = text.TextColor };
        }

        /// <summary>
        /// Hides the hero portrait's name plate on each active row once. A row without NameWrapper
        /// stays unflagged and is tried again on the next call; inactive pieces are not touched.
        /// </summary>
        private static void HidePortraitNames()
        {
            foreach (var p in AllParts)
            {
                if (p.PortraitNameHidden || p.Hero == null || !p.Row.gameObject.activeSelf) continue;

                var wrapper = Find(p.Hero, "NameWrapper");
                if (wrapper == null) continue;

                wrapper.localScale = Vector3.zero;
                foreach (var name in new[] { "HeroPower_Parent", "Name_Background", "NonFavorite_Name_Background" })
                {
                    var t = Find(p.Hero, name);
                    if (t != null && t.gameObject.activeSelf)
                    {
                        t.gameObject.SetActive(false);
                    }
                }

                p.PortraitNameHidden = true;
            }
        }

        // Shows the trinkets as the stats page does, without their sheathe and lock
        private static void OpenTrinkets()
        {
            // A row is marked done only when every active trinket slot had its widget; otherwise
            // it is tried again on a later call.
            foreach (var p in AllParts)
            {
                if (p.TrinketsOpened || p.Root == null || !p.Row.gameObject.activeSelf) continue;

                var pending = false;
                foreach (var slot in p.TrinketSlots)
                {
                    if (slot == null || !slot.gameObject.activeSelf) continue;

                    BaconTrinketWidget widget = null;
                    // Takes the first widget that belongs to this slot itself, not to another part
                    // nested under it.
                    foreach (var w in slot.GetComponentsInChildren<BaconTrinketWidget>(true))
                    {
                        if (OwnPart(p, slot, w.transform))
                        {
                            widget = w;
                            break;
                        }
                    }

                    if (widget == null)
                    {
                        pending = true;
                        continue;
                    }

                    // Switches the widget to its stats-page look, then hides only this slot's own
                    // sheathe and lock objects.
                    widget.SetIsStatsPageTrinket(true);
                    foreach (var t in slot.GetComponentsInChildren<Transform>(true))
                    {
                        if ((t.name == "Card_InPlay_Trinket_Sheathe" || t.name == "LockIcon") &&
                            t.gameObject.activeSelf && OwnPart(p, slot, t))
                        {
                            t.gameObject.SetActive(false);
                        }
                    }
                }

                if (!pending)
                {
                    p.TrinketsOpened = true;
                }
            }
        }

        // Whether t belongs to slot itself rather than to another row part nested under it
        private static bool OwnPart(RowParts p, Transform slot, Transform t)
        {
            // Walks up from t to slot, not counting slot itself. Reaching one of the four holders
            // first means t belongs to that holder; e.g. a LockIcon under Trinket2 nested inside
            // the HeroPower slot is rejected for HeroPower. A t outside slot walks to the root and
            // is accepted unless it meets a holder.
            for (var a = t; a != null && a != slot; a = a.parent)
            {
                if (a == p.HeroPower || a == p.DualHeroPower || a == p.Trinket1 || a == p.Trinket2)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Reapplies the current Layout to the page and every row.
        /// </summary>
        internal static void ApplyLayout()
        {
            var l = Layout.Current;
            if (_rowsParent != null)
            {
                // Moves the row list down from its home position by Top along _down.
                _rowsParent.localPosition = _rowsHome + _down * -l.Top;
            }

            // The page-wide steps share one try, so a throw in one skips those after it; each row
            // has its own try so one failing row doesn't stop the others.
            try
            {
                ApplyShadow(l.PageShadow);
                PlaceStrip(l);
                PlaceViewControls(l);
                ColourStrip();
                SetWheel(l);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("Replays page shadow: " + e.Message);
            }

            foreach (var p in AllParts)
            {
                try
                {
                    Apply(p, l);
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogWarning("Replays layout: " + e.Message);
                }
            }
        }

        // Fades the page's shadow texture towards white by strength
        private static void ApplyShadow(float strength)
        {
            // Strength is clamped to 0..1; nothing happens without a shadow renderer or when the
            // strength hasn't changed.
            strength = Mathf.Clamp01(strength);
            if (_shadow == null || Mathf.Approximately(strength, _shadowStrength))
            {
                return;
            }

            // The first call makes a readable copy and keeps its original pixels. Later calls
            // always start from those pixels, not the already faded texture, so repeated changes
            // don't compound.
            if (_shadowSource == null || _shadowTex == null)
            {
                var source = _shadow.sharedMaterial != null ? _shadow.sharedMaterial.mainTexture : null;
                if (source == null)
                {
                    return;
                }

                // Read the texture back through a render texture, as it needn't be readable
                _shadowTex = ReadBack(source, source.width, source.height);
                _shadowTex.Apply();
                _shadowSource = _shadowTex.GetPixels32();
            }

            // Each colour channel becomes 255 - (255 - c) × strength; strength 1 keeps the
            // original, 0 gives white. E.g. red 55 at strength 0.5 gives 155. Alpha is kept.
            var pixels = new Color32[_shadowSource.Length];
            for (int i = 0; i < pixels.Length; i++)
            {
                var c = _shadowSource[i];
                pixels[i] = new Color32(
                    (byte)(255f - (255 - c.r) * strength),
                    (byte)(255f - (255 - c.g) * strength),
                    (byte)(255f - (255 - c.b) * strength),
                    c.a);
            }

            _shadowTex.SetPixels32(pixels);
            _shadowTex.Apply();
            // Renderer.material gives this renderer its own material, so the faded texture doesn't
            // change the shared one.
            _shadow.material.mainTexture = _shadowTex;
            _shadowStrength = strength;
        }

        private static void Apply(RowParts p, Layout l)
        {
            if (p.Row == null)
            {
                return;
            }

            // RowPosition turns the row's slot index in its set into a local position under the
            // layout.
            p.Row.localPosition = RowPosition(p.Set, p.Index, l);

            if (p.Tile != null)
            {
                p.Tile.width = l.BgW;
                p.Tile.height = l.BgH;
                p.Tile.pivot = new Vector2(0.5f, 0.5f);
                // The border width in world units is scaled against the tile's UV border: Border
                // 0.4 with uvLeft 0.2 gives 2. A zero UV border falls back to 1 and avoids
                // dividing by zero.
                p.Tile.uvToWorldScaleX = p.Tile.uvLeft > 0f ? l.Border / p.Tile.uvLeft : 1f;
                p.Tile.uvToWorldScaleY = p.Tile.uvTop > 0f ? l.Border / p.Tile.uvTop : 1f;
                p.Tile.UpdateMesh();
                // The backing sits at a fixed local height of -0.3, with its x and z from the
                // layout.
                p.Bg.localPosition = new Vector3(l.BgX, -0.3f, l.BgZ);
                if (p.BgMaterial != null && p.BgMaterial.HasProperty("_Color"))
                {
                    p.BgMaterial.color = ParseColor(l.BgColor, p.BgDefault);
                }
            }

            HoldPlaces(p, l);
            PlaceBigCards(p);

            Text(p, p.Name, l.NameX, l.NameZ, l.NameScale, l.NameColor, l, l.NamePlate, l.NamePlateW, l.NamePlateH);
            // The place text falls back to PlaceColor for its place when the layout colour isn't
            // used, and has its own lift, plate shift and width limit.
            Text(p, p.PlaceText, l.PlaceX, l.PlaceZ, l.PlaceScale, l.PlaceColor, l, l.PlacePlate, l.PlacePlateW, l.PlacePlateH,
                PlaceColor(p.Place), l.PlaceTextLift, l.PlacePlateShift, l.PlaceMaxW);
            Text(p, p.Date, l.DateX, l.DateZ, l.DateScale, l.DateColor, l, l.DatePlate, l.DatePlateW, l.DatePlateH,
                maxW: l.DateMaxW);
            Text(p, p.Length, l.LengthX, l.LengthZ, l.LengthScale, l.LengthColor, l, l.LengthPlate, l.LengthPlateW, l.LengthPlateH,
                maxW: l.LengthMaxW);

            // The watch button takes the stats button's rotation and world size
            if (p.Watch != null && _statsButton != null)
            {
                p.Watch.localPosition = new Vector3(l.WatchX, 1f, l.WatchZ);
                p.Watch.rotation = _statsButton.transform.rotation;
                var size = _statsButton.transform.lossyScale.x * l.WatchScale;
                // The button's world size is the stats button's world x scale times WatchScale,
                // turned into a local scale by dividing by the row root's world x scale. E.g. 0.5
                // × 2 = 1 in world, under a root scaled 0.25, gives a local scale of 4.
                p.Watch.localScale = Vector3.one * (size / Mathf.Abs(p.Root.lossyScale.x));
            }
            // Runs for every row, whether or not it has a watch button.
            UpdateRowButtons(p);

            // Only the set's first row slot updates the set's extent, and only the shown set moves
            // the strip and view controls, so they follow that set's top row.
            if (p.Index == 0)
            {
                UpdateExtent(p, l);
                if (p.Set.Shown)
                {
                    PlaceStrip(l);
                    PlaceViewControls(l);
                    ColourStrip();
                }
            }
        }

        private static void HoldPlaces(RowParts p, Layout l)
        {
            // The hero keeps a y scale of 1 while x and z take HeroScale.
            Place(p.Hero, l.HeroX, l.HeroZ, new Vector3(l.HeroScale, 1f, l.HeroScale));
            Place(p.HeroPower, l.HpX, l.HpZ, Vector3.one * l.HpScale);
            PlaceHpLock(p, l);
            if (p.DualHeroPower != null && l.HpScale > 0f)
            {
                // The gap is divided by HpScale, the scale Place gives the hero power, so it works
                // out to HpGap in row units; e.g. HpGap 1.2 at HpScale 0.6 gives 2. A zero scale
                // skips this step.
                p.DualHeroPower.localPosition = new Vector3(l.HpGap / l.HpScale, 0f, 0f);
            }

            Place(p.Trinket1, l.TrinketX, l.TrinketZ, Vector3.one * l.TrinketScale);
            // Trinket2 sits TrinketGap further along x than Trinket1.
            Place(p.Trinket2, l.TrinketX + l.TrinketGap, l.TrinketZ, Vector3.one * l.TrinketScale);
            Place(p.Minions, l.MinionX, l.MinionZ, Vector3.one * l.MinionScale);
            if (p.Minions == null)
            {
                return;
            }

            // Minion slots past the recorded board are hidden
            for (int i = 0; i < p.Minions.childCount; i++)
            {
                var child = p.Minions.GetChild(i);
                // Substring(6) drops the "Minion" prefix, so "Minion5" gives 5. With a recorded
                // board of 4, Minion5 and above are shrunk to zero; names like "MinionParent" fail
                // the parse and are left alone. Slots are never grown back here.
                if (child.name.StartsWith("Minion") && int.TryParse(child.name.Substring(6), out var n) &&
                    n > p.MinionCount && child.localScale != Vector3.zero)
                {
                    child.localScale = Vector3.zero;
                }
            }
        }

        // Sizes the hidden big cards and places each one relative to its part
        private static void PlaceBigCards(RowParts p)
        {
            // Only inactive minion big cards are resized, so a card on display doesn't change size
            // under the pointer.
            foreach (var big in p.MinionBigCards)
            {
                if (big != null && !big.gameObject.activeInHierarchy)
                {
                    FocusScale(big, Layout.Current);
                }
            }

            for (int i = 0; i < p.BigCards.Count; i++)
            {
                var icon = p.BigCards[i].Key;
                var big = p.BigCards[i].Value;
                // Cards currently showing are not moved.
                if (icon == null || big == null || big.gameObject.activeSelf) continue;

                var l = Layout.Current;
                FocusScale(big, l);
                // CardFixed of 0.5 or more puts every big card at (CardX, CardZ) in row-root
                // space; below that, the same values are an offset from the icon's position in the
                // row root.
                var pos = l.CardFixed >= 0.5f
                    ? new Vector3(l.CardX, 0f, l.CardZ)
                    : p.Root.InverseTransformPoint(icon.position) + new Vector3(l.CardX, 0f, l.CardZ);
                // The hero power's big card is shifted by HpQuestShift when the row has hero power
                // quest ids.
                if (big == p.HpBig && p.HpQuestIds.Count > 0)
                {
                    pos.x += l.HpQuestShift;
                }

                // The height is always CardY, whichever branch set x and z.
                pos.y = l.CardY;
                big.position = p.Root.TransformPoint(pos);

                // The drift returns the card to its recorded position, so that moves along
                var drift = big.GetComponent<TokyoDriftOnActivate>();
                if (drift != null)
                {
                    // Traverse writes the component's private field so its stored position becomes
                    // the card's new local position.
                    Traverse.Create(drift).Field("m_originalLocalPosition").SetValue(big.localPosition);
                }
            }
        }

        private static void FocusScale(Transform big, Layout l)
        {
            // Compares the card's world x scale with FocusH × CardScalePerUnit and rescales by
            // their ratio. E.g. wanted 1.0 and current 0.8 multiply localScale by 1.25. Gaps under
            // 0.2% and near-zero current scales are left as they are.
            var current = Mathf.Abs(big.lossyScale.x);
            var wanted = l.FocusH * CardScalePerUnit;
            if (current > 0.0001f && Mathf.Abs(current - wanted) > wanted * 0.002f)
            {
                big.localScale *= wanted / current;
            }
        }

        // Writes only what changed
        private static void Place(Transform t, float x, float z, Vector3 scale)
        {
            if (t == null)
            {
                return;
            }

            // Keeps the transform's own y; only x and z come from the layout.
            var pos = new Vector3(x, t.localPosition.y, z);
            if (t.localPosition != pos)
            {
                t.localPosition = pos;
            }

            if (t.localScale != scale)
            {
                t.localScale = scale;
            }
        }

        private static void Text(RowParts p, RowText t, float x, float z, float scale, string color, Layout l,
            float plate, float plateW, float plateH, Color? auto = null, float lift = 0f, float plateShift = 0f, float maxW = 0f)
        {
            if (t == null || t.T == null)
            {
                return;
            }

            // The layout's plate value is rounded to a style index within PlateStyles: 1.6 gives
            // 2, negatives give 0.
            int style = Mathf.Clamp(Mathf.RoundToInt(plate), 0, PlateStyles.Length - 1);
            var y = t.T.localPosition.y;
            t.T.localScale = Vector3.one * scale;
            t.Text.Anchor = UberText.AnchorOptions.Middle;
            // The layout colour string is parsed with the auto colour, or else the text's original
            // colour, as fallback.
            t.Text.TextColor = ParseColor(color, auto ?? t.Default);

            if (style == 0)
            {
                // Without a plate: left-aligned from x
                var width = maxW > 0f ? Mathf.Min(l.TextWidth, maxW) : l.TextWidth;
                // The position is the centre, so half the text's width is added for the left edge
                // to land at x.
                t.T.localPosition = new Vector3(x + width / 2f, y, z);
                t.Text.Alignment = UberText.AlignmentOptions.Left;
                // Width is given in the text's own units, so the row-space width is divided by the
                // scale: 4 at scale 0.5 gives 8.
                t.Text.Width = width / scale;
                Fit.Now(t.Text);
            }
            else
            {
                // On a plate: the text's own centre sits at x
                var width = maxW > 0f ? Mathf.Min(plateW, maxW) : plateW;
                t.T.localPosition = new Vector3(x, y, z);
                t.Text.Alignment = UberText.AlignmentOptions.Center;
                t.Text.Width = width / scale;
                Fit.Now(t.Text);
                // GetTextCenter is read through Traverse; its result is the rendered text's centre
                // in the text's space. Converted into the parent's space and subtracted, it makes
                // the visible centre land on x, raised along z by lift.
                var center = Traverse.Create(t.Text).Method("GetTextCenter").GetValue<Vector3>();
                var offset = t.T.parent.InverseTransformVector(t.T.TransformVector(center));
                t.T.localPosition = new Vector3(x - offset.x, y, z + lift - offset.z);
            }

            // The plate sits plateShift along x and 0.15 lower in y than the text. The call is
            // made for style 0 too, so SetPlate can remove a plate left from an earlier style.
            SetPlate(p.Root, p, false, t, style, new Vector3(x + plateShift, y - 0.15f, z), plateW, plateH);
        }

        private static void SetPlate(Transform parent, RowParts src, bool worldRotation, RowText t, int style, Vector3 at, float w, float h)
        {
            // A change of style destroys the old plate so a plate of the new style is made; style
            // 0 leaves the text without one.
            if (t.Plate != null && t.PlateStyle != style)
            {
                Object.Destroy(t.Plate);
                t.Plate = null;
            }

            t.PlateStyle = style;
            if (style == 0)
            {
                return;
            }

            if (t.Plate == null)
            {
                t.Plate = NewPlate(parent, src, worldRotation, style);
            }

            // NewPlate may come back with nothing, and then the text stays without a plate.
            if (t.Plate == null)
            {
                return;
            }

            var plateTransform = t.Plate.transform;
            // The plate takes the text's layer.
            t.Plate.layer = t.T.gameObject.layer;
            plateTransform.localPosition = at;

            var tile = t.Plate.GetComponent<Tile9Mesh>();
            if (tile != null)
            {
                tile.width = w;
                tile.height = h;
                tile.pivot = new Vector2(0.5f, 0.5f);
                // Both UV-to-world scales are the plate's height, so the border grows with the
                // height. The mesh itself carries the size, so the transform's scale stays one.
                tile.uvToWorldScaleX = h;
                tile.uvToWorldScaleY = h;
                tile.UpdateMesh();
                plateTransform.localScale = Vector3.one;
                return;
            }

            // A plate without a Tile9Mesh is simply stretched to w by h.
            plateTransform.localScale = new Vector3(w, h, 1f);
        }
    }
}
