/*
 * Decides which items may cook, turns a heat emitter's position and strength into a cook speed,
 * and advances each item's progress until it finishes a cooking step. Held items are checked
 * through ShouldCookItem, while backpack contents are found by scanning BackpackVisuals and are
 * paired with an approximate world position. CookItem is the per-tick entry point: it feeds speed
 * times deltaTime into the shared CookingTracker, reads the progress back, and at 1.0 sends the
 * finish RPC through the item's PhotonView and resets the tracker. Cooking stops for good once
 * CookedAmount reaches 12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace HeatCooking.Core
{
    /// <summary>
    /// Handles the core logic for cooking items in heat zones.
    /// Manages cooking progress simulation and item state updates.
    /// </summary>
    public class ItemCooker
    {
        // ============================================================
        // DEPENDENCIES
        // ============================================================

        private CookingTracker _tracker;

        /// <summary>
        /// Initializes the cooker with a reference to the cooking tracker.
        /// </summary>
        public ItemCooker(CookingTracker tracker)
        {
            // The tracker is shared state: progress accumulated here is read back from it, so each
            // item is always advanced through the same instance.
            _tracker = tracker;
        }

        // ============================================================
        // COOKABILITY CHECKS
        // ============================================================

        /// <summary>
        /// Checks if an item can be cooked based on various conditions.
        /// </summary>
        public bool ShouldCookItem(Item item)
        {
            // Checks run cheapest first, and any failed check returns false, so CookItem returns 0
            // and creates no tracker entry for that item.
            if (item == null) return false;

            // Get the ItemCooking component
            var itemCooking = item.GetComponent<ItemCooking>();
            if (itemCooking == null) return false;

            // Must be cookable
            if (!itemCooking.canBeCooked) return false;

            // Check cooked amount limit (12)
            IntItemData intData;
            try { intData = item.GetData<IntItemData>(DataEntryKey.CookedAmount); }
            catch { return false; }
            // A missing CookedAmount entry counts as uncooked and passes, while a read that throws
            // fails; 12 is the cap that ApplyCookedState also enforces.
            if (intData != null && intData.Value >= 12) return false;

            // Check if carried and settings permit
            if (item.itemState == ItemState.Held && !Plugin.CookHeldItems.Value)
                return false;

            // Check if in backpack and settings permit
            if (item.itemState == ItemState.Backpack && !Plugin.CookBackpackItems.Value)
                return false;
                
            // Items lying on the ground reach this point with no setting consulted, so they always
            // cook when the earlier checks pass.
            return true;
        }

        // ============================================================
        // BACKPACK COOKING (Scene Scan)
        // ============================================================

        /// <summary>
        /// Scans the scene for BackpackVisuals that have visual items equipped,
        /// checks if those visual items are cookable, and returns them as cook targets.
        /// Items in backpacks are despawned — only the BackpackVisuals holds references
        /// to the visual clones via spawnedVisualItems dictionary.
        /// Position is approximated from the backpack's holder character's Center.
        /// </summary>
        public List<BackpackCookTarget> GetBackpackCookTargets()
        {
            // Returns an empty list rather than null when the setting is off or nothing qualifies,
            // so callers can iterate without a null check.
            var targets = new List<BackpackCookTarget>();

            if (!Plugin.CookBackpackItems.Value)
                return targets;

            // Scan for all BackpackVisuals in the scene, including inactive ones
            var backpackVisuals = UnityEngine.Object.FindObjectsByType<BackpackVisuals>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None
            );

            foreach (var bv in backpackVisuals)
            {
                // Components can be destroyed between the scene query and this loop, so each one
                // is checked again before use.
                if (bv == null || !bv.UnityObjectExists()) continue;

                // Skip if BackpackData is corrupt (accessing .Value throws InvalidCastException)
                BackpackData bd = null;
                try { bd = bv.GetBackpackData(); }
                catch { continue; }
                // A corrupt or missing BackpackData skips the whole backpack, not just a single
                // slot.
                if (bd == null) continue;

                // Find the owning character; fall back to a parent lookup
                Character ch = null;
                try { ch = bv.GetCharacter(); }
                catch { /* GetCharacter may also throw on corrupt data */ }
                // Position is taken from the first of these that exists: the character's Center,
                // the Backpack holder's Center, the Backpack's own transform, and finally the
                // visuals' transform.
                if (ch == null) ch = bv.GetComponentInParent<Character>();

                Vector3 backpackPos;
                if (ch != null)
                {
                    // Every item in one backpack shares this single position, so they all get the
                    // same cook speed from a given emitter.
                    backpackPos = ch.Center;
                }
                else
                {
                    // Fallback: try to get position from the backpack item's holder
                    var backpackItem = bv.GetComponent<Backpack>() ?? bv.GetComponentInParent<Backpack>();
                    if (backpackItem != null && backpackItem.holderCharacter != null)
                        backpackPos = backpackItem.holderCharacter.Center;
                    else if (backpackItem != null)
                        backpackPos = backpackItem.transform.position;
                    else
                        backpackPos = bv.transform.position;
                }

                var visuals = bv.spawnedVisualItems;
                // An empty or missing dictionary means nothing is equipped visually, so the
                // backpack contributes no targets.
                if (visuals == null || visuals.Count == 0) continue;

                foreach (var kvp in visuals)
                {
                    byte slotID = kvp.Key;
                    Item visualItem = kvp.Value;

                    if (visualItem == null || !visualItem.UnityObjectExists()) continue;

                    // Check if the visual item is cookable and not already overcooked
                    var itemCooking = visualItem.GetComponent<ItemCooking>();
                    if (itemCooking == null || !itemCooking.canBeCooked) continue;

                    IntItemData cookedData;
                    try { cookedData = visualItem.GetData<IntItemData>(DataEntryKey.CookedAmount); }
                    catch { continue; }
                    // Unlike ShouldCookItem, a missing CookedAmount entry excludes the item here; a
                    // read that throws excludes it in both.
                    if (cookedData == null) continue;
                    if (cookedData.Value >= 12) continue;

                    targets.Add(new BackpackCookTarget
                    {
                        item = visualItem,
                        position = backpackPos,
                        itemName = visualItem.UIData?.itemName ?? "Unknown",
                        slotID = slotID
                    });
                }
            }

            return targets;
        }

        /// <summary>
        /// Finds the BackpackVisuals component attached to a Backpack item.
        /// Uses multiple lookup strategies to be robust against different component placements.
        /// </summary>
        private BackpackVisuals FindBackpackVisuals(Backpack backpack)
        {
            // Each lookup runs only if the previous one found nothing; children are searched
            // including inactive objects.
            if (backpack == null) return null;

            // Strategy 1: Get from same GameObject
            var visuals = backpack.GetComponent<BackpackVisuals>();
            if (visuals != null) return visuals;

            // Strategy 2: Search in children
            visuals = backpack.GetComponentInChildren<BackpackVisuals>(true);
            if (visuals != null) return visuals;

            // Strategy 3: Search in parent
            visuals = backpack.GetComponentInParent<BackpackVisuals>();
            if (visuals != null) return visuals;

            return null;
        }

        // ============================================================
        // COOKING PHYSICS
        // ============================================================

        /// <summary>
        /// Computes the cook speed for an item at a position from a status emitter.
        /// Uses configurable multiplier and minimum so cooking isn't too fast.
        /// </summary>
        public float ComputeCookSpeed(Vector3 itemPos, StatusEmitter emitter)
        {
            // Returns 0 for a null emitter or a zero-sized zone; otherwise the configured minimum
            // always applies, even when the item lies beyond the outer radius, where the falloff
            // is 0.
            if (emitter == null) return 0f;

            Vector3 emitterPos = emitter.transform.position;
            float dist = Vector3.Distance(itemPos, emitterPos);
            float outerRadius = emitter.radius + emitter.outerFade;
            if (outerRadius <= 0f) return 0f;

            // Linear falloff towards the outer edge, full strength inside the inner core
            float falloff = 1f - Mathf.Clamp01(dist / outerRadius);
            if (emitter.innerFade > 0f && dist < emitter.radius - emitter.innerFade)
                falloff = 1f;

            // Abs makes negative emitter amounts heat too; with amount 0.5, falloff 0.5 and a
            // multiplier of 0.5, speed is 1 × 0.5 × 0.5 = 0.25, which is raised to the minimum
            // only if that minimum is higher.
            float heat = Mathf.Abs(emitter.amount) * 2f;
            float speed = heat * falloff * Plugin.CookSpeedMultiplier.Value;
            if (speed < Plugin.MinimumCookSpeed.Value)
                speed = Plugin.MinimumCookSpeed.Value;
            return speed;
        }

        /// <summary>
        /// Computes cook strength at the item's position.
        /// Applies configurable speed multiplier and minimum for slower, more natural cooking.
        /// </summary>
        public float GetCookSpeed(Item item, StatusEmitter emitter)
        {
            if (item == null) return 0f;
            return ComputeCookSpeed(GetItemPosition(item), emitter);
        }

        /// <summary>
        /// Gets the world position of an item.
        /// </summary>
        public Vector3 GetItemPosition(Item item)
        {
            if (item == null) return Vector3.zero;

            // Uses the item's Center rather than transform.position, matching the point that the
            // backpack targets approximate with Character.Center.
            return item.Center();
        }

        /// <summary>
        /// Checks if an item is within any heat zone.
        /// </summary>
        public bool IsItemInHeatZone(Item item, StatusEmitter emitter)
        {
            if (item == null || emitter == null) return false;
            return IsPositionInHeatZone(GetItemPosition(item), emitter);
        }
        
        /// <summary>
        /// Checks if a position is within a heat emitter's zone (radius + outerFade).
        /// </summary>
        public bool IsPositionInHeatZone(Vector3 pos, StatusEmitter emitter)
        {
            if (emitter == null) return false;
            float dist = Vector3.Distance(pos, emitter.transform.position);
            float outerRadius = emitter.radius + emitter.outerFade;
            // The boundary is inclusive and uses the same outer radius as ComputeCookSpeed;
            // callers must check it themselves, because the speed never drops below the configured
            // minimum.
            return dist <= outerRadius;
        }

        // ============================================================
        // COOKING PROGRESS MANAGEMENT
        // ============================================================

        /// <summary>
        /// Main cooking method - advances cooking progress by deltaTime and checks for cooked state.
        /// Returns progress 0-1 (1.0 = fully cooked).
        /// </summary>
        public float CookItem(Item item, float cookSpeed, float deltaTime)
        {
            // Safety: never cook a corrupt item (CookedAmount.Value throws InvalidCastException)
            if (!ShouldCookItem(item))
                return 0f;

            // Only create tracking entry when we actually have a cook speed to apply
            if (!_tracker.IsTracking(item))
            {
                // Adding zero time only registers the item, so the debug log fires once per
                // cooking cycle rather than every tick.
                _tracker.AddTime(item, 0f);
                Plugin.LogDebug($"✅ Started cooking {item.UIData?.itemName ?? "Unknown"} (speed: {cookSpeed:F4})");
            }
            
            // Update tracker
            _tracker.AddTime(item, cookSpeed * deltaTime);
            
            // Update smoke effect based on heat intensity
            _tracker.UpdateSmokeForItem(item);
            
            // Progress is whatever the tracker derives from accumulated time, with 1.0 marking one
            // finished cooking step.
            float prog = _tracker.GetProgress(item);
            if (prog >= 1f)
            {
                // The cooked state is applied before Reset, so the next cycle starts from zero and
                // a further step needs another full accumulation; 1 is returned even when
                // ApplyCookedState skips an item already at 12.
                ApplyCookedState(item);
                _tracker.Reset(item);
                
                // This reads the local data right after the RPC call, so it may still show the
                // level before the increment.
                int cookedLevel = GetCookedLevel(item);
                Plugin.LogInfo($"🔥 Item cooked: {item.UIData?.itemName ?? "Unknown"} (level: {cookedLevel}/12)");
                
                return 1f;
            }
            
            return prog;
        }
        
        /// <summary>
        /// Gets the current cooked level for an item.
        /// </summary>
        private int GetCookedLevel(Item item)
        {
            var data = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
            // Reports 0 when the entry is missing.
            return data?.Value ?? 0;
        }
        
        /// <summary>
        /// Applies the cooked state change to an item via RPC.
        /// </summary>
        private void ApplyCookedState(Item item)
        {
            if (item == null) return;
            
            var itemCooking = item.GetComponent<ItemCooking>();
            if (itemCooking == null) return;
            
            // We can use the PhotonView to call Master Client RPCs
            var photonView = item.photonView;
            if (photonView == null) return;
            
            // Check cooked amount
            var data = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
            // The level is read before the RPC, which is why the log shows the expected step from
            // currentAmount to currentAmount + 1.
            int currentAmount = data?.Value ?? 0;

            if (currentAmount >= 12) 
            {
                Plugin.LogDebug($"📝 Item {item.UIData?.itemName ?? "Unknown"} already at max cooked amount ({currentAmount})");
                // This guard repeats ShouldCookItem's cap, because the item can reach 12 between
                // the start of cooking and this point.
                return;
            }

            // Call RPC on all clients (2 = FinishCooking)
            photonView.RPC("SyncCookingStateRPC", RpcTarget.All, 2);
            
            // After the RPC is issued, the local ItemCooking also cancels its smoke and refreshes
            // the cooked model.
            Plugin.LogDebug($"📡 SyncCookingStateRPC(FinishCooking) called for {item.UIData?.itemName ?? "Unknown"} (level {currentAmount} -> {currentAmount + 1})");
            
            // Cancel smoke effects
            itemCooking.CancelCookingVisuals();
            
            // Update behavior required to show cooked model
            itemCooking.UpdateCookedBehavior();
        }
    }
}
