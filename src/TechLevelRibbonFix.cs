/*
 * After a local Battlegrounds game is decommissioned, the postfix destroys the tier counter's
 * GameObject and sets the shop's counter field to null. The nested patch finds the shop's
 * coroutine type whose name contains KeepTechLevelUpToDateCoroutine, reads the shop from its owner
 * field, and makes its MoveNext return false while that counter field is null, which ends the
 * coroutine.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HsPuzzleBridge
{
    // When a local Battlegrounds game is decommissioned, its tier counter is destroyed, and the coroutine that keeps
    // the counter up to date stops once the counter is gone.
    [HarmonyPatch(typeof(TB_BaconShop), "OnDecommissionGame")]
    internal static class TechLevelRibbonFix
    {
        private static readonly AccessTools.FieldRef<TB_BaconShop, Notification> Ribbon =
            AccessTools.FieldRefAccess<TB_BaconShop, Notification>("m_techLevelCounter");

        private static void Postfix(TB_BaconShop __instance)
        {
            if (!ReplaySpeed.InLocalGame) return;
            var ribbon = Ribbon(__instance);
            // With no counter there is nothing to destroy, and the field stays null.
            if (ribbon == null) return;
            Object.Destroy(ribbon.gameObject);
            // The field is set to null so the coroutine prefix sees that the counter is gone.
            Ribbon(__instance) = null;
        }

        [HarmonyPatch]
        private static class EndOrphanedCoroutine
        {
            static System.Reflection.FieldInfo _owner;
            static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                var sm = typeof(TB_BaconShop).GetNestedTypes(System.Reflection.BindingFlags.NonPublic)
                    .FirstOrDefault(t => t.Name.Contains("KeepTechLevelUpToDateCoroutine"));
                // The owner field holds the shop instance the coroutine runs for.
                _owner = sm == null ? null : AccessTools.Field(sm, "<>4__this");
                if (_owner == null)
                {
                    Plugin.Log.LogWarning("Tier ribbon fix: KeepTechLevelUpToDateCoroutine state machine not found");
                    // Without the type or its owner field, no method is yielded.
                    yield break;
                }
                yield return AccessTools.Method(sm, "MoveNext");
            }

            private static bool Prefix(object __instance, ref bool __result)
            {
                // If the owner is not a shop, MoveNext runs unchanged.
                if (!(_owner.GetValue(__instance) is TB_BaconShop shop)) return true;
                if (Ribbon(shop) != null) return true;       // the counter still exists: let the coroutine run
                // Returning false from MoveNext ends the coroutine; there is no local-game check
                // here, so any shop whose counter field is null stops it.
                __result = false;
                return false;
            }
        }
    }
}
