// Stand-in for the Hearthstone client's card parts of widgets (Hearthstone.UI.Card,
// BaconTrinketWidget, TokyoDriftOnActivate), written for this project. A Card shows the card
// model bound to it as a card actor under it.
using System;
using System.Collections;
using System.Reflection;
using Blizzard.T5.AssetManager;
using Hearthstone.DataModels;
using UnityEngine;

namespace Hearthstone.UI
{
    public partial class Card : MonoBehaviour, IBindable
    {
        // Which property of a model bound to the whole widget this card shows ("HeroPower",
        // "Minions[2]"); empty: a card model bound to the whole widget.
        public string m_modelProperty = "";
        // The card prefab for a card the database does not hold.
        public string m_defaultActor = ClientAssets.CardHandAbility;

        private CardDataModel m_model;
        private Actor m_actor;
        private bool m_hideManaGem = true;
        private bool m_useTagOverrides;

        public bool HideManaGemVisibility
        {
            get { return m_hideManaGem; }
            set { m_hideManaGem = value; Refresh(); }
        }

        public bool UseTagOverridesFromDataModel
        {
            get { return m_useTagOverrides; }
            set { m_useTagOverrides = value; Refresh(); }
        }

        void IBindable.Bind(IDataModel model, GameObject target, bool atWidgetRoot)
        {
            CardDataModel card;
            if (!atWidgetRoot || string.IsNullOrEmpty(m_modelProperty))
            {
                // Bound to this card or a part above it: a card model is shown as it is.
                card = model as CardDataModel;
                if (card == null) return;
            }
            else
            {
                // Bound to the whole widget: the card shows its property of the model, and a
                // model without that property leaves it as it was.
                if (!HasProperty(model, m_modelProperty)) return;
                card = Property(model, m_modelProperty) as CardDataModel;
            }
            m_model = card;
            Refresh();
        }

        // "Name" or "Name[i]" of the model; null when it has none.
        internal static object Property(object model, string path)
        {
            if (model == null || string.IsNullOrEmpty(path)) return null;
            int index = -1;
            var name = path;
            var open = path.IndexOf('[');
            if (open > 0 && path.EndsWith("]"))
            {
                name = path.Substring(0, open);
                int.TryParse(path.Substring(open + 1, path.Length - open - 2), out index);
            }
            var property = model.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            var value = property?.GetValue(model, null);
            if (index < 0) return value;
            return value is IList list && index < list.Count ? list[index] : null;
        }

        internal static bool HasProperty(object model, string path)
        {
            var open = path.IndexOf('[');
            var name = open > 0 ? path.Substring(0, open) : path;
            return model != null && model.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance) != null;
        }

        // The actor is made again for the model as it is now.
        private void Refresh()
        {
            if (m_actor != null) Destroy(m_actor.gameObject);
            m_actor = null;
            if (m_model == null || string.IsNullOrEmpty(m_model.CardId)) return;
            var def = DefLoader.Get().GetEntityDef(m_model.CardId);
            var asset = def != null ? ActorNames.GetHandActor(def, m_model.Premium) : m_defaultActor;
            var go = AssetLoader.Get()?.InstantiatePrefab(asset, AssetLoadingOptions.IgnorePrefabPosition);
            var actor = go != null ? go.GetComponent<Actor>() : null;
            if (actor == null)
            {
                if (go != null) Destroy(go);
                return;
            }
            go.transform.SetParent(transform, false);
            LayerUtils.SetLayer(go, gameObject.layer);
            var shown = def != null ? def.Clone() : null;
            if (shown != null)
            {
                if (shown.IsMinion())
                {
                    shown.SetTag(GAME_TAG.ATK, m_model.Attack);
                    shown.SetTag(GAME_TAG.HEALTH, m_model.Health);
                }
                if (m_useTagOverrides)
                {
                    foreach (var tag in m_model.GameTagOverrides)
                    {
                        shown.SetTag(tag.GameTag, tag.Value);
                    }
                }
            }
            actor.SetEntityDef(shown);
            actor.UpdateAllComponents(true);
            if (actor.m_manaObject != null) actor.m_manaObject.SetActive(!m_hideManaGem);
            m_actor = actor;
        }
    }
}

/// <summary>A trinket's look in a slot (on the stats page it stands open); with no renderer
/// there is no look to change.</summary>
public partial class BaconTrinketWidget : MonoBehaviour
{
    public void SetIsStatsPageTrinket(bool isStatsPageTrinket)
    {
    }
}

/// <summary>A card that comes back to where it was recorded whenever it is shown.</summary>
public partial class TokyoDriftOnActivate : MonoBehaviour
{
    private Vector3 m_originalLocalPosition;

    /// <summary>Where the card comes back to: where it stands now.</summary>
    public void RecordPosition()
    {
        m_originalLocalPosition = transform.localPosition;
    }

    private void OnEnable()
    {
        transform.localPosition = m_originalLocalPosition;
    }
}
