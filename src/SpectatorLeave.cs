using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    // Replayed games run as spectator games. These make the leave button leave spectator mode, and send the
    // player back to Battlegrounds afterwards when the local server asks for it.

    [HarmonyPatch(typeof(GameMenu), "LeaveButtonPressed")]
    internal static class LeaveFromMenu
    {
        private static void Prefix()
        {
            // Only in a local spectator game; elsewhere the leave button keeps its own behaviour.
            if (ReplaySpeed.InLocalGame && GameMgr.Get().IsSpectator())
                SpectatorManager.Get().LeaveSpectatorMode();
        }
    }

    [HarmonyPatch(typeof(GameMgr), "GetSpectatorPostGameSceneMode")]
    internal static class BackToBattlegrounds
    {
        private static void Postfix(ref SceneMgr.Mode __result)
        {
            // The original choice of post-game scene is kept unless the local server asks for
            // Battlegrounds.
            if (LocalServer.ReturnsToBattlegrounds) __result = SceneMgr.Mode.BACON;
        }
    }
}
