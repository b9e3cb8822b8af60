/*
 * After CharacterItems.EquipSlotRpc runs, a Harmony postfix on the master client works out which
 * item the character now holds and stores it in HeldItemTracker. Private fields are fetched once
 * by reflection in the static constructor and read on each call. The held item is found by
 * scanning all active items rather than trusting the RPC's arguments, and the selected slot is
 * read only for the log messages.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using HeatCooking.Core;

namespace HeatCooking.Patches
{
    /// <summary>
    /// Patch CharacterItems.EquipSlotRpc to track held item changes.
    /// The normal flow is: player equips slot → client fires EquipSlotRpc RPC → other clients
    /// learn about held item via this callback. Since we run on Master Client, we need this
    /// patch to get reliable held-item updates.
    /// </summary>
    [HarmonyPatch(typeof(CharacterItems), "EquipSlotRpc")]
    internal static class EquipSlotRpcPatch
    {
        /// <summary>
        /// These stay null if the field names are not found; the postfix then does nothing, because
        /// the character cannot be obtained.
        /// </summary>
        private static FieldInfo _characterField;
        private static FieldInfo _currentSelectedSlotField;

        static EquipSlotRpcPatch()
        {
            // The static constructor runs once before the first postfix call, so the reflection
            // lookup cost is paid once.
            _characterField = typeof(CharacterItems).GetField("character", BindingFlags.Instance | BindingFlags.NonPublic);
            _currentSelectedSlotField = typeof(CharacterItems).GetField("currentSelectedSlot", BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Postfix — let the original run, then update our held item cache.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(CharacterItems __instance, int slotID, int objectViewID)
        {
            // Only update on master client — we need the authoritative view
            if (!PhotonNetwork.IsMasterClient) return;

            Character character = null;
            if (_characterField != null)
            {
                character = _characterField.GetValue(__instance) as Character;
            }
            // Without a character there is nothing to key the cache on, so the held item is left
            // unchanged.
            if (character == null) return;

            Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
            if (_currentSelectedSlotField != null)
            {
                // The slot value is used only in log text; the held item is resolved independently
                // of it.
                currentSelectedSlot = (Optionable<byte>)_currentSelectedSlotField.GetValue(__instance);
            }

            // Resolve the held item by finding items whose trueHolder is this character
            // and whose state is Held
            Item resolvedHeldItem = null;

            // Stops at the first active item held by this character; if several match, the order
            // of ALL_ACTIVE_ITEMS decides which one wins.
            foreach (Item item in Item.ALL_ACTIVE_ITEMS)
            {
                if (item != null && item.UnityObjectExists() &&
                    item.trueHolderCharacter == character &&
                    item.itemState == ItemState.Held)
                {
                    resolvedHeldItem = item;
                    break;
                }
            }

            if (resolvedHeldItem != null)
            {
                var cached = HeldItemTracker.GetHeldItem(character);
                HeldItemTracker.SetHeldItem(character, resolvedHeldItem);
                if (cached != resolvedHeldItem)
                    Plugin.LogDebug($"📦 Held item: {character.characterName} -> {resolvedHeldItem.UIData?.itemName ?? "Unknown"} (slot: {currentSelectedSlot})");
            }
            else
            {
                // Clearing the entry explicitly keeps a stale item from being treated as held
                // after the hands are emptied.
                HeldItemTracker.SetHeldItem(character, null);
                Plugin.LogDebug($"👐 {character.characterName} has empty hands (slot: {currentSelectedSlot})");
            }
        }
    }
}
