// Stand-in for the Hearthstone client's entities (Entity, Player, GameEntity and the
// Battlegrounds game entity TB_BaconShop), written for this project. An entity is its id, its
// card and its tags. The tags change as the power history's tasks play; the "real-time" values
// change as soon as the packets arrive, before anything is shown, as the leaderboard reads them.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class Entity
{
    private readonly Dictionary<int, int> m_tags = new Dictionary<int, int>();
    private readonly Dictionary<int, int> m_realTimeTags = new Dictionary<int, int>();
    private int m_entityId;
    private string m_cardId = "";

    public int GetEntityId() => m_entityId;

    public string GetCardId() => m_cardId;

    public void SetCardId(string cardId)
    {
        m_cardId = cardId ?? "";
    }

    /// <summary>Takes the server's description of the entity: id, card and every tag, both shown
    /// and real-time.</summary>
    public void InitEntity(Network.Entity netEntity)
    {
        m_entityId = netEntity.ID;
        SetCardId(netEntity.CardID);
        m_tags[(int)GAME_TAG.ENTITY_ID] = netEntity.ID;
        m_realTimeTags[(int)GAME_TAG.ENTITY_ID] = netEntity.ID;
        foreach (var tag in netEntity.Tags)
        {
            m_tags[tag.Name] = tag.Value;
            m_realTimeTags[tag.Name] = tag.Value;
        }
    }

    public int GetTag(GAME_TAG tag) => m_tags.TryGetValue((int)tag, out var value) ? value : 0;

    public int GetTag(int tag) => GetTag((GAME_TAG)tag);

    public void SetTag(GAME_TAG tag, int value)
    {
        int previous = GetTag(tag);
        m_tags[(int)tag] = value;
        if (previous != value) OnTagChanged(tag, previous, value);
    }

    public void SetTag(int tag, int value) => SetTag((GAME_TAG)tag, value);

    protected virtual void OnTagChanged(GAME_TAG tag, int previous, int value) { }

    /// <summary>A tag change as it arrives, before its task plays.</summary>
    public void OnRealTimeTagChanged(Network.HistTagChange change)
    {
        m_realTimeTags[change.Tag] = change.Value;
    }

    public int GetRealTimeTag(GAME_TAG tag) => m_realTimeTags.TryGetValue((int)tag, out var value) ? value : 0;

    public int GetRealTimePlayerLeaderboardPlace() => GetRealTimeTag(GAME_TAG.PLAYER_LEADERBOARD_PLACE);

    public int GetRealTimeRemainingHP()
        => GetRealTimeTag(GAME_TAG.HEALTH) + GetRealTimeTag(GAME_TAG.ARMOR) - GetRealTimeTag(GAME_TAG.DAMAGE);

    public TAG_CARDTYPE GetCardType() => (TAG_CARDTYPE)GetTag(GAME_TAG.CARDTYPE);

    public int GetControllerId() => GetTag(GAME_TAG.CONTROLLER);

    public Player GetController() => GameState.Get()?.GetPlayer(GetControllerId());

    public bool IsControlledByFriendlySidePlayer() => GetController()?.IsFriendlySide() ?? false;

    public EntityDef GetEntityDef() => string.IsNullOrEmpty(m_cardId) ? null : DefLoader.Get()?.GetEntityDef(m_cardId);

    /// <summary>The card's name, or its id when the card data has none.</summary>
    public string GetName() => GetEntityDef()?.GetName() ?? m_cardId;

    public override string ToString() => $"[id={m_entityId} cardId={m_cardId} type={GetCardType()}]";
}

public partial class Player : Entity
{
    public enum Side { NEUTRAL, FRIENDLY, OPPOSING }

    private Side m_side = Side.NEUTRAL;

    public int GetPlayerId() => GetTag(GAME_TAG.PLAYER_ID);

    public Side GetSide() => m_side;

    public void SetSide(Side side)
    {
        m_side = side;
    }

    public bool IsFriendlySide() => m_side == Side.FRIENDLY;

    public bool IsCurrentPlayer() => GetTag(GAME_TAG.CURRENT_PLAYER) == 1;

    public Entity GetHero()
    {
        int heroId = GetTag(GAME_TAG.HERO_ENTITY);
        return heroId == 0 ? null : GameState.Get()?.GetEntity(heroId);
    }
}

/// <summary>The game's own entity: the game's step, turn and mode-wide tags.</summary>
public partial class GameEntity : Entity
{
    /// <summary>The game has been created: its players exist.</summary>
    public virtual void OnCreateGame() { }

    /// <summary>The game is over and its scene is going away.</summary>
    public virtual void OnDecommissionGame() { }
}

/// <summary>The Battlegrounds game entity: the shop and combat phases, and the tier counter.</summary>
public partial class TB_BaconShop : GameEntity
{
    public const int PhaseShop = 1;
    public const int PhaseCombat = 2;

    /// <summary>The game tag that reads 1 while a combat is shown.</summary>
    private const GAME_TAG CombatTag = (GAME_TAG)1522;

    private int m_gamePhase = PhaseShop;
    private Notification m_techLevelCounter;
    private int m_shownTechLevel = -1;

    public bool IsBattlePhase() => m_gamePhase == PhaseCombat;

    protected override void OnTagChanged(GAME_TAG tag, int previous, int value)
    {
        if (tag == CombatTag) m_gamePhase = value == 1 ? PhaseCombat : PhaseShop;
    }

    public override void OnCreateGame()
    {
        // The tier counter is the friendly player's tavern tier, kept up to date every frame.
        var gameplay = Gameplay.Get();
        if (gameplay == null) return;
        var counter = new GameObject("TechLevelCounter");
        counter.transform.SetParent(gameplay.transform, false);
        m_techLevelCounter = counter.AddComponent<Notification>();
        gameplay.StartCoroutine(KeepTechLevelUpToDateCoroutine());
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void OnDecommissionGame()
    {
        base.OnDecommissionGame();
    }

    private IEnumerator KeepTechLevelUpToDateCoroutine()
    {
        while (true)
        {
            int tier = GameState.Get()?.GetFriendlySidePlayer()?.GetTag(GAME_TAG.PLAYER_TECH_LEVEL) ?? 0;
            if (tier != m_shownTechLevel)
            {
                m_shownTechLevel = tier;
                m_techLevelCounter.gameObject.SetActive(tier > 0);
            }
            yield return null;
        }
    }
}
