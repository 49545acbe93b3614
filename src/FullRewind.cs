namespace HsPuzzleBridge {
    using HarmonyLib;

    // In local games IsResetSourceRewind reports false; other games keep the
    // base game's answer.
    [HarmonyPatch(typeof(PowerProcessor), "IsResetSourceRewind")]
    internal static class FullRewind
    {
        /// <summary>
        /// Returning false skips the original method and hands back __result; true runs it
        /// unchanged.
        /// </summary>
        static bool Prefix(ref bool __result)
        {
            if (!ReplaySpeed.InLocalGame) return true;
            __result = false;
            return false;
        }
    }
}
