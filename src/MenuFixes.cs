/*
 * Two Harmony patches on menu widgets. One repaints a selected Sort dropdown row white after the
 * client sets its text color. The other lets ReplaysUi.WheelStep decide whether the original
 * scroll step runs at all.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    // Highlight color for the selected Sort row
    [HarmonyPatch(typeof(DropdownMenuItem), "UpdateTextColor")]
    internal static class SortChosenWhite
    {
        private static void Postfix(DropdownMenuItem __instance)
        {
            if (__instance.m_selected != null && __instance.m_selected.activeInHierarchy && ReplaysUi.IsSortItem(__instance))
            {
                __instance.m_text.TextColor = Color.white;
            }
        }
    }

    // Proportional wheel steps
    [HarmonyPatch(typeof(UIBScrollable), "AddScroll")]
    internal static class SmoothReplaysWheel
    {
        private static bool Prefix(UIBScrollable __instance, float amount)
        {
            // A false return skips the original AddScroll entirely.
            return ReplaysUi.WheelStep(__instance, amount);
        }
    }
}
