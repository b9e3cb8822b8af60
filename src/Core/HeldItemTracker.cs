/*
 * Remembers, per character, which item that character holds, so the held-item cooking pass can
 * pair holders with items. Entries are keyed by the character's instance ID in three maps that
 * change together: the item, its PhotonView ViewID (-1 if none), and an empty-hands flag. An empty
 * report is checked against the items themselves: any active item whose trueHolderCharacter is
 * that character and whose state is Held overrides it. The state is static, so it lasts across
 * manager instances until Clear is called. Stale entries are purged by Cleanup, which
 * GetAllHeldItems runs first.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace HeatCooking.Core
{
    public static class HeldItemTracker
    {
        // Key: character instance ID, Value: held item
        private static Dictionary<int, Item> _heldItems = new Dictionary<int, Item>();
        
        // Track held items by their PhotonView ViewID for better sync
        private static Dictionary<int, int> _heldItemViewIDs = new Dictionary<int, int>();
        
        // Track characters with no held item (to skip cooking)
        private static Dictionary<int, bool> _hasEmptyHands = new Dictionary<int, bool>();
        
        /// <summary>
        /// Called when held item changes - notifies all clients
        /// </summary>
        public static void SetHeldItem(Character character, Item item)
        {
            // A null character is ignored and all maps stay unchanged.
            if (character == null) return;
            
            int characterId = character.GetInstanceID();
            
            // SPECIAL CASE: Empty hands commonly come through as (character, null).
            // Trust the engine's trueHolderCharacter instead of overwriting the cached
            // value with empty hands — otherwise multi-item scenes flip-flop and
            // held-item cooking only works intermittently.
            if (item == null || !item.UnityObjectExists())
            {
                // Linear search over every active item. The first item held by this character
                // wins, so when two qualify, the one earlier in ALL_ACTIVE_ITEMS is cached.
                bool foundBetterReference = false;
                foreach (var heldItem in Item.ALL_ACTIVE_ITEMS)
                {
                    if (heldItem != null && heldItem.UnityObjectExists() &&
                        heldItem.trueHolderCharacter == character &&
                        heldItem.itemState == ItemState.Held)
                    {
                        foundBetterReference = true;
                        _heldItems[characterId] = heldItem;
                        // -1 marks an item without a PhotonView.
                        _heldItemViewIDs[characterId] = heldItem.photonView?.ViewID ?? -1;
                        _hasEmptyHands[characterId] = false;
                        Plugin.LogDebug($"🔍 Corrected held item for {character.characterName}: {heldItem.UIData?.itemName ?? "Unknown"}");
                        break;
                    }
                }
                // No held item was found, so the item and ViewID are dropped and the empty flag is
                // set. GetHeldItem uses that flag to decide whether to rescan.
                if (!foundBetterReference)
                {
                    _heldItems.Remove(characterId);
                    _heldItemViewIDs.Remove(characterId);
                    _hasEmptyHands[characterId] = true;
                }
            }
            else
            {
                // Check if already tracking THIS EXACT item
                if (_heldItems.TryGetValue(characterId, out Item existingItem))
                {
                    // The same object is already cached, so only the ViewID and the empty flag are
                    // refreshed.
                    if (existingItem != null && existingItem.GetInstanceID() == item.GetInstanceID())
                    {
                        // Same item, just update ViewID (already tracked - no spam)
                        if (item.photonView != null)
                        {
                            _heldItemViewIDs[characterId] = item.photonView.ViewID;
                        }
                        _hasEmptyHands[characterId] = false;
                        // No log - this fires on every frame the item is held
                        return;
                    }
                }
                
                // New item being held
                _heldItems[characterId] = item;
                // A different item replaces the old entry outright, including its ViewID.
                _heldItemViewIDs[characterId] = item.photonView?.ViewID ?? -1;
                _hasEmptyHands[characterId] = false;
                Plugin.LogDebug($"📦 Held item tracked: {character.characterName} -> {item.UIData?.itemName ?? "Unknown"} (ViewID: {_heldItemViewIDs[characterId]})");
            }
        }
        
        /// <summary>
        /// Get the held item for a character
        /// </summary>
        public static Item GetHeldItem(Character character)
        {
            // Returns the character's held item, re-checking the cached one against its live
            // state. While a character is flagged empty, every call scans all active items.
            if (character == null) return null;
            
            int characterId = character.GetInstanceID();
            
            // First check if we know this character has empty hands
            if (_hasEmptyHands.TryGetValue(characterId, out bool empty) && empty)
            {
                // Try to find a held item directly instead of trusting the empty flag
                foreach (var item in Item.ALL_ACTIVE_ITEMS)
                {
                    if (item != null && item.UnityObjectExists() && 
                        item.trueHolderCharacter == character && 
                        item.itemState == ItemState.Held)
                    {
                        // Found it - update caches and return
                        _heldItems[characterId] = item;
                        _heldItemViewIDs[characterId] = item.photonView?.ViewID ?? -1;
                        _hasEmptyHands[characterId] = false;
                        return item;
                    }
                }
                // Still empty after the scan, so the flag stays set.
                return null;
            }
            
            // A cached item that was dropped, passed to another holder, or destroyed is evicted
            // and the character is flagged empty, so the next call takes the rescan path.
            if (_heldItems.TryGetValue(characterId, out Item heldItem))
            {
                // Verify the item is still valid and still held by this character
                if (heldItem == null || !heldItem.UnityObjectExists() || 
                    heldItem.trueHolderCharacter != character ||
                    heldItem.itemState != ItemState.Held)
                {
                    // Item no longer valid, remove from tracking
                    _heldItems.Remove(characterId);
                    _heldItemViewIDs.Remove(characterId);
                    _hasEmptyHands[characterId] = true;
                    // No log spam - this fires every frame for empty-handed characters
                    return null;
                }
                
                return heldItem;
            }
            
            // A character never seen, or removed by Cleanup, has neither an entry nor a flag, so
            // no rescan happens.
            return null;
        }
        
        /// <summary>
        /// Check if a character is holding an item
        /// </summary>
        public static bool HasHeldItem(Character character)
        {
            if (character == null) return false;
            // Goes through GetHeldItem, so it may refresh or evict cache entries.
            return GetHeldItem(character) != null;
        }
        
        /// <summary>
        /// Get all tracked held items (for iteration)
        /// </summary>
        public static IEnumerable<KeyValuePair<Character, Item>> GetAllHeldItems()
        {
            // Because this is an iterator, Cleanup runs when enumeration begins, not when
            // GetAllHeldItems is called.
            Cleanup();
            
            foreach (var kvp in _heldItems)
            {
                // Find the character by ID - this is tricky without O(n) lookup
                // We'll iterate through all characters to find the matching ID
                Character character = null;
                // Linear search of Character.AllCharacters for each entry, so the cost grows with
                // entries times characters.
                foreach (var c in Character.AllCharacters)
                {
                    if (c != null && c.GetInstanceID() == kvp.Key)
                    {
                        character = c;
                        break;
                    }
                }
                
                if (character != null && kvp.Value != null && kvp.Value.UnityObjectExists())
                {
                    // Verify held item is still valid
                    if (kvp.Value.trueHolderCharacter == character && kvp.Value.itemState == ItemState.Held)
                    {
                        yield return new KeyValuePair<Character, Item>(character, kvp.Value);
                    }
                }
            }
        }
        
        /// <summary>
        /// Clean up destroyed characters and items from tracking
        /// </summary>
        public static void Cleanup()
        {
            // Keys are collected first and removed afterwards because the dictionary is being
            // enumerated. A character counts as gone when no member of Character.AllCharacters has
            // its instance ID.
            var toRemove = new List<int>();
            
            foreach (var kvp in _heldItems)
            {
                // Check if item is destroyed
                if (kvp.Value == null || !kvp.Value.UnityObjectExists())
                {
                    toRemove.Add(kvp.Key);
                    continue;
                }
                
                // Check if character is destroyed (no longer exists in game)
                bool characterExists = false;
                foreach (var c in Character.AllCharacters)
                {
                    if (c != null && c.GetInstanceID() == kvp.Key)
                    {
                        characterExists = true;
                        break;
                    }
                }
                
                if (!characterExists)
                {
                    toRemove.Add(kvp.Key);
                }
            }
            
            foreach (int key in toRemove)
            {
                _heldItems.Remove(key);
                _heldItemViewIDs.Remove(key);
                // All three maps drop the key together. Keys present only in _hasEmptyHands are
                // never visited here and remain.
                _hasEmptyHands.Remove(key);
            }
        }
        
        /// <summary>
        /// Clear all tracked held items (call on level restart if needed)
        /// </summary>
        public static void Clear()
        {
            // Empties all three maps; GetHeldItem then returns null for everyone until SetHeldItem
            // is called again.
            _heldItems.Clear();
            _heldItemViewIDs.Clear();
            _hasEmptyHands.Clear();
            Plugin.LogDebug("🧹 All held items cleared");
        }
        
        /// <summary>
        /// Count of tracked held items
        /// </summary>
        public static int Count => _heldItems.Count;
    }
    
    /// <summary>
    /// Represents a cook target (backpack item) with position and metadata
    /// </summary>
    public class BackpackCookTarget
    {
        /// <summary>
        /// Read by the manager's backpack pass: this item is what gets cooked, and position below
        /// is where the heat test is made.
        /// </summary>
        public Item item;
        public Vector3 position;
        public string itemName;  // For easier debugging/removal
        /// <summary>
        /// Slot index kept as metadata.
        /// </summary>
        public byte slotID;      // Which backpack slot
    }
}
