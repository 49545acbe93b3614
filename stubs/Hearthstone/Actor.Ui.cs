// Stand-in for the Hearthstone client's Actor, the parts that show a card (written for this
// project): its art objects and texts, filled from the card's definition when its components
// are updated. What only the renderer or the game would use (premium, birth spell, unlit, the
// game entity ignored) is not kept: there is no renderer and no game behind the actor.
using UnityEngine;

public partial class Actor : MonoBehaviour
{
    public GameObject m_cardMesh;
    public GameObject m_manaObject;
    public GameObject m_tavernTierObject;
    public UberText m_costTextMesh;
    public UberText m_powersTextMesh;
    public UberText m_nameTextMesh;
    public UberText m_attackTextMesh;
    public UberText m_healthTextMesh;

    private EntityDef m_entityDef;

    public EntityDef GetEntityDef() => m_entityDef;

    public void SetEntityDef(EntityDef def)
    {
        m_entityDef = def;
    }

    public void SetPremium(TAG_PREMIUM premium)
    {
    }

    public void SetIgnoreGameEntity(bool ignore)
    {
    }

    public void ActivateSpellBirthState(SpellType spellType)
    {
    }

    public void ToggleCollider(bool enabled)
    {
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = enabled;
        }
    }

    public void ShowTavernTierSpell()
    {
        if (m_tavernTierObject != null) m_tavernTierObject.SetActive(true);
    }

    public void SetUnlit()
    {
    }

    /// <summary>The texts show the definition's name, cost, text, attack and health.</summary>
    public void UpdateAllComponents(bool updateTextures = true)
    {
        var def = m_entityDef;
        SetText(m_nameTextMesh, def != null ? def.GetName() : "");
        SetText(m_powersTextMesh, def != null ? def.GetCardTextInHand() : "");
        SetText(m_costTextMesh, def != null ? def.GetTag(GAME_TAG.COST).ToString() : "");
        var minion = def != null && def.IsMinion();
        SetText(m_attackTextMesh, minion ? def.GetTag(GAME_TAG.ATK).ToString() : "");
        SetText(m_healthTextMesh, minion ? def.GetTag(GAME_TAG.HEALTH).ToString() : "");
    }

    private static void SetText(UberText text, string value)
    {
        if (text == null) return;
        text.GameStringLookup = false;
        text.Text = value ?? "";
    }
}
