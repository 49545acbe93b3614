using HarmonyLib;
using PegasusShared;

namespace HsPuzzleBridge;

/// <summary>
/// Patches the client's search request itself, so any game mode that passes through FindGame can be
/// redirected from this one place.
/// </summary>
[HarmonyPatch(typeof(Network), "FindGame")]
internal static class InterceptFindGame
{
    // Prefix so nothing is transmitted to Battlenet.
    private static bool Prefix(GameType gameType, int scenarioId)
    {
        // TakeJoinRequest has already used up the request, so a non-Battlegrounds game queues
        // normally and does not keep the request waiting.
        if (!LocalServer.TakeJoinRequest()) return true;   // a normal search

        if (!gameType.ToString().StartsWith("GT_BATTLEGROUNDS"))
        {
            Plugin.Log.LogInfo($"Local mode: {gameType} is not Battlegrounds, queueing normally");
            // Taking the spent request again clears the local watch and join that it set, so this
            // game is not treated as a watch.
            LocalServer.TakeJoinRequest();
            return true;
        }

        Plugin.Log.LogInfo(
            $"Local mode: skipping Battle.net queue for {gameType} scenario {scenarioId}");
        // Started as a coroutine so the connect happens outside this patched call, on the next
        // frame.
        Plugin.Instance.StartCoroutine(LocalServer.ConnectNextFrame());
        return false;
    }
}
