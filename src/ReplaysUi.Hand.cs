/*
 * Drives each replay row's hand panel. A click on a row's hand icon toggles it, and opening one
 * closes every other. UpdateHandSlides moves each hand's Slide value toward open or closed,
 * re-lays the rows of its set and keeps the scroll offset. UpdateHand reads that same Slide to
 * build the cards and paper panel on first open and to fan them in an arc with one hovered card
 * enlarged. The rest lines up quest cards beside a row's hero power and puts a copied padlock on
 * locked hero powers. Quest ids must be noted by AddHpQuestCards before SyncHpQuestCards can build
 * anything.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Blizzard.T5.AssetManager;
using Blizzard.T5.Core;
using HarmonyLib;
using Hearthstone.DataModels;
using Hearthstone.UI;
using UnityEngine;

namespace HsPuzzleBridge
{
    internal static partial class ReplaysUi
    {
        // how far above the main panel a set's rows stand
        private static float PushAbove(RowSet set, int index)
        {
            // Only hands with some slide, in rows whose Index is below the given one, add their
            // push. For example, at index 3 with rows 0 and 2 open, both pushes add.
            float push = 0f;
            foreach (RowParts p in set.Parts)
                if (p.Hand != null && p.Hand.Slide > 0f && p.Index < index) push += HandPush(p, Layout.Current);
            return push;
        }

        private static void SizeTo(RowParts p, Transform t, Actor actor, float height)
        {
            // The card mesh is measured when the actor has one, otherwise the whole transform's
            // object.
            GameObject part = actor != null && actor.m_cardMesh != null ? actor.m_cardMesh : t.gameObject;
            // Scale is reset before measuring, so a size from an earlier call does not compound.
            t.localScale = Vector3.one;
            Bounds bounds = RendererBounds(part);
            // The extent along the row root's local z counts as the card's height. An empty bounds
            // gives 0, which leaves the scale at one.
            float thickness = bounds.size == Vector3.zero ? 0f : Mathf.Abs(p.Root.InverseTransformVector(bounds.size).z);
            // Uniform scale makes the measured extent equal height. For example, thickness 2 and
            // height 3 give scale 1.5.
            if (thickness > 0.001f) t.localScale = Vector3.one * (height / thickness);
        }

        private static void SetLayer(GameObject go, int layer)
        {
            // The true argument includes inactive children, so hidden parts get the layer as well.
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = layer;
        }

        // how many panel units of the card column one row interval of layout world runs
        private static float RowUnits(RowParts p)
        {
            // Falls back to 1 when either transform is missing, so callers that divide by it stay
            // finite.
            if (p.Root == null || _rowsParent == null) return 1f;
            // Carries one _down step from the rows parent into world space and then into the row
            // root's local space; the length of that vector is the answer.
            return p.Root.InverseTransformVector(_rowsParent.TransformVector(_down)).magnitude;
        }

        // the space a row leaves under its panel, in panel units
        private static float RowGap(RowParts p, Layout l) =>
            Mathf.Max(0f, l.Pitch * RowUnits(p) - l.BgH);

        private static float PanelHeight(Layout l) => l.BgH;

        // a hand's card size, card gap and panel margin
        private static void HandSizes(Layout l, int n, out float cardH, out float gap, out float pad)
        {
            // Nine or more cards switch every size to the smaller "many" set.
            bool many = n >= 9;
            cardH = many ? l.HandManyH : l.HandCardsH;
            gap = many ? l.HandManyGap : l.HandCardsGap;
            pad = many ? l.HandManyPad : l.HandPanelPad;
        }

        // the edge under the main panel that a hand slides out from
        private static float PanelTop(RowParts p, Layout l) => l.BgZ - l.BgH / 2f - RowGap(p, l);

        // how far a hand pushes the rows after it
        private static float HandPush(RowParts p, Layout l)
        {
            HandParts hand = p.Hand;
            if (hand == null || hand.Slide <= 0f) return 0f;
            // Panel height plus gap, in panel units, is scaled by the eased slide and divided back
            // into the rows parent's units. For example, full ease, BgH 4, gap 1 and RowUnits 2
            // give (4+1)/2 = 2.5.
            return Ease(hand.Slide) * (PanelHeight(l) + RowGap(p, l)) / Mathf.Max(0.001f, RowUnits(p));
        }

        // slide each hand toward shown or closed, then re-stack the column beneath whatever row is mid-slide
        private static void UpdateHandSlides()
        {
            Layout l = Layout.Current;
            RowParts scrollTo = null; // the opening hand to bring into view
            foreach (RowSet set in Sets)
            {
                bool moving = false;
                foreach (RowParts p in set.Parts)
                {
                    if (p.Hand == null) continue;
                    // A hand is forced closed when the page or its set is hidden, or its root is
                    // gone, so it then slides shut.
                    if (p.Hand.Open && (!_pageShown || !set.Shown || p.Root == null)) p.Hand.Open = false;
                    float target = p.Hand.Open ? 1f : 0f;
                    if (p.Hand.Slide == target) continue;
                    // The step uses unscaled time divided by HandSlideSeconds, so a full slide
                    // lasts that many seconds whatever the time scale.
                    p.Hand.Slide = Mathf.MoveTowards(p.Hand.Slide, target, Time.unscaledDeltaTime / HandSlideSeconds);
                    moving = true;
                    // Only the last opening hand met is kept for revealing.
                    if (p.Hand.Open) scrollTo = p;
                }
                // Rows are re-placed only for shown sets where some hand moved this frame.
                if (!moving || !set.Shown) continue;
                foreach (RowParts p in set.Parts)
                    if (p.Row != null) p.Row.localPosition = RowPosition(set, p.Index, l);
                // The row with Index 0 stands for the whole column when its extent is updated.
                RowParts first = set.Parts.Find(q => q.Index == 0);
                // the slide changes the column's extent, so the scroll is kept at the place it showed before
                if (first != null) KeepScroll(() => UpdateExtent(first, l));
            }
            // The reveal runs after every set is laid out, so it sees the new extent.
            if (scrollTo != null) RevealHand(scrollTo, l);
        }

        // run a change to the column's extent, keeping the scroll at the same world offset
        private static void KeepScroll(Action change)
        {
            FindScroll();
            float old = ScrollLength();
            // ScrollValue is a 0–1 fraction of the length, so this is the world distance already
            // scrolled.
            float offset = _scroll != null ? _scroll.ScrollValue * old : 0f;
            change();
            if (_scroll == null) return;
            // The scroller is refreshed first so ScrollLength reports the changed extent.
            _scroll.UpdateScroll();
            float now = ScrollLength();
            if (Mathf.Abs(now - old) < 0.0001f) return;
            // The same world offset becomes a new fraction. For example, old length 10 at 0.5
            // gives offset 5, and a new length of 20 gives 0.25.
            _scroll.SetScrollImmediate(now > 0f ? offset / now : 0f);
            // A running wheel target is rescaled the same way and clamped to 0–1.
            if (_wheelOn) _wheelTarget = now > 0f ? Mathf.Clamp01(_wheelTarget * old / now) : 0f;
            _wheelShown = _scroll.ScrollValue;
        }

        // how far the column can move, in world units from one end to the other
        private static float ScrollLength() =>
            _scroll != null ? Traverse.Create(_scroll).Method("GetTotalWorldScrollHeight").GetValue<float>() : 0f;

        // bring an opening hand's panel into view by steering the wheel's target
        private static void RevealHand(RowParts p, Layout l)
        {
            if (_scroll?.m_ScrollBounds == null || p.Root == null) return;
            float length = ScrollLength();
            if (length <= 0f) return;
            Bounds viewport = _scroll.m_ScrollBounds.bounds;
            float pad = RowGap(p, l);
            // The world z of the hand panel's bottom edge, with one row gap below it.
            float handBottom = p.Root.TransformPoint(new Vector3(l.BgX, 0f, PanelTop(p, l) - PanelHeight(l) - pad)).z;
            // The world z of the main panel's top edge, with one row gap above it.
            float fieldTop = p.Root.TransformPoint(new Vector3(l.BgX, 0f, l.BgZ + l.BgH / 2f + pad)).z;
            // The first term is how far the hand's bottom lies below the viewport; the second caps
            // the travel so the main panel's top does not leave the view.
            float over = Mathf.Min(viewport.min.z - handBottom, viewport.max.z - fieldTop); // how far the column has to travel to show both edges
            if (over <= 0.001f) return;
            // World travel becomes a fraction of the length. For example, 2 units on a length of
            // 20 adds 0.1.
            float target = Mathf.Clamp01(_scroll.ScrollValue + over / length);
            // A wheel already aiming further is left alone.
            if (_wheelOn && _wheelTarget >= target) return;
            if (!_wheelOn)
            {
                _wheelOn = true;
                // Any scroll in progress is stopped before the wheel takes over; a failure there
                // is ignored.
                try { _scroll.StopScroll(); } catch { }
            }
            _wheelShown = _scroll.ScrollValue;
            _wheelTarget = target;
        }

        private static void UpdateHand(RowParts p)
        {
            HandParts hand = p.Hand;
            if (hand?.Icon == null) return;
            Layout l = Layout.Current;
            // The icon is re-placed every frame, before the hit test uses its layout spot.
            PlaceHandIcon(p, l);
            // RowPoint leaves the mouse's row-local point in _mouseRow, which the icon and card
            // hit tests below read.
            bool onRow = _pageShown && !p.Hidden && RowPoint(p, Input.mousePosition, out _mouseRow);
            // The icon's hit box is a square of half-size 0.6 × HandScale around (HandX, HandZ).
            bool overIcon = onRow && Mathf.Abs(_mouseRow.x - l.HandX) <= l.HandScale * 0.6f
                       && Mathf.Abs(_mouseRow.z - l.HandZ) <= l.HandScale * 0.6f;
            // Clicks are ignored while ReplaysEditor is visible.
            if (_pageShown && !p.Hidden && overIcon && Input.GetMouseButtonDown(0) && !ReplaysEditor.Visible)
            {
                hand.Open = !hand.Open;
                if (hand.Open) // one row open at a time
                    foreach (RowParts q in AllParts)
                        if (!ReferenceEquals(q, p) && q.Hand != null) q.Hand.Open = false;
            }
            // Cards and panel are built only on first open and kept after closing, so reopening
            // reuses them.
            if (hand.Open && hand.Cards == null) MakeHandCards(p);
            if (hand.Open && hand.Panel == null) NewHandPanel(p);
            if (hand.Cards == null) return;
            // Cards stay visible until Slide reaches 0, so they show through the closing slide.
            bool visible = hand.Slide > 0f;
            if (hand.Panel != null && hand.Panel.activeSelf != visible) hand.Panel.SetActive(visible);
            if (!visible)
            {
                foreach (Actor card in hand.Cards)
                    if (card != null && card.gameObject.activeSelf) card.gameObject.SetActive(false);
                return;
            }
            int n = hand.Cards.Count;
            HandSizes(l, n, out float cardH, out float gap, out float pad);
            // k is the card height relative to the normal hand height, used to scale the measured
            // width and top and bottom.
            float k = cardH / Mathf.Max(0.01f, l.HandCardsH);
            float w = hand.CardW * k;
            // The spacing is the layout gap, narrowed so all cards fit inside the padded panel.
            // For example, BgW 10, pad 1, w 2 and n 5 give (10−2−2)/4 = 1.5.
            float spread = n > 1 ? Mathf.Min(gap, (l.BgW - 2f * pad - w) / (n - 1)) : 0f;
            // Too narrow a panel would give a negative spacing, so it is floored at 0 and the
            // cards stack.
            spread = Mathf.Max(0f, spread);
            float gapUnits = RowGap(p, l);
            float panelH = PanelHeight(l);
            float panelTop = PanelTop(p, l);
            // When fully eased, the panel centre sits half a panel below panelTop; when closed, it
            // sits a full panel plus gap higher, tucked under the main panel.
            float panelIn = panelH / 2f - (1f - Ease(hand.Slide)) * (l.BgH + gapUnits);
            float restZ = panelTop - panelIn;
            // Lowers the cards so their highest point sits 0.35 below the row plane.
            float sinkNow = -0.35f - hand.CardTop * k;
            if (hand.Panel != null)
            {
                SizeHandPanel(hand, l.BgW, panelH, l);
                // The panel sits just under the lowest card bottom, 0.05 lower.
                hand.Panel.transform.localPosition = new Vector3(l.BgX, sinkNow + hand.CardBottom * k - 0.05f, restZ);
            }
            int focused = -1;
            float halfW = w * 0.5f, halfD = cardH * 0.5f;
            // The last card is checked first, as it lies on top of the one before it.
            for (int i = n - 1; i >= 0 && onRow && hand.Slide >= 1f; i--)
            {
                // cx centres the index. For example, n = 4 gives −1.5, −0.5, 0.5 and 1.5.
                float cx = i - (n - 1) / 2f;
                // Each card's centre drops by cx² × HandCardsArc, so outer cards sit lower in the
                // arc.
                if (Mathf.Abs(_mouseRow.x - (l.BgX + cx * spread)) <= halfW
                 && Mathf.Abs(_mouseRow.z - (restZ - cx * cx * l.HandCardsArc)) <= halfD)
                { focused = i; break; }
            }
            for (int i = 0; i < n; i++)
            {
                Actor card = hand.Cards[i];
                if (card == null) continue;
                Transform t = card.transform;
                if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
                float cx = i - (n - 1) / 2f;
                bool held = i == focused;
                SizeTo(p, t, card, held ? l.FocusH : cardH);
                float depth = restZ - cx * cx * l.HandCardsArc;
                // A centred card that grows by d reaches d/2 further each way; raising it by half
                // the growth keeps its lower edge where it was.
                if (held) depth += (l.FocusH - cardH) * 0.5f;
                // Cards not held get y raised by 0.01 per index, so later cards lie above earlier
                // ones.
                t.localPosition = new Vector3(l.BgX + cx * spread, held ? l.HandCardsY : sinkNow + i * 0.01f, depth);
                t.localRotation = Quaternion.Euler(0f, held ? 0f : -cx * l.HandCardsFan, 0f); // held card faces the lens
            }
        }

        private static void MakeHandCards(RowParts p)
        {
            HandParts hand = p.Hand;
            Layout l = Layout.Current;
            hand.Cards = new List<Actor>();
            // Entries whose actor cannot be made are skipped, so Cards can be shorter than
            // Entries.
            foreach (ReplayLibrary.Minion entry in hand.Entries)
            {
                Actor actor = HandActor(entry, p.Root.gameObject.layer);
                if (actor == null) continue;
                Transform t = actor.transform;
                t.SetParent(p.Root, false);
                // Each card is measured at normal hand height and at the root's origin; UpdateHand
                // rescales it later with k.
                SizeTo(p, t, actor, l.HandCardsH);
                t.localPosition = Vector3.zero;
                t.localRotation = Quaternion.identity;
                Bounds bounds = RendererBounds(actor.gameObject);
                float y0 = p.Root.InverseTransformPoint(bounds.min).y, y1 = p.Root.InverseTransformPoint(bounds.max).y;
                // CardTop and CardBottom grow from their earlier values to cover every card's
                // vertical extent.
                hand.CardTop = Mathf.Max(hand.CardTop, Mathf.Max(y0, y1));
                hand.CardBottom = Mathf.Min(hand.CardBottom, Mathf.Min(y0, y1));
                Bounds frame = actor.m_cardMesh != null ? RendererBounds(actor.m_cardMesh) : bounds;
                // CardW keeps the widest frame seen, from the card mesh when there is one.
                hand.CardW = Mathf.Max(hand.CardW, Mathf.Abs(p.Root.InverseTransformVector(frame.size).x));
                hand.Cards.Add(actor);
            }
        }

        private static void NewHandPanel(RowParts p)
        {
            // Without the paper template no panel is made, and UpdateHand tries again each frame
            // while open.
            if (_paperBg == null) return;
            GameObject panel = UnityEngine.Object.Instantiate(_paperBg.gameObject, p.Root, false);
            panel.name = "ReplayHandPanel";
            panel.SetActive(true);
            panel.transform.localRotation = _paperBg.transform.localRotation; // lying in the plane
            panel.transform.localScale = Vector3.one;
            SetLayer(panel, p.Root.gameObject.layer);
            var rend = panel.GetComponent<Renderer>();
            // The panel takes the row's own background material when the row has one.
            if (rend != null && p.BgMaterial != null) rend.sharedMaterial = p.BgMaterial;
            // A collider is ensured here; SizeHandPanel later fits it to the tiled mesh.
            if (panel.GetComponent<Collider>() == null) panel.AddComponent<BoxCollider>();
            p.Hand.Panel = panel;
            // PanelTile may be null, and then SizeHandPanel leaves the panel at its copied size.
            p.Hand.PanelTile = panel.GetComponent<Tile9Mesh>();
        }

        // size the hand panel's tiles, then fit its collider to the new mesh
        private static void SizeHandPanel(HandParts hand, float w, float h, Layout l)
        {
            Tile9Mesh tile = hand.PanelTile;
            if (tile == null) return;
            tile.width = w;
            tile.height = h;
            tile.pivot = new Vector2(0.5f, 0.5f);
            // The UV scale makes the border Border world units wide. For example, Border 0.5 over
            // uvLeft 0.25 gives 2; a zero UV border falls back to 1.
            tile.uvToWorldScaleX = tile.uvLeft > 0f ? l.Border / tile.uvLeft : 1f;
            tile.uvToWorldScaleY = tile.uvTop > 0f ? l.Border / tile.uvTop : 1f;
            tile.UpdateMesh();
            Mesh planeMesh = hand.Panel.GetComponent<MeshFilter>()?.sharedMesh;
            BoxCollider box = hand.Panel.GetComponent<BoxCollider>();
            if (planeMesh == null || box == null) return;
            Bounds b = planeMesh.bounds;
            Vector3 size = b.size;
            // A flat mesh axis under 0.1 is widened to 0.2 so the collider still has
            // depth to catch clicks.
            for (int i = 0; i < 3; i++) if (size[i] < 0.1f) size[i] = 0.2f;
            box.center = b.center;
            box.size = size;
        }

        // note the quest cards a row shows beside its hero power, with the quest's goal and the tags of each card
        private static void AddHpQuestCards(RowParts p, Transform hpBig, ReplayLibrary.Entry entry)
        {
            if (hpBig == null || entry.HpQuest.Count == 0) return;
            p.HpBig = hpBig;
            // The first two strings are quest card ids.
            for (int i = 0; i < entry.HpQuest.Count && i < 2; i++) p.HpQuestIds.Add(entry.HpQuest[i]);
            // A third string is the goal; if it fails to parse, TryParse leaves the goal at 0,
            // which later means no goal.
            if (entry.HpQuest.Count > 2) int.TryParse(entry.HpQuest[2], out p.HpQuestGoal);
            // Tags are added in the same order as the ids, so index 0 goes with the first card.
            p.HpQuestTags.Add(entry.TagsOf("q"));
            p.HpQuestTags.Add(entry.TagsOf("r"));
        }

        // build the quest cards once the hero power's card is up, then line them up to its right
        private static void SyncHpQuestCards(RowParts p)
        {
            if (p.HpBig == null || p.HpQuestIds.Count == 0) return;
            // The hero power counts as up only while its slot is active in the hierarchy.
            Actor power = p.HpBig.gameObject.activeInHierarchy ? p.HpBig.GetComponentInChildren<Actor>() : null;
            Bounds frame = power != null ? FrameBounds(power) : default(Bounds);
            // A flat or empty frame counts as not shown, and the quest cards are hidden with it.
            bool shown = frame.size.x > 0.01f && frame.size.z > 0.01f;
            // Cards are built once, on the first frame the power is shown; if every build fails,
            // the next frame tries again.
            if (shown && p.HpQuestCards.Count == 0)
                for (int i = 0; i < p.HpQuestIds.Count; i++)
                {
                    Actor card = QuestCardActor(p.HpQuestIds[i], p.HpBig.gameObject.layer, i == 0 ? p.HpQuestGoal : 0,
                        i < p.HpQuestTags.Count ? p.HpQuestTags[i] : null);
                    if (card == null) continue;
                    card.transform.SetParent(p.Root, false);
                    p.HpQuestCards.Add(card.transform);
                }
            Layout l = Layout.Current;
            // The gap scales with the power's width.
            float gap = frame.size.x * l.HpQuestGap;
            float x = frame.max.x + gap;
            for (int i = 0; i < p.HpQuestCards.Count; i++)
            {
                Transform t = p.HpQuestCards[i];
                if (t == null) continue;
                if (t.gameObject.activeSelf != shown) t.gameObject.SetActive(shown);
                if (!shown) continue;
                if (t.gameObject.layer != p.HpBig.gameObject.layer) SetLayer(t.gameObject, p.HpBig.gameObject.layer);
                Actor card = t.GetComponent<Actor>();
                FillQuestGoal(card, i == 0 ? p.HpQuestGoal : 0);
                t.rotation = power.transform.rotation;
                Bounds own = FrameBounds(card);
                // Each card is scaled so its frame depth is HpQuestSize times the power's depth.
                if (own.size.z > 0.001f) t.localScale *= frame.size.z * l.HpQuestSize / own.size.z;
                // Bounds are measured again, since the scale just changed them.
                own = FrameBounds(card);
                float w = own.size.x * l.HpQuestTrim;
                // Moves the card so its frame centre lands at x + w/2, level with the power and
                // raised by HpQuestUp × its depth.
                t.position += new Vector3(x + w / 2f, frame.center.y, frame.center.z + l.HpQuestUp * frame.size.z) - own.center;
                x += w + gap;
            }
        }

        // write the quest's goal into the card text's placeholder
        private static void FillQuestGoal(Actor actor, int goal)
        {
            UberText text = actor != null ? actor.m_powersTextMesh : null;
            // This runs every frame, but once the placeholder is replaced no "{0}" remains, so the
            // goal is written only once.
            if (goal <= 0 || text == null || text.Text == null || !text.Text.Contains("{0}")) return;
            text.Text = text.Text.Replace("{0}", goal.ToString());
        }

        // the world box of a card's frame: its card mesh, else its FrameMesh, else the whole actor
        private static Bounds FrameBounds(Actor actor)
        {
            if (actor == null) return default(Bounds);
            if (actor.m_cardMesh != null)
            {
                Bounds mesh = RendererBounds(actor.m_cardMesh);
                // A card mesh with zero width falls through to the FrameMesh search.
                if (mesh.size.x > 0f) return mesh;
            }
            foreach (Renderer r in actor.GetComponentsInChildren<Renderer>())
                if (r.enabled && r.name == "FrameMesh") return r.bounds;
            return RendererBounds(actor.gameObject);
        }

        private static Actor QuestCardActor(string cardId, int layer, int goal, List<KeyValuePair<int, int>> tags)
        {
            GameObject go = null;
            try
            {
                EntityDef def = DefLoader.Get()?.GetEntityDef(cardId);
                if (def == null) return null;
                go = AssetLoader.Get().InstantiatePrefab(ActorNames.GetHandActor(def, TAG_PREMIUM.NORMAL), (AssetLoadingOptions)2);
                Actor actor = go != null ? go.GetComponent<Actor>() : null;
                if (actor == null)
                {
                    Plugin.Log.LogWarning($"Replays row: no card actor for {cardId} ({def.GetCardType()})");
                    // The copy goes, since the sync tries again on the next frame.
                    if (go != null) UnityEngine.Object.Destroy(go);
                    return null;
                }
                actor.SetIgnoreGameEntity(true);
                EntityDef copy = def.Clone();
                if (tags != null)
                    foreach (KeyValuePair<int, int> tag in tags) copy.SetTag((GAME_TAG)tag.Key, tag.Value);
                if (goal > 0) copy.SetTag(GAME_TAG.QUEST_PROGRESS_TOTAL, goal);
                actor.SetEntityDef(copy);
                actor.SetPremium(TAG_PREMIUM.NORMAL);
                actor.UpdateAllComponents(true);
                // The mana gem and cost text are hidden on the quest card.
                if (actor.m_manaObject != null) actor.m_manaObject.gameObject.SetActive(false);
                if (actor.m_costTextMesh != null) actor.m_costTextMesh.gameObject.SetActive(false);
                actor.SetUnlit();
                go.name = "ReplayHpQuestCard";
                SetLayer(go, layer);
                // The card is left inactive; SyncHpQuestCards activates it when the power is
                // shown.
                go.SetActive(false);
                return actor;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Replays row: the quest card " + cardId + ": " + e.Message);
                if (go != null) UnityEngine.Object.Destroy(go);
                return null;
            }
        }

        // the hero's own hero power, as a card model
        private static CardDataModel HeroOwnPower(string hero)
        {
            try
            {
                // The hero's HERO_POWER tag holds a database id; a missing def gives 0 and no
                // model.
                int dbId = DefLoader.Get()?.GetEntityDef(hero)?.GetTag(GAME_TAG.HERO_POWER) ?? 0;
                string power = dbId > 0 ? GameUtils.TranslateDbIdToCardId(dbId, false) : null;
                if (string.IsNullOrEmpty(power)) return null;
                CardDataModel model = new CardDataModel { CardId = power, Premium = TAG_PREMIUM.NORMAL };
                DataModelList<SpellType> spells = new DataModelList<SpellType>();
                spells.Add((SpellType)145);
                model.SpellTypes = spells;
                return model;
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Replays row: no hero power for " + hero + ": " + e.Message);
                return null;
            }
        }

        // put a padlock on every locked hero power that has none yet
        private static void LockHeroPowers()
        {
            foreach (RowParts p in AllParts)
            {
                // Only locked powers that have no padlock yet and have a hero power slot are
                // handled.
                if (!p.HpLocked || p.HpLock != null || p.HeroPower == null) continue;
                if (!p.Row.gameObject.activeSelf || !p.HeroPower.gameObject.activeInHierarchy) continue;
                // Both the power's actor and the padlock template must exist, otherwise the row is
                // tried again on a later call.
                if (OwnActor(p, p.HeroPower) == null || LockTemplate() == null) continue;
                // The padlock is parented under the hero power slot, so it follows the slot.
                GameObject padlock = UnityEngine.Object.Instantiate(_lockTemplate, p.HeroPower, false);
                padlock.name = "ReplayHpLock";
                LayerUtils.SetLayer(padlock, p.HeroPower.gameObject.layer, null);
                padlock.SetActive(true);
                p.HpLock = padlock.transform;
                PlaceHpLock(p, Layout.Current);
            }
        }

        // size the padlock to the hero power's width and set it on the power's top
        private static void PlaceHpLock(RowParts p, Layout l)
        {
            if (p.HpLock == null) return;
            Actor actor = OwnActor(p, p.HeroPower);
            if (actor == null) return;
            Bounds? bounds = null;
            foreach (Renderer r in actor.GetComponentsInChildren<Renderer>())
            {
                // The padlock's own renderers are left out, so it does not widen the bounds it is
                // sized from.
                if (!r.enabled || r.transform.IsChildOf(p.HpLock)) continue;
                if (bounds == null) bounds = r.bounds;
                else
                {
                    Bounds grown = bounds.Value;
                    grown.Encapsulate(r.bounds);
                    bounds = grown;
                }
            }
            Mesh mesh = p.HpLock.GetComponent<MeshFilter>()?.sharedMesh;
            if (bounds == null || mesh == null || mesh.bounds.size.x <= 0f) return;
            Bounds power = bounds.Value;
            float width = power.size.x;
            // The padlock's world width is HpLockSize times the power's width.
            float size = l.HpLockSize * width;
            p.HpLock.rotation = _lockRotation;
            Vector3 parentScale = p.HpLock.parent.lossyScale;
            float scale = size / mesh.bounds.size.x;
            // Dividing by the parent's world scale gives the lock that world size. For example,
            // mesh width 2 and size 1 give 0.5; under a parent of scale 0.5 the local scale is 1.
            p.HpLock.localScale = new Vector3(scale / Mathf.Abs(parentScale.x), scale / Mathf.Abs(parentScale.y), scale / Mathf.Abs(parentScale.z));
            // The lock sits 0.05 above the power's top, shifted in z by HpLockZ times the width.
            p.HpLock.position = new Vector3(power.center.x, power.max.y + 0.05f, power.center.z + l.HpLockZ * width);
        }

        private static Actor OwnActor(RowParts p, Transform slot)
        {
            // Inactive actors are searched too; the first one that OwnPart accepts is returned.
            foreach (Actor actor in slot.GetComponentsInChildren<Actor>(true))
                if (OwnPart(p, slot, actor.transform)) return actor;
            return null;
        }

        // a hidden copy of the game's padlock icon, looked for in the trinket slots first and then, once a second, in the scene
        private static GameObject LockTemplate()
        {
            // The copy is made once and reused for every row.
            if (_lockTemplate != null) return _lockTemplate;
            Transform icon = null;
            foreach (RowParts p in AllParts)
            {
                foreach (Transform slot in p.TrinketSlots)
                {
                    if (slot == null) continue;
                    foreach (Transform t in slot.GetComponentsInChildren<Transform>(true))
                        if (t.name == "LockIcon" && t.GetComponent<MeshFilter>() != null) { icon = t; break; }
                }
                if (icon != null) break;
            }
            // The costly scene-wide search runs at most once a second while no trinket slot has
            // the icon.
            if (icon == null && Time.unscaledTime >= _lockSearchAt)
            {
                _lockSearchAt = Time.unscaledTime + 1f;
                foreach (MeshFilter filter in Resources.FindObjectsOfTypeAll<MeshFilter>())
                    if (filter.name == "LockIcon" && filter.sharedMesh != null && filter.gameObject.scene.IsValid())
                    { icon = filter.transform; break; }
            }
            if (icon == null) return null;
            // The icon's world rotation is kept and given to every padlock in PlaceHpLock.
            _lockRotation = icon.rotation;
            _lockTemplate = UnityEngine.Object.Instantiate(icon.gameObject);
            _lockTemplate.name = "ReplayHpLockTemplate";
            _lockTemplate.SetActive(false);
            // The inactive template survives scene loads, so the cache stays valid.
            UnityEngine.Object.DontDestroyOnLoad(_lockTemplate);
            Plugin.Log.LogInfo("Replays: hero power padlock copied from " + icon.parent?.name + "/" + icon.name);
            return _lockTemplate;
        }

        private static bool HasTabs => _tabsBuilt;

        private static string MiddleTabName => HsPuzzleBridge.Localization.Strings.T(TabKeys[1]);
    }
}
