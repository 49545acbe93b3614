using HarmonyLib;

namespace HsPuzzleBridge;

/// <summary>
/// Joins the recorder to the client's game connection: each game-server join starts a session,
/// each packet sent or received is written with its direction.
/// </summary>
[HarmonyPatch(typeof(Network), nameof(Network.GotoGameServer))]
internal static class RecordGameServerJoin
{
    private static void Prefix(GameServerInfo info)
    {
        // The local replay server is known by the host and port it was given in the settings.
        var local = info.Address == Plugin.LocalServerHost.Value && info.Port == (uint)Plugin.LocalServerPort.Value;
        var meta = $"\"address\":{Json.Str(info.Address)},\"port\":{info.Port},\"gameHandle\":{info.GameHandle}," +
            $"\"clientHandle\":{info.ClientHandle},\"spectator\":{(info.SpectatorMode ? "true" : "false")}," +
            $"\"mission\":{info.Mission},\"local\":{(local ? "true" : "false")}";
        PacketRecorder.StartSession(meta, info.GameHandle, local, info.SpectatorMode);
    }
}

[HarmonyPatch(typeof(GameServerConnection), nameof(GameServerConnection.SendPacket))]
internal static class RecordSentPacket
{
    private static void Prefix(GameServerConnection __instance, PegasusPacket packet)
    {
        if (__instance.IsConnected) PacketRecorder.Packet("c2s", packet.Type, packet.Body, 0, packet.Size);
    }
}

[HarmonyPatch(typeof(GameServerConnection), nameof(GameServerConnection.OnPacketReceived))]
internal static class RecordReceivedPacket
{
    private static void Prefix(PegasusPacket packet) =>
        PacketRecorder.Packet("s2c", packet.Type, packet.Body, 0, packet.Size);
}
