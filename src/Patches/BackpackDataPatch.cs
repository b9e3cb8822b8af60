/*
 * Before BackpackData is serialized, a Harmony prefix logs each occupied slot's item name, cooked
 * value and guid when debug logging is on, so cooked values can be compared before and after they
 * are sent.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HeatCooking.Patches
{
    /// <summary>
    /// Logs BackpackData.SerializeValue prefix to debug why cooked values
    /// are lost during serialization.
    /// </summary>
    [HarmonyPatch(typeof(BackpackData), "SerializeValue")]
    internal static class BackpackDataPatch
    {
        [HarmonyPrefix]
        private static void Prefix_SerializeValue(BackpackData __instance)
        {
            // Skips all work, including the slot loop, when debug logging is off.
            if (!Plugin.DebugLogging.Value) return;
            if (__instance?.itemSlots == null) return;

            for (int i = 0; i < __instance.itemSlots.Length; i++)
            {
                var slot = __instance.itemSlots[i];
                if (slot == null || slot.IsEmpty() || slot.data == null) continue;
                // -1 marks a slot with no CookedAmount entry, which keeps it distinct from a real
                // level of 0.
                int cookedVal = -1;
                if (slot.data.TryGetDataEntry<IntItemData>(DataEntryKey.CookedAmount, out var data) && data != null)
                    cookedVal = data.Value;
                Plugin.LogDebug($"[BP SERIALIZE] slot{i} {slot.prefab?.UIData?.itemName ?? "?"} cooked={cookedVal} guid={slot.data.guid}");
            }
        }
    }
}
