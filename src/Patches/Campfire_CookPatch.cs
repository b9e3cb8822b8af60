/*
 * Harmony hooks on ItemCooking log each FinishCooking call, each SyncCookingStateRPC call with its
 * state argument, and each cooked-model refresh, along with the holder's name, the item state and
 * the Photon view ID. The two prefixes run before the game's methods and change nothing. The
 * postfix runs after UpdateCookedBehavior, so it logs the level that has just been applied.
 */
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace HeatCooking.Patches
{
    /// <summary>
    /// Debug patches to observe CampFire's cooking mechanism.
    /// These patches log when FinishCooking and SyncCookingStateRPC are called on items.
    /// </summary>
    [HarmonyPatch]
    internal static class Campfire_CookPatch
    {
        /// <summary>
        /// Patch ItemCooking.FinishCooking to see when items finish cooking.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "FinishCooking")]
        [HarmonyPrefix]
        private static void Prefix_FinishCooking(ItemCooking __instance)
        {
            var item = __instance?.item;
            // Components without an item are ignored, so none of the log lines below ever have to
            // dereference null.
            if (item == null) return;
            
            var holder = item.trueHolderCharacter;
            // Items lying in the world have no trueHolderCharacter, so they are logged as "None".
            string holderName = holder != null ? holder.characterName : "None";
            
            Plugin.LogDebug($"🔥🔥🔥 FinishCooking called on {item.UIData?.itemName ?? "Unknown"} (holder: {holderName}, state: {item.itemState}, photonView: {item.photonView?.ViewID})");
        }
        
        /// <summary>
        /// Patch ItemCooking.SyncCookingStateRPC to see RPC calls.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "SyncCookingStateRPC")]
        [HarmonyPrefix]
        private static void Prefix_SyncCookingStateRPC(ItemCooking __instance, object newState)
        {
            // The state arrives as object and is logged as given, so the same hook covers every
            // state value, including the 2 sent by ItemCooker.
            var item = __instance?.item;
            if (item == null) return;
            
            var holder = item.trueHolderCharacter;
            string holderName = holder != null ? holder.characterName : "None";
            
            Plugin.LogDebug($"📡📡📡 SyncCookingStateRPC called: {newState} on {item.UIData?.itemName ?? "Unknown"} (holder: {holderName}, state: {item.itemState}, photonView: {item.photonView?.ViewID})");
        }
        
        /// <summary>
        /// Patch ItemCooking.UpdateCookedBehavior to see when cooked model should show.
        /// </summary>
        [HarmonyPatch(typeof(ItemCooking), "UpdateCookedBehavior")]
        [HarmonyPostfix]
        private static void Postfix_UpdateCookedBehavior(ItemCooking __instance)
        {
            var item = __instance?.item;
            if (item == null) return;
            
            var cookedData = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
            // Logs only once an item has at least one cooked level; uncooked refreshes and items
            // without the entry stay silent.
            if (cookedData != null && cookedData.Value > 0)
            {
                var holder = item.trueHolderCharacter;
                string holderName = holder != null ? holder.characterName : "None";
                Plugin.LogDebug($"🔄 UpdateCookedBehavior: {item.UIData?.itemName ?? "Unknown"} now cooked to level {cookedData.Value} (holder: {holderName}, state: {item.itemState})");
            }
        }
    }
}
