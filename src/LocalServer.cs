using System.Collections;
using System.Reflection;
using Blizzard.GameService.SDK.Client.Integration;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge;

/// <summary>
/// Skips Hearthstone's matchmaking and connects straight to a local replay server.
/// </summary>
internal static class LocalServer
{
    /// <summary>
    /// _watchPending is a request not yet tied to a join, _watchActive means a local watch is
    /// running, _watchReturning holds from the end of a watch until gameplay is entered again, and
    /// _localJoin follows one join until it starts or fails.
    /// </summary>
    private static bool _watchPending, _watchActive, _watchReturning, _localJoin, _findGameHooked;

    public static bool Active => _watchActive;

    /// <summary>A local watch is on, or has ended and the client hasn't entered
    /// another game since.</summary>
    public static bool ReturnsToBattlegrounds => _watchActive || _watchReturning;

    public static void RequestWatch() => _watchPending = true;

    public static bool WatchRequestedOrOn => _watchPending || _watchActive;

    /// <summary>Takes a pending watch request for the join that is starting now;
    /// true if that join goes to the local server.</summary>
    internal static bool TakeJoinRequest()
    {
        // The request is used up here whether or not the join ends up local, so one request covers
        // exactly one join.
        var wanted = _watchPending;
        _watchPending = false;
        _watchActive = wanted;
        _watchReturning = false;
        _localJoin = wanted;
        return _localJoin;
    }

    /// <summary>Follows a local join through the client's find-game states: once it is
    /// canceled or fails, a connection still open to the local server is closed.</summary>
    private static bool OnFindGameEvent(FindGameEventData eventData, object userData)
    {
        // Returning false every time keeps this listener registered and lets the client's other
        // listeners see the event too.
        if (!_localJoin) return false;

        switch (eventData.m_state)
        {
            case FindGameState.CLIENT_CANCELED:
            case FindGameState.CLIENT_ERROR:
            case FindGameState.SERVER_GAME_CANCELED:
            {
                _localJoin = false;
                var network = Network.Get();
                if (network != null && network.IsConnectedToGameServer())
                {
                    Plugin.Log.LogInfo(
                        $"Local join {eventData.m_state}: closing the game-server connection");
                    // A local join that fails leaves nothing else that would close the socket to
                    // the replay server, so it is closed here.
                    network.DisconnectFromGameServer(default(Network.DisconnectReason));
                }
                break;
            }
            case FindGameState.SERVER_GAME_STARTED:
                _localJoin = false;
                break;
        }
        return false;
    }

    /// <summary>A watched game is over when the client has left gameplay, isn't looking
    /// for a game and has no game-server connection; the replay server is stopped then.</summary>
    public static void Update()
    {
        // GameMgr may not exist yet on the first frames, so registration is retried each frame
        // until it succeeds, and happens only once.
        if (!_findGameHooked && GameMgr.Get() != null)
        {
            GameMgr.Get().RegisterFindGameEvent(OnFindGameEvent);
            _findGameHooked = true;
        }

        var mode = SceneMgr.Get()?.GetMode();
        // In a game again: the earlier watch is spent.
        if (_watchReturning && mode == SceneMgr.Mode.GAMEPLAY && !_watchActive)
            _watchReturning = false;

        if (!_watchActive) return;

        var network = Network.Get();
        // All three conditions must hold together; checking only the scene would end the watch
        // during the loading gap before gameplay begins.
        if (mode != SceneMgr.Mode.GAMEPLAY && !GameMgr.Get().IsFindingGame() &&
            (network == null || !network.IsConnectedToGameServer()))
        {
            _watchActive = false;
            _watchReturning = true;
            // Read by other code to tell how recently a watch ended; the -1000 default makes "long
            // ago" true right from startup.
            WatchOverAt = Time.unscaledTime;
            Plugin.Log.LogInfo("Replay watch over");
            ReplayServerProcess.Stop("the replay is over");
        }
    }

    /// <summary>When the last watch ended.</summary>
    public static float WatchOverAt { get; private set; } = -1000f;

    /// <summary>
    /// Intercepts Battle.net's matchmaking-connection request and connects
    /// directly to the local server instead (Hearthstone's own reconnect path).
    /// </summary>
    public static IEnumerator ConnectNextFrame()
    {
        // Not in the middle of the request that triggered us.
        yield return null;

        var info = new GameServerInfo
        {
            Address = Plugin.LocalServerHost.Value,
            Port = (uint)Plugin.LocalServerPort.Value,
            GameHandle = (uint)Plugin.LocalGameHandle.Value,
            ClientHandle = 1,
            AuroraPassword = "local",            // anything non-empty: the
            Version = "local",                   // parser is deliberately lenient
            Mission = GameMgr.Get().GetNextMissionId(),
            SpectatorMode = true,
            SpectatorPassword = "replay"
        };

        // Has to run before the state change below, because that change starts the join straight
        // away.
        SpectatorJoin.PrepareJoin();
        Plugin.Log.LogInfo(
            $"Local mode: connecting to {info.Address}:{info.Port} (mission {info.Mission})");

        // The reflection lookup fails when the client's method signature changes; the watch is
        // then abandoned with an error instead of throwing.
        if (ChangeFindGameState == null)
        {
            Plugin.Log.LogError(
                "GameMgr.ChangeFindGameState(FindGameState, GameServerInfo) not found");
            yield break;
        }

        ChangeFindGameState.Invoke(GameMgr.Get(),
            new object[] { FindGameState.SERVER_GAME_CONNECTING, info });
    }

    private static readonly MethodInfo ChangeFindGameState = AccessTools.Method(
        typeof(GameMgr), "ChangeFindGameState",
        new[] { typeof(FindGameState), typeof(GameServerInfo) });
}
