// Stand-in for the Hearthstone client's card definitions and card art (DefLoader, EntityDef,
// ActorNames, CardBackManager, GameUtils' card-id lookup), written for this project. The card
// database holds the definitions that the host gives it (AddEntityDef); a card it does not
// hold has no definition, as an unknown id has none in the client. Actors are the card prefabs
// that ClientAssets builds.
using System.Collections.Generic;
using UnityEngine;

public partial class EntityDef
{
    private readonly string m_cardId;
    private readonly int m_dbId;
    private string m_name;
    private string m_cardTextInHand;
    private TAG_CARDTYPE m_cardType;
    private bool m_isBattlegroundTrinket;
    private readonly Dictionary<GAME_TAG, int> m_tags = new Dictionary<GAME_TAG, int>();

    public EntityDef(string cardId, int dbId, string name, TAG_CARDTYPE cardType, string cardTextInHand = "", bool battlegroundTrinket = false)
    {
        m_cardId = cardId;
        m_dbId = dbId;
        m_name = name;
        m_cardType = cardType;
        m_cardTextInHand = cardTextInHand ?? "";
        m_isBattlegroundTrinket = battlegroundTrinket;
    }

    public string GetCardId() => m_cardId;

    public int GetDbId() => m_dbId;

    public string GetName() => m_name;

    public string GetCardTextInHand() => m_cardTextInHand;

    public TAG_CARDTYPE GetCardType() => m_cardType;

    public bool IsMinion() => m_cardType == TAG_CARDTYPE.MINION;

    public bool IsBattlegroundTrinket() => m_isBattlegroundTrinket;

    public int GetTag(GAME_TAG tag) => m_tags.TryGetValue(tag, out var value) ? value : 0;

    public void SetTag(GAME_TAG tag, int value)
    {
        m_tags[tag] = value;
    }

    /// <summary>A copy with its own tags.</summary>
    public EntityDef Clone()
    {
        var copy = new EntityDef(m_cardId, m_dbId, m_name, m_cardType, m_cardTextInHand, m_isBattlegroundTrinket);
        foreach (var pair in m_tags)
        {
            copy.m_tags[pair.Key] = pair.Value;
        }
        return copy;
    }
}

public partial class DefLoader
{
    private static DefLoader s_instance;
    private readonly Dictionary<string, EntityDef> m_defs = new Dictionary<string, EntityDef>();
    private readonly Dictionary<int, string> m_cardIdsByDbId = new Dictionary<int, string>();

    public static DefLoader Get() => s_instance ?? (s_instance = new DefLoader());

    /// <summary>The card's definition, or null for a card the database does not hold.</summary>
    public EntityDef GetEntityDef(string cardId)
    {
        if (string.IsNullOrEmpty(cardId)) return null;
        return m_defs.TryGetValue(cardId, out var def) ? def : null;
    }

    public EntityDef GetEntityDef(int dbId)
    {
        return m_cardIdsByDbId.TryGetValue(dbId, out var cardId) ? GetEntityDef(cardId) : null;
    }

    /// <summary>The host's side: a card the database holds from now on.</summary>
    public void AddEntityDef(EntityDef def)
    {
        if (def == null || string.IsNullOrEmpty(def.GetCardId())) return;
        m_defs[def.GetCardId()] = def;
        if (def.GetDbId() > 0) m_cardIdsByDbId[def.GetDbId()] = def.GetCardId();
    }
}

public static partial class GameUtils
{
    /// <summary>The card id of a database id; null when the database does not hold it.</summary>
    public static string TranslateDbIdToCardId(int dbId, bool showWarning = false)
    {
        var def = DefLoader.Get().GetEntityDef(dbId);
        if (def == null && showWarning) System.Console.Error.WriteLine("GameUtils: no card with database id " + dbId);
        return def?.GetCardId();
    }
}

/// <summary>Which card prefab shows a card where.</summary>
public static class ActorNames
{
    public static string GetHandActor(EntityDef def, TAG_PREMIUM premium = TAG_PREMIUM.NORMAL)
    {
        var type = def != null ? def.GetCardType() : TAG_CARDTYPE.INVALID;
        string name;
        switch (type)
        {
            case TAG_CARDTYPE.MINION: name = ClientAssets.CardHandAlly; break;
            case TAG_CARDTYPE.HERO: name = ClientAssets.CardHandHero; break;
            case TAG_CARDTYPE.HERO_POWER: name = ClientAssets.CardHandHeroPower; break;
            case TAG_CARDTYPE.WEAPON: name = ClientAssets.CardHandWeapon; break;
            default: name = ClientAssets.CardHandAbility; break;
        }
        return premium == TAG_PREMIUM.NORMAL ? name : ClientAssets.Premium(name);
    }
}

/// <summary>The card backs: a card's face-down actor with a back's art.</summary>
public partial class CardBackManager
{
    public class LoadCardBackData
    {
        public int m_CardBackIndex;
        public GameObject m_GameObject;
        public string m_Name;
    }

    private static CardBackManager s_instance;

    public static CardBackManager Get() => s_instance ?? (s_instance = new CardBackManager());

    /// <summary>A new face-down card of the actor asset, with the back of that index.</summary>
    public LoadCardBackData LoadCardBackByIndex(int cardBackIndex, bool unlit = false, string actorName = ClientAssets.CardHidden, bool shadowActive = false)
    {
        var go = AssetLoader().InstantiatePrefab(actorName);
        if (go == null) return null;
        return new LoadCardBackData { m_CardBackIndex = cardBackIndex, m_GameObject = go, m_Name = "CardBack" + cardBackIndex };
    }

    private static Blizzard.T5.AssetManager.AssetLoader AssetLoader() => Blizzard.T5.AssetManager.AssetLoader.Get();
}
