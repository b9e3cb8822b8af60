/*
 * Keeps per-item cooking progress, where a value of 1 or more counts as done, and drives the smoke
 * effect that other players see. Live progress sits in a map keyed by the Item object. A second
 * map keyed by instance ID keeps the last value after an item leaves heat, so a later AddTime
 * resumes from it instead of from zero. A separate set records which items currently have smoke
 * running. Start and stop go to all clients as an RPC, with 0 meaning start and 1 meaning stop.
 * Reset is the only call that drops the saved value; Remove and Cleanup keep it.
 */
using UnityEngine;
using System.Collections.Generic;
using Zorro.Core;

namespace HeatCooking.Core
{
    /// <summary>
    /// Tracks cooking progress of items.
    /// </summary>
    public class CookingTracker
    {
        /// <summary>
        /// Live progress. IsTracking, GetProgress, TryGet and IsComplete all read these entries.
        /// </summary>
        private Dictionary<Item, float> _itemCookTime = new Dictionary<Item, float>();
        /// <summary>
        /// Reused scratch list, so Cleanup allocates nothing per call.
        /// </summary>
        private List<Item> _itemsToRemove = new List<Item>();
        private HashSet<Item> _cookingItems = new HashSet<Item>(); // Items currently in heat zone
        /// <summary>
        /// Outlives the entries in _itemCookTime. Remove and Cleanup leave values here, so an item
        /// returning to heat picks up where it stopped.
        /// </summary>
        private Dictionary<int, float> _savedProgress = new Dictionary<int, float>(); // Store progress by instance ID

        /// <summary>
        /// Progress advances only through AddTime; this entry point just purges destroyed items.
        /// </summary>
        public void Update(float deltaTime)
        {
            // Cleanup destroyed items
            Cleanup();
        }

        public void Cleanup()
        {
            _itemsToRemove.Clear();
            
            // Destroyed items are gathered first and removed in the second loop, because a
            // Dictionary cannot be changed while it is being enumerated. Saved progress for these
            // items is left in place.
            foreach (var kvp in _itemCookTime)
            {
                if (kvp.Key == null || !kvp.Key.UnityObjectExists())
                {
                    _itemsToRemove.Add(kvp.Key);
                    _cookingItems.Remove(kvp.Key);
                }
            }

            foreach (var item in _itemsToRemove)
            {
                _itemCookTime.Remove(item);
            }
        }

        public bool IsTracking(Item item)
        {
            return _itemCookTime.ContainsKey(item);
        }

        public float GetProgress(Item item)
        {
            return _itemCookTime.TryGetValue(item, out var time) ? time : 0f;
        }

        /// <summary>
        /// Adds time to an item's progress, restoring saved progress first if the item is not live
        /// yet. Example: an item removed at 0.40 and then given 0.05 is restored to 0.40, reaches
        /// 0.45, and 0.45 is saved. A fresh item given 0.05 goes from 0 to 0.05 and starts smoke.
        /// </summary>
        public void AddTime(Item item, float time)
        {
            if (item == null) return;
            
            // Get current progress before adding
            float currentProgress = 0f;
            
            // Check if we have saved progress for this item instance
            if (_savedProgress.TryGetValue(item.GetInstanceID(), out float savedProgress))
            {
                currentProgress = savedProgress;
                if (!_itemCookTime.ContainsKey(item))
                {
                    _itemCookTime[item] = savedProgress;
                    Plugin.LogDebug($"🔄 Restored cooking progress for {item.UIData?.itemName ?? "Unknown"}: {savedProgress:F2}");
                }
            }
            
            // Reached for items with no saved value, which then start from 0.
            if (!_itemCookTime.ContainsKey(item))
            {
                _itemCookTime[item] = 0f;
            }
            
            // Re-read after a possible restore, so a restored item counts as already past zero.
            currentProgress = _itemCookTime[item];
            _itemCookTime[item] += time;
            
            // Save progress for future restore
            _savedProgress[item.GetInstanceID()] = _itemCookTime[item];
            
            // Add to cooking items set only the first time (progress goes from 0 to >0)
            if (currentProgress <= 0f && _itemCookTime[item] > 0f)
            {
                _cookingItems.Add(item);
                StartCookingSmoke(item);
            }
        }

        public bool IsComplete(Item item)
        {
            // An item with no entry is never complete. The threshold is 1, so 0.5 means half done.
            return _itemCookTime.TryGetValue(item, out var time) && time >= 1f;
        }

        /// <summary>
        /// Forgets the item fully, including its saved progress, and stops its smoke, so a later
        /// AddTime starts from 0.
        /// </summary>
        public void Reset(Item item)
        {
            if (item == null) return;
            _itemCookTime.Remove(item);
            _cookingItems.Remove(item);
            _savedProgress.Remove(item.GetInstanceID());
            StopCookingSmoke(item);
        }

        /// <summary>
        /// Used when an item leaves heat. Live progress moves to the saved map before the entry is
        /// dropped, and the smoke stops.
        /// </summary>
        public void Remove(Item item)
        {
            if (item == null) return;
            
            // Save progress before removing (for items that are too far from heat)
            if (_itemCookTime.TryGetValue(item, out float progress))
            {
                _savedProgress[item.GetInstanceID()] = progress;
                Plugin.LogDebug($"💾 Saved cooking progress for {item.UIData?.itemName ?? "Unknown"}: {progress:F2}");
            }
            
            _itemCookTime.Remove(item);
            _cookingItems.Remove(item);
            StopCookingSmoke(item);
        }

        public int Count => _itemCookTime.Count;
        
        public bool TryGet(Item item, out float time)
        {
            return _itemCookTime.TryGetValue(item, out time);
        }
        
        /// <summary>
        /// Reflects the smoke set only, not whether progress exists.
        /// </summary>
        public bool IsCooking(Item item)
        {
            return _cookingItems.Contains(item);
        }

        /// <summary>
        /// Sends to RpcTarget.All, so the sender runs the RPC too. An item without an ItemCooking
        /// component or PhotonView gets no smoke and raises no error.
        /// </summary>
        private void StartCookingSmoke(Item item)
        {
            if (item == null) return;
            var cookingComponent = item.GetComponent<ItemCooking>();
            if (cookingComponent != null && cookingComponent.photonView != null)
            {
                cookingComponent.photonView.RPC("SyncCookingStateRPC", Photon.Pun.RpcTarget.All, 0); // 0 = start
                Plugin.LogDebug($"💨 Started cooking smoke for {item.UIData?.itemName ?? "Unknown"}");
            }
        }

        private void StopCookingSmoke(Item item)
        {
            if (item == null) return;
            var cookingComponent = item.GetComponent<ItemCooking>();
            if (cookingComponent != null && cookingComponent.photonView != null)
            {
                cookingComponent.photonView.RPC("SyncCookingStateRPC", Photon.Pun.RpcTarget.All, 1); // 1 = stop
                Plugin.LogDebug($"💨 Stopped cooking smoke for {item.UIData?.itemName ?? "Unknown"}");
            }
        }

        /// <summary>
        /// Stops smoke on every item in the set that still exists, then empties the set. The
        /// progress maps are left untouched, so cooking resumes from the same values.
        /// </summary>
        public void StopAllSmoke()
        {
            foreach (var item in _cookingItems)
            {
                if (item != null && item.UnityObjectExists())
                {
                    var cookingComponent = item.GetComponent<ItemCooking>();
                    if (cookingComponent != null && cookingComponent.photonView != null)
                    {
                        cookingComponent.photonView.RPC("SyncCookingStateRPC", Photon.Pun.RpcTarget.All, 1);
                    }
                }
            }
            _cookingItems.Clear();
        }

        /// <summary>
        /// Starts or stops smoke so it matches the item's current cooking progress.
        /// </summary>
        public void UpdateSmokeForItem(Item item)
        {
            if (item == null) return;
            bool wasCooking = IsCooking(item);
            float progress = GetProgress(item);
            // Smoke shows only while an item is partly cooked. Progress 0 gives none, 0.5 gives
            // smoke, and 1.0 or more stops it.
            bool shouldSmoke = progress > 0f && progress < 1f;

            if (shouldSmoke && !wasCooking)
            {
                _cookingItems.Add(item);
                StartCookingSmoke(item);
            }
            else if (!shouldSmoke && wasCooking)
            {
                _cookingItems.Remove(item);
                StopCookingSmoke(item);
            }
        }
    }
}
