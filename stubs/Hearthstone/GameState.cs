// Stand-in for the Hearthstone client's GameState, written for this project: the game being
// played, made when the scene enters GAMEPLAY (GameMgr) and dropped when it leaves. It holds
// the entities and players (which side is friendly), the power processor, the reset that is
// pending and its phase, the choices, the turn-timer updates and the spells that block the
// server. Power history comes in through OnPowerHistory; the timer through OnTurnTimerUpdate.
// Each frame (Update, from Gameplay) the time the client has been stuck on its spells is counted
// and a client stuck too long reconnects, else the power queue moves on.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameState
{
    public enum ResetGamePhase
    {
        NONE,
        REGISTERING_RESET,
        RESETTING,
        PRE_SEND_START,
        COMPLETE,
    }

    private static GameState s_instance;

    private readonly PowerProcessor m_powerProcessor = new PowerProcessor();
    private readonly Dictionary<int, Entity> m_entityMap = new Dictionary<int, Entity>();
    private readonly Dictionary<int, Player> m_playerMap = new Dictionary<int, Player>();
    private GameEntity m_gameEntity;

    private Network.HistResetGame m_realTimeResetGame;
    private ResetGamePhase m_resetGamePhase = ResetGamePhase.NONE;

    private readonly Dictionary<int, Network.EntityChoices> m_choicesMap = new Dictionary<int, Network.EntityChoices>();
    private readonly List<Network.EntityChoices> m_queuedChoices = new List<Network.EntityChoices>();
    private readonly List<Entity> m_chosenEntities = new List<Entity>();

    private float m_reconnectIfStuckTimer;
    private readonly List<Spell> m_serverBlockingSpells = new List<Spell>();
    private readonly List<SpellController> m_serverBlockingSpellControllers = new List<SpellController>();

    /// <summary>Timer updates for turns not begun yet, by turn.</summary>
    private readonly Dictionary<int, TurnTimerUpdate> m_turnTimerUpdates = new Dictionary<int, TurnTimerUpdate>();

    public static GameState Get() => s_instance;

    public static GameState Initialize()
    {
        s_instance = new GameState();
        return s_instance;
    }

    public static void Shutdown()
    {
        if (s_instance == null) return;
        s_instance.m_gameEntity?.OnDecommissionGame();
        s_instance.m_powerProcessor.Clear();
        s_instance = null;
    }

    public PowerProcessor GetPowerProcessor() => m_powerProcessor;

    public GameEntity GetGameEntity() => m_gameEntity;

    public Entity GetEntity(int id) => m_entityMap.TryGetValue(id, out var entity) ? entity : null;

    public Player GetPlayer(int playerId) => m_playerMap.TryGetValue(playerId, out var player) ? player : null;

    public Player GetPlayerBySide(Player.Side side) => m_playerMap.Values.FirstOrDefault(p => p.GetSide() == side);

    public Player GetFriendlySidePlayer() => GetPlayerBySide(Player.Side.FRIENDLY);

    public Player GetOpposingSidePlayer() => GetPlayerBySide(Player.Side.OPPOSING);

    public Player GetCurrentPlayer() => m_playerMap.Values.FirstOrDefault(p => p.IsCurrentPlayer());

    public bool IsLocalSidePlayerTurn() => GetCurrentPlayer()?.IsFriendlySide() ?? false;

    public int GetTurn() => m_gameEntity?.GetTag(GAME_TAG.TURN) ?? 0;

    public bool IsPastBeginPhase() => (m_gameEntity?.GetTag(GAME_TAG.STEP) ?? 0) >= (int)TAG_STEP.MAIN_BEGIN;

    public bool IsMulliganManagerActive() => m_gameEntity?.GetTag(GAME_TAG.STEP) == (int)TAG_STEP.BEGIN_MULLIGAN;

    public bool HasPowersToProcess() => m_powerProcessor.HasTaskLists();

    public void Update()
    {
        if (m_serverBlockingSpells.Count == 0 && m_serverBlockingSpellControllers.Count == 0) m_reconnectIfStuckTimer = 0f;
        else m_reconnectIfStuckTimer += Time.unscaledDeltaTime;
        if (ReconnectIfStuck()) return;
        m_powerProcessor.ProcessPowerQueue();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanProcessPowerQueue()
    {
        return m_gameEntity != null;
    }

    // Power history

    /// <summary>Newly arrived power history from the game server.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPowerHistory(List<Network.PowerHistory> powerList)
    {
        m_powerProcessor.OnPowerHistory(powerList);
    }

    /// <summary>A packet that the game handles as it arrives, before its task plays.</summary>
    public void OnRealTimePower(Network.PowerHistory power)
    {
        switch (power)
        {
            case Network.HistCreateGame createGame:
                OnRealTimeCreateGame(createGame);
                break;
            case Network.HistResetGame resetGame:
                OnResetGame(resetGame);
                break;
            case Network.HistFullEntity fullEntity:
                OnRealTimeFullEntity(fullEntity);
                break;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRealTimeCreateGame(Network.HistCreateGame createGame)
    {
        CreateGame(createGame);
    }

    /// <summary>Makes the game entity and the players; the friendly side is the watched
    /// player in a spectator game, the client's own account otherwise.</summary>
    private void CreateGame(Network.HistCreateGame createGame)
    {
        bool newGame = m_gameEntity == null;
        if (newGame)
        {
            m_gameEntity = GameMgr.Get().IsBattlegrounds() ? new TB_BaconShop() : new GameEntity();
            if (createGame.Game != null) m_gameEntity.InitEntity(createGame.Game);
            m_entityMap[m_gameEntity.GetEntityId()] = m_gameEntity;
        }
        var ours = GameMgr.Get().IsSpectator()
            ? SpectatorManager.Get().GetSpectateeFriendlySide()
            : BattleNet.GetMyGameAccountId();
        foreach (var data in createGame.Players)
        {
            var player = GetPlayer(data.ID);
            if (player == null)
            {
                player = new Player();
                if (data.Player != null) player.InitEntity(data.Player);
                if (player.GetPlayerId() == 0) player.SetTag(GAME_TAG.PLAYER_ID, data.ID);
                m_playerMap[data.ID] = player;
                m_entityMap[player.GetEntityId()] = player;
            }
            bool friendly = !ReferenceEquals(ours, null) && data.GameAccountId == ours;
            player.SetSide(friendly ? Player.Side.FRIENDLY : Player.Side.OPPOSING);
        }
        System.Console.WriteLine("game: " + string.Join(", ", createGame.Players.Select(d => $"p{d.ID} {GetPlayer(d.ID).GetSide()}")));
        if (newGame) m_gameEntity.OnCreateGame();
    }

    private void OnRealTimeFullEntity(Network.HistFullEntity fullEntity)
    {
        var netEntity = fullEntity.Entity;
        if (netEntity == null) return;
        // A snapshot gives an entity the game has already: its tags are set again, quietly.
        if (m_entityMap.TryGetValue(netEntity.ID, out var known))
        {
            known.InitEntity(netEntity);
            return;
        }
        var entity = new Entity();
        entity.InitEntity(netEntity);
        m_entityMap[netEntity.ID] = entity;
        // Each Battlegrounds hero with a place has its tile on the leaderboard.
        if (m_gameEntity is TB_BaconShop && entity.GetCardType() == TAG_CARDTYPE.HERO
            && entity.GetRealTimePlayerLeaderboardPlace() > 0)
            PlayerLeaderboardManager.Get()?.CreatePlayerTile(entity);
    }

    /// <summary>A task as it plays: its packet changes the game.</summary>
    public void ApplyPower(Network.PowerHistory power)
    {
        switch (power)
        {
            case Network.HistTagChange change:
                ApplyTagChange(change);
                break;
            case Network.HistShowEntity show:
                var shown = GetEntity(show.Entity.ID);
                if (shown == null) break;
                shown.SetCardId(show.Entity.CardID);
                foreach (var tag in show.Entity.Tags) shown.SetTag(tag.Name, tag.Value);
                break;
            case Network.HistResetGame reset:
                PlayResetGame(reset);
                break;
        }
    }

    private void ApplyTagChange(Network.HistTagChange change)
    {
        var entity = GetEntity(change.Entity);
        if (entity == null) return;
        int previous = entity.GetTag(change.Tag);
        entity.SetTag(change.Tag, change.Value);
        if (previous == change.Value) return;
        var tag = (GAME_TAG)change.Tag;
        if (entity == m_gameEntity && tag == GAME_TAG.TURN) OnTurnChanged_TurnTimer(previous, change.Value);
        if (tag == GAME_TAG.CURRENT_PLAYER && change.Value == 1 && entity is Player player && player.IsFriendlySide())
            TurnStartManager.Get()?.BeginListeningForTurnEvents();
        if (tag == GAME_TAG.PLAYER_LEADERBOARD_PLACE) PlayerLeaderboardManager.Get()?.UpdateLayout(true);
    }

    // Resets

    /// <summary>A reset as it arrives: it is registered and waits for its task list to play.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnResetGame(Network.HistResetGame resetGame)
    {
        m_realTimeResetGame = resetGame;
        SetGameResetState(ResetGamePhase.REGISTERING_RESET);
    }

    /// <summary>The reset's task plays: the snapshot's game replaces the one shown (made anew,
    /// unless the reset comes from a rewind), then the start is sent and the reset is complete.</summary>
    private void PlayResetGame(Network.HistResetGame reset)
    {
        SetGameResetState(ResetGamePhase.RESETTING);
        if (!m_powerProcessor.IsResetSourceRewind())
        {
            // The turn's ceremony on screen goes with the old game.
            TurnStartManager.Get()?.StopAllCoroutines();
            m_gameEntity?.OnDecommissionGame();
            m_gameEntity = null;
        }
        if (reset.CreateGame != null) CreateGame(reset.CreateGame);
        m_turnTimerUpdates.Clear();
        SetGameResetState(ResetGamePhase.PRE_SEND_START);
        if (m_realTimeResetGame == reset) m_realTimeResetGame = null;
        SetGameResetState(ResetGamePhase.COMPLETE);
        m_powerProcessor.FlushDelayedRealTimeTasks();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetGameResetState(ResetGamePhase resetGamePhase)
    {
        m_resetGamePhase = resetGamePhase;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsResetGamePending() => m_realTimeResetGame != null;

    public void SetResetGameToNull()
    {
        m_realTimeResetGame = null;
    }

    // The turn timer

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTurnTimerUpdate(Network.TurnTimerInfo info)
    {
        float endTimestamp = Time.realtimeSinceStartup + info.Seconds;
        if (IsMulliganManagerActive())
        {
            Gameplay.Get()?.GetMulliganTimer()?.SetEndTime(endTimestamp);
            return;
        }
        var update = new TurnTimerUpdate(info.Seconds, endTimestamp, info.Show);
        // An update for a turn that has not begun waits for it.
        if (info.Turn > GetTurn())
        {
            m_turnTimerUpdates[info.Turn] = update;
            return;
        }
        TurnTimer.Get()?.OnTurnTimerUpdate(update);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnTurnChanged_TurnTimer(int oldTurn, int newTurn)
    {
        if (!m_turnTimerUpdates.TryGetValue(newTurn, out var update)) return;
        m_turnTimerUpdates.Remove(newTurn);
        update.SecondsRemaining = Mathf.Max(0f, update.EndTimestamp - Time.realtimeSinceStartup);
        TurnTimer.Get()?.OnTurnTimerUpdate(update);
    }

    // Spells that keep the client from answering the server

    public void AddServerBlockingSpellController(SpellController controller)
    {
        if (controller != null && !m_serverBlockingSpellControllers.Contains(controller)) m_serverBlockingSpellControllers.Add(controller);
    }

    public void RemoveServerBlockingSpellController(SpellController controller)
    {
        m_serverBlockingSpellControllers.Remove(controller);
    }

    private string BuildServerBlockingCausesString()
    {
        var causes = m_serverBlockingSpells.Where(s => s != null).Select(s => "spell " + s.name)
            .Concat(m_serverBlockingSpellControllers.Where(c => c != null).Select(c => "controller " + c.GetType().Name));
        return string.Join(", ", causes);
    }

    /// <summary>Once spells have kept the client from answering for longer than the game setup's
    /// limit, the client reconnects to its game server. True when it reconnected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool ReconnectIfStuck()
    {
        uint limit = GameMgr.Get()?.GetGameSetup()?.DisconnectWhenStuckSeconds ?? 0;
        if (limit == 0 || m_reconnectIfStuckTimer < limit) return false;
        System.Console.Error.WriteLine("GameState: stuck for " + m_reconnectIfStuckTimer + " s on " + BuildServerBlockingCausesString() + "; reconnecting");
        m_reconnectIfStuckTimer = 0f;
        var network = Network.Get();
        var info = network?.GetLastGameServerJoined();
        if (info == null) return false;
        network.GotoGameServer(info, true);
        return true;
    }
}

/// <summary>A turn timer update as the game keeps it: the seconds left when it came and when
/// they run out.</summary>
public class TurnTimerUpdate
{
    public float SecondsRemaining;
    public float EndTimestamp;
    public bool Show;

    public TurnTimerUpdate(float secondsRemaining, float endTimestamp, bool show)
    {
        SecondsRemaining = secondsRemaining;
        EndTimestamp = endTimestamp;
        Show = show;
    }
}
