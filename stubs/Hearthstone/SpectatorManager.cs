// Stand-in for the Hearthstone client's SpectatorManager, written for this project: in a
// spectator game, whose side is shown as the friendly one (the spectatee), and leaving
// spectator mode (the game server connection is closed and the game ends at once, as any other
// game whose connection is gone).
public partial class SpectatorManager
{
    private static SpectatorManager s_instance;

    private BnetGameAccountId m_spectateeFriendlySide;

    public static SpectatorManager Get()
    {
        if (s_instance == null) s_instance = new SpectatorManager();
        return s_instance;
    }

    public BnetGameAccountId GetSpectateeFriendlySide() => m_spectateeFriendlySide;

    public bool IsInSpectatorMode() => GameMgr.Get().IsSpectator() && (Network.Get()?.IsConnectedToGameServer() ?? false);

    public void LeaveSpectatorMode()
    {
        if (!IsInSpectatorMode()) return;
        Network.Get().DisconnectFromGameServer(Network.DisconnectReason.CLIENT_QUIT);
    }
}
