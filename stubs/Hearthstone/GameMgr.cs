// Stand-in for the Hearthstone client's GameMgr, written for this project: finding a game and
// following it. FindGame sends the search to matchmaking (Network.FindGame); matchmaking's
// answer (GameServerFound, which the host calls for Battle.net) moves the find-game state
// through the queue to SERVER_GAME_CONNECTING, which joins the game server and moves the scene
// to GAMEPLAY. Entering GAMEPLAY makes the game (GameState and the Gameplay objects); leaving it
// drops them. Each state change is told to the find-game listeners.
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.CompilerServices;
using PegasusGame;
using PegasusShared;
using UnityEngine;

public enum FindGameState
{
    INVALID,
    CLIENT_STARTED,
    CLIENT_CANCELED,
    CLIENT_ERROR,
    BNET_QUEUE_ENTERED,
    SERVER_GAME_CONNECTING,
    SERVER_GAME_STARTED,
    SERVER_GAME_CANCELED,
}

public class FindGameEventData
{
    public FindGameState m_state;
    public GameServerInfo m_gameServer;
}

public partial class GameMgr
{
    /// <summary>A find-game listener; returning true unregisters it.</summary>
    public delegate bool FindGameCallback(FindGameEventData eventData, object userData);

    private class FindGameListener
    {
        public FindGameCallback Callback;
        public object UserData;
    }

    /// <summary>The client's scenario data: the missions that are Battlegrounds games.</summary>
    private static readonly HashSet<int> BattlegroundsMissions = new HashSet<int> { 3459 };

    private static GameMgr s_instance;

    private readonly List<FindGameListener> m_findGameListeners = new List<FindGameListener>();
    private FindGameState m_findGameState = FindGameState.INVALID;
    private GameType m_nextGameType = GameType.GT_UNKNOWN;
    private int m_nextMissionId;
    private bool m_nextSpectator;
    private SceneMgr.Mode m_preGameMode = SceneMgr.Mode.HUB;

    private GameType m_gameType = GameType.GT_UNKNOWN;
    private int m_missionId;
    private bool m_spectator;
    private GameServerInfo m_gameServerInfo;
    private GameSetup m_gameSetup;
    private GameObject m_gameplay;
    private bool m_gameEnding;
    private bool m_sceneHooked;

    public static GameMgr Get()
    {
        if (s_instance == null) s_instance = new GameMgr();
        s_instance.HookScene();
        return s_instance;
    }

    private void HookScene()
    {
        if (m_sceneHooked || SceneMgr.Get() == null) return;
        SceneMgr.Get().ModeEntered += OnModeEntered;
        m_sceneHooked = true;
    }

    // Finding a game

    public void RegisterFindGameEvent(FindGameCallback callback, object userData = null)
    {
        foreach (var listener in m_findGameListeners)
            if (listener.Callback == callback && listener.UserData == userData) return;
        m_findGameListeners.Add(new FindGameListener { Callback = callback, UserData = userData });
    }

    public bool IsFindingGame()
    {
        switch (m_findGameState)
        {
            case FindGameState.CLIENT_STARTED:
            case FindGameState.BNET_QUEUE_ENTERED:
            case FindGameState.SERVER_GAME_CONNECTING:
                return true;
            default:
                return false;
        }
    }

    public int GetNextMissionId() => m_nextMissionId;

    /// <summary>Asks matchmaking for a game of this type and mission.</summary>
    public bool FindGame(GameType type, FormatType formatType, int missionId, int brawlLibraryItemId, long deckId,
        string aiDeck, int? seasonId, bool restoreSavedGameState, byte[] snapshot, int? lettuceMapNodeId,
        long lettuceTeamId, GameType progFilterOverride, int partyMemberCount)
    {
        if (IsFindingGame()) return false;
        m_nextGameType = type;
        m_nextMissionId = missionId;
        m_preGameMode = SceneMgr.Get()?.GetMode() ?? SceneMgr.Mode.HUB;
        ChangeFindGameState(FindGameState.CLIENT_STARTED, null);
        Network.Get()?.FindGame(type, formatType, missionId, deckId, aiDeck, restoreSavedGameState);
        return true;
    }

    /// <summary>Matchmaking's answer (for the host, in Battle.net's place): the queue is entered
    /// and the game server given is joined. A spectator server makes a spectator game.</summary>
    public void GameServerFound(GameServerInfo info)
    {
        if (!IsFindingGame())
        {
            m_preGameMode = SceneMgr.Get()?.GetMode() ?? SceneMgr.Mode.HUB;
            ChangeFindGameState(FindGameState.CLIENT_STARTED, null);
        }
        if (info.SpectatorMode) m_nextSpectator = true;
        if (info.Mission != 0) m_nextMissionId = info.Mission;
        ChangeFindGameState(FindGameState.BNET_QUEUE_ENTERED, null);
        ChangeFindGameState(FindGameState.SERVER_GAME_CONNECTING, info);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChangeFindGameState(FindGameState state, GameServerInfo serverInfo)
    {
        m_findGameState = state;
        FireFindGameEvent(new FindGameEventData { m_state = state, m_gameServer = serverInfo });
        switch (state)
        {
            case FindGameState.SERVER_GAME_CONNECTING:
                ConnectToGameServer(serverInfo);
                break;
            case FindGameState.CLIENT_CANCELED:
            case FindGameState.CLIENT_ERROR:
            case FindGameState.SERVER_GAME_CANCELED:
                m_nextSpectator = false;
                break;
        }
    }

    private void FireFindGameEvent(FindGameEventData eventData)
    {
        foreach (var listener in m_findGameListeners.ToArray())
        {
            if (listener.Callback(eventData, listener.UserData)) m_findGameListeners.Remove(listener);
        }
    }

    /// <summary>Joins the game server; once joined, the client's network telemetry starts for
    /// it and the scene moves to the game.</summary>
    private void ConnectToGameServer(GameServerInfo info)
    {
        m_gameType = m_nextGameType;
        m_missionId = info.Mission != 0 ? info.Mission : m_nextMissionId;
        m_spectator = m_nextSpectator;
        m_nextSpectator = false;
        m_gameServerInfo = info;
        m_gameSetup = null;
        var network = Network.Get();
        network.GotoGameServer(info, false);
        if (!network.IsConnectedToGameServer())
        {
            m_spectator = false;
            ChangeFindGameState(FindGameState.SERVER_GAME_CANCELED, info);
            return;
        }
        SendJoinTelemetry(info);
        SceneMgr.Get().SetNextMode(SceneMgr.Mode.GAMEPLAY);
    }

    private static void SendJoinTelemetry(GameServerInfo info)
    {
        HearthstoneTelemetry.TelemetryManager.Client().EnqueueMessage(new HearthstoneTelemetry.ConnectToGameServer
        {
            Address = info.Address,
            Port = info.Port,
            GameHandle = info.GameHandle,
            Spectator = info.SpectatorMode,
            Mission = info.Mission,
        });
        HearthstoneTelemetry.TelemetryManager.NetworkComponent().OnSendNetworkTelemetryEvents(
            TelemetryManagerComponentNetwork.NetworkTelemetryEvent.ENABLE, EndPointOf(info));
    }

    private static IPEndPoint EndPointOf(GameServerInfo info)
    {
        if (!IPAddress.TryParse(info.Address, out var address))
        {
            try
            {
                var addresses = Dns.GetHostAddresses(info.Address);
                address = addresses.Length > 0 ? addresses[0] : null;
            }
            catch (Exception) { address = null; }
        }
        return address == null ? null : new IPEndPoint(address, (int)info.Port);
    }

    // The game

    public bool IsSpectator() => m_spectator;

    public bool IsBattlegrounds()
        => m_gameType.ToString().StartsWith("GT_BATTLEGROUNDS") || BattlegroundsMissions.Contains(m_missionId);

    public GameSetup GetGameSetup() => m_gameSetup;

    /// <summary>Where a played game goes back to: the scene it was looked for from.</summary>
    public SceneMgr.Mode GetPostGameSceneMode() => m_preGameMode == SceneMgr.Mode.GAMEPLAY ? SceneMgr.Mode.HUB : m_preGameMode;

    /// <summary>Where a spectated game goes back to.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SceneMgr.Mode GetSpectatorPostGameSceneMode() => SceneMgr.Mode.HUB;

    /// <summary>The game server connection is gone (the game is over, or the player left): the
    /// client leaves the game, if one is on, for its post-game scene.</summary>
    public void OnGameServerDisconnected()
    {
        if (m_gameEnding || m_gameplay == null) return;
        m_gameEnding = true;
        HearthstoneTelemetry.TelemetryManager.NetworkComponent().OnSendNetworkTelemetryEvents(
            TelemetryManagerComponentNetwork.NetworkTelemetryEvent.DISABLE, m_gameServerInfo == null ? null : EndPointOf(m_gameServerInfo));
        SceneMgr.Get().SetNextMode(m_spectator ? GetSpectatorPostGameSceneMode() : GetPostGameSceneMode());
    }

    private void OnModeEntered(SceneMgr.Mode mode)
    {
        if (mode == SceneMgr.Mode.GAMEPLAY)
        {
            if (m_gameplay != null) return;
            m_gameEnding = false;
            GameState.Initialize();
            m_gameplay = Gameplay.Create();
            if (m_findGameState == FindGameState.SERVER_GAME_CONNECTING)
                ChangeFindGameState(FindGameState.SERVER_GAME_STARTED, m_gameServerInfo);
            return;
        }
        if (m_gameplay == null && GameState.Get() == null) return;
        // The game is over: its objects and state go, and the next game starts afresh.
        if (m_gameplay != null) UnityEngine.Object.Destroy(m_gameplay);
        m_gameplay = null;
        GameState.Shutdown();
        m_spectator = false;
        m_gameEnding = false;
        m_findGameState = FindGameState.INVALID;
    }
}
