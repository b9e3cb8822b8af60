/*
 * Runs the cooking loop on the master client. It owns one emitter scanner, one progress tracker,
 * and an ItemCooker built around that same tracker, so the cooker and the manager share one
 * progress store. Every 2 seconds, Update checks whether the Volcano_Segment object is active. It
 * re-scans emitters on entry, clears them and all smoke on exit, and does nothing more while
 * outside. Inside the segment, emitters are rescanned every second and items are cooked every half
 * second. Each cook tick handles ground items first, then backpack contents and held items if
 * those options are on, and a shared set ensures no item is cooked twice in one tick.
 */
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using System.Collections.Generic;

namespace HeatCooking.Core
{
    public class HeatCookingManager : MonoBehaviour
    {
        private EmitterScanner _scanner;
        private CookingTracker _tracker;
        /// <summary>
        /// Built with _tracker, so the cooker's progress is what the manager's Remove calls and
        /// smoke logic act on.
        /// </summary>
        private ItemCooker _cooker;
        
        private float _cookTimer = 0f;
        private float _scanTimer = 0f;
        /// <summary>
        /// Each cook tick passes this fixed step to CookItem rather than the measured elapsed time.
        /// </summary>
        private const float COOK_INTERVAL = 0.5f;  // Check cooking every 0.5 seconds
        private const float SCAN_INTERVAL = 1f;    // Scan for new emitters every second

        private float _volcanoCheckTimer = 0f;

        // ========== Volcano_Segment gating ==========
        // The cook loop only runs while the Volcano_Segment object is active.
        // Emitters are re-scanned on entering and cleared on leaving.
        private bool _volcanoActive = false;
        private const float VOLCANO_CHECK_INTERVAL = 2f;
        /// <summary>
        /// Result of the latest gate check. The cook loop reads this flag instead of probing the
        /// scene every frame.
        /// </summary>
        private bool _wasInVolcano = false;
        /// <summary>
        /// Cached after the first successful GameObject.Find. Until the object exists it stays
        /// null, and the search repeats at every check.
        /// </summary>
        private Transform _volcanoSegment;

        private void Start()
        {
            _scanner = new EmitterScanner();
            _tracker = new CookingTracker();
            _cooker = new ItemCooker(_tracker);
            // Fills the cache before the first gate check. The first entry into the segment clears
            // it and rescans anyway.
            _scanner.Scan();
        }

        private void Update()
        {
            // Only the master client advances cooking; every other client returns here.
            if (!PhotonNetwork.IsMasterClient) return;

            // ========== Detect Volcano_Segment gate ==========
            // Run a cheap presence check every 2s; on transitions re-scan or clear emitters.
            _volcanoCheckTimer += Time.deltaTime;
            // The timer resets to zero, dropping any overshoot, so checks land a little more than
            // 2 s apart.
            if (_volcanoCheckTimer > VOLCANO_CHECK_INTERVAL)
            {
                _volcanoCheckTimer = 0f;
                bool nowIn;
                // Try load Volcano_Segment if still null
                if (_volcanoSegment == null) {
                    var go = GameObject.Find("Volcano_Segment");
                    if (go != null) _volcanoSegment = go.transform;
                }
                // activeInHierarchy is false when any parent is disabled, so the segment counts
                // only when it and all its parents are active.
                nowIn = _volcanoSegment != null && _volcanoSegment.gameObject.activeInHierarchy;
                // On entry, Clear resets the scanner's one-time flag, so Scan repeats the wide
                // search and catches emitters that were inactive before.
                if (nowIn && !_wasInVolcano) {
                    _scanner.Clear();
                    _scanner.Scan();
                    Plugin.LogInfo("Entered Volcano_Segment: emitters re-scanned.");
                } else if (!nowIn && _wasInVolcano) {
                    _scanner.Clear();
                    _tracker.StopAllSmoke();
                    Plugin.LogInfo("Left Volcano_Segment: cleared emitter cache.");
                }
                _wasInVolcano = nowIn;
            }

            if (!_wasInVolcano) return; // skip per-frame cost outside Volcano_Segment
            // ============================================================

            // Periodic scan for new emitters
            _scanTimer += Time.deltaTime;
            if (_scanTimer > SCAN_INTERVAL)
            {
                _scanTimer = 0f;
                _scanner.Scan();
            }

            // Cooking at fixed intervals
            _cookTimer += Time.deltaTime;
            // Like the scan timer, this resets to zero, so a tick fires on the first frame after
            // more than 0.5 s has built up.
            if (_cookTimer > COOK_INTERVAL)
            {
                _cookTimer = 0f;
                CookItems();
            }
        }

        /// <summary>Check if Volcano_Segment child is active in scene.</summary>
        private bool IsVolcanoSegmentActive()
        {
            if (_volcanoSegment == null) { var go = GameObject.Find("Volcano_Segment"); if (go != null) _volcanoSegment = go.transform; }
            return _volcanoSegment != null && _volcanoSegment.gameObject.activeInHierarchy;
        }

        private int _logCounter = 0;

        /// <summary>
        /// One cook tick. It purges destroyed tracker entries and gathers active emitters. It then
        /// cooks ground, backpack and held items in that order, all sharing processedItems so none
        /// is cooked twice.
        /// </summary>
        private void CookItems()
        {
            // Cleanup destroyed items
            _tracker.Cleanup();

            var activeEmitters = _scanner.GetActiveEmitters();
            var processedItems = new HashSet<Item>();
            
            // Both this test and the one inside LogActiveEmitters must pass, so the emitter list
            // is logged only on frames that are multiples of 60.
            if (Time.frameCount % 60 == 0)
            {
                _scanner.LogActiveEmitters();
            }

            // With no active emitters nothing is cooked or removed this tick, so tracked items
            // keep their progress unchanged.
            if (activeEmitters.Count == 0)
            {
                return;
            }

            int itemsInHeatZone = 0;
            int itemsCooking = 0;
            int itemsCompleted = 0;

            // Iterate through all active items
            foreach (var item in Item.ALL_ACTIVE_ITEMS)
            {
                if (item == null || !item.UnityObjectExists()) continue;
                
                // Only cook items that are on ground, not held
                if (item.itemState != ItemState.Ground) 
                {
                    // Skip held items and backpacked items
                    continue;
                }
                
                // ShouldCookItem is the cooker's filter, and it runs before any heat test.
                if (!_cooker.ShouldCookItem(item)) continue;

                float progress = ProcessItemInHeatZone(item, activeEmitters, ref itemsInHeatZone, ref itemsCooking, processedItems);
                // The returned value is the item's progress after this tick, so 1 or more counts
                // as completed.
                if (progress >= 1f) itemsCompleted++;
            }


            // Also cook items inside teammates' backpacks (if config enabled)
            if (Plugin.CookBackpackItems.Value)
            {
                CookBackpackItems(activeEmitters, processedItems, ref itemsInHeatZone, ref itemsCooking, ref itemsCompleted);
            }

            // Also cook held items (if config enabled)
            if (Plugin.CookHeldItems.Value)
            {
                CookHeldItems(activeEmitters, processedItems, ref itemsCompleted);
            }

            _logCounter++;
            // Runs every tenth tick, about every 5 s, and only when something is in heat or
            // cooking.
            if (_logCounter % 10 == 0 && (itemsInHeatZone > 0 || itemsCooking > 0))
            {
                Plugin.LogDebug($"Cooking summary: {itemsCooking} cooking, {itemsInHeatZone} in heat, {itemsCompleted} completed, {_tracker.Count} tracked");
            }
        }

        /// <summary>
        /// Cooks backpack contents at positions supplied by the cooker's targets. Unlike the ground
        /// and held passes, it takes the highest speed among all emitters in range rather than the
        /// nearest emitter's speed.
        /// </summary>
        private void CookBackpackItems(List<StatusEmitter> activeEmitters, HashSet<Item> processedItems, ref int itemsInHeat, ref int itemsCooking, ref int itemsCompleted)
        {
            var backpackTargets = _cooker.GetBackpackCookTargets();
            
            if (backpackTargets.Count == 0) 
            {
                return;
            }

            foreach (var target in backpackTargets)
            {
                if (target == null || target.item == null) continue;
                
                // Skips any item the ground pass has already cooked this tick.
                if (processedItems.Contains(target.item))
                {
                    // Already processed
                    continue;
                }

                if (!_cooker.ShouldCookItem(target.item)) continue;

                Vector3 itemPos = target.position;

                bool foundInHeat = false;
                float fastestCookSpeed = 0f;

                foreach (var emitter in activeEmitters)
                {
                    if (emitter == null) continue;

                    if (_cooker.IsPositionInHeatZone(itemPos, emitter))
                    {
                        foundInHeat = true;
                        float speed = _cooker.ComputeCookSpeed(itemPos, emitter);
                        // Example: two overlapping emitters giving speeds 0.3 and 0.8 yield 0.8.
                        if (speed > fastestCookSpeed) fastestCookSpeed = speed;
                    }
                }

                if (foundInHeat)
                {
                    // Mark as processed to prevent double-cooking
                    processedItems.Add(target.item);
                    
                    itemsInHeat++;
                    // A speed at or below 0.0001 still counts as in heat. The item is marked
                    // processed and counted, but gains no progress.
                    if (fastestCookSpeed > 0.0001f)
                    {
                        float progress = _cooker.CookItem(target.item, fastestCookSpeed, COOK_INTERVAL);
                        if (progress >= 1f) itemsCompleted++;
                        itemsCooking++;
                    }
                }
                else if (_tracker.IsTracking(target.item))
                {
                    _tracker.Remove(target.item);
                }
            }
        }
        /// <summary>
        /// Cooks items that players hold. Each item is placed at its holder's Center and tested
        /// against a plain sphere of radius plus outerFade, instead of the cooker's zone test.
        /// </summary>
        private void CookHeldItems(List<StatusEmitter> activeEmitters, HashSet<Item> processedItems, ref int itemsCompleted)
        {
            // Repeats the caller's checks, so the method is guarded even when called on its own.
            if (!Plugin.CookHeldItems.Value) return;
            if (activeEmitters.Count == 0) return;
            
            // Clean up destroyed characters
            HeldItemTracker.Cleanup();
            
            int heldItemsChecked = 0;
            int itemsCooking = 0;

            // The tracker yields only pairs whose item is still Held by that same character.
            foreach (var pair in HeldItemTracker.GetAllHeldItems())
            {
                var character = pair.Key;
                var heldItem = pair.Value;

                if (character == null || heldItem == null || !heldItem.UnityObjectExists())
                    continue;

                // Only process held items that can be cooked
                if (!_cooker.ShouldCookItem(heldItem))
                    continue;

                // Skip if already processed (to avoid double cooking)
                if (processedItems.Contains(heldItem))
                    continue;

                Vector3 heldPos = character.Center;
                bool foundInHeat = false;
                float nearestDistance = float.MaxValue;
                float nearestCookSpeed = 0f;

                foreach (var emitter in activeEmitters)
                {
                    if (emitter == null) continue;
                    
                    // Simple distance check from character center to emitter radius
                    float distance = Vector3.Distance(heldPos, emitter.transform.position);
                    float effectiveRadius = emitter.radius + emitter.outerFade;
                    
                    // Example: radius 3 and outerFade 2 reach 5 units, so a holder 4.5 units away
                    // is in heat.
                    if (distance <= effectiveRadius)
                    {
                        foundInHeat = true;
                        // The nearest emitter in range sets the speed, even if a farther one would
                        // cook faster.
                        if (distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearestCookSpeed = _cooker.ComputeCookSpeed(heldPos, emitter);
                        }
                    }
                }

                if (foundInHeat)
                {
                    // Mark as processed
                    processedItems.Add(heldItem);
                    
                    heldItemsChecked++;
                    
                    if (nearestCookSpeed > 0.0001f)
                    {
                        float progress = _cooker.CookItem(heldItem, nearestCookSpeed, COOK_INTERVAL);
                        if (progress >= 1f) 
                        {
                            itemsCompleted++;
                            Plugin.LogDebug($"✅ Client held item completed: {heldItem.UIData?.itemName ?? "Unknown"} held by {character.characterName}");
                        }
                        // These counters are local and only feed the debug line below; only
                        // itemsCompleted goes back to the caller.
                        itemsCooking++;
                    }
                }
                else if (_tracker.IsTracking(heldItem))
                {
                    _tracker.Remove(heldItem);
                }
            }
            
            if (heldItemsChecked > 0 || itemsCooking > 0)
            {
                Plugin.LogDebug($"🍳 Client held items: {itemsCooking} cooking, {heldItemsChecked} in heat");
            }
        }
        /// <summary>
        /// Cooks one ground item and returns its progress after this tick. It returns 0 if the item
        /// was already processed, is outside heat, or is below the speed floor.
        /// </summary>
        private float ProcessItemInHeatZone(Item item, List<StatusEmitter> activeEmitters, ref int itemsInHeat, ref int itemsCooking, HashSet<Item> processedItems)
        {
            // Skip if already processed
            if (processedItems.Contains(item))
            {
                return 0f;
            }
            
            bool foundInHeat = false;
            float nearestDistance = float.MaxValue;
            float nearestCookSpeed = 0f;

            Vector3 itemPos = _cooker.GetItemPosition(item);

            foreach (var emitter in activeEmitters)
            {
                if (emitter == null) continue;

                // Zone membership comes from the cooker, but the speed comes from the nearest
                // qualifying emitter by straight-line distance to the cooker's item position.
                if (_cooker.IsItemInHeatZone(item, emitter))
                {
                    foundInHeat = true;
                    float distance = Vector3.Distance(itemPos, emitter.transform.position);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestCookSpeed = _cooker.ComputeCookSpeed(itemPos, emitter);
                    }
                }
            }

            if (foundInHeat)
            {
                // Mark as processed to prevent double-cooking
                processedItems.Add(item);
                
                itemsInHeat++;
                if (nearestCookSpeed > 0.0001f)
                {
                    float progress = _cooker.CookItem(item, nearestCookSpeed, COOK_INTERVAL);
                    itemsCooking++;
                    return progress;
                }
            }
            else if (_tracker.IsTracking(item))
            {
                // Leaving heat saves progress through Remove and stops smoke.
                _tracker.Remove(item);
            }
            
            return 0f;
        }

        /// <summary>
        /// Clears the emitter cache and stops all smoke when the manager goes away. HeldItemTracker
        /// is static and is not cleared here.
        /// </summary>
        private void OnDestroy()
        {
            _scanner?.Clear();
            _tracker?.StopAllSmoke();
        }
    }
}
