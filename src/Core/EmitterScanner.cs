/*
 * Keeps a cache of heat-type StatusEmitter components found in loaded scenes, deduplicated by
 * instance ID. The first Scan after construction or Clear does a wide search that also finds
 * inactive emitters. Later calls prune destroyed or unloaded entries and add only newly active
 * ones. GetActiveEmitters then filters the cache down to those active in the hierarchy, so an
 * emitter that switches on later is used without another wide search.
 */
using UnityEngine;
using System.Collections.Generic;

namespace HeatCooking.Core
{
    /// <summary>
    /// Finds and caches StatusEmitter components with STATUSTYPE.Hot.
    /// </summary>
    public class EmitterScanner
    {
        /// <summary>
        /// This list and the ID set below are always changed together; the set makes the duplicate
        /// test a constant-time lookup.
        /// </summary>
        private List<StatusEmitter> _cachedEmitters = new List<StatusEmitter>();
        private HashSet<int> _cachedIds = new HashSet<int>();
        private bool _initialScanDone;
        /// <summary>
        /// False until the wide search has run. Clear sets it back, so the next Scan repeats the
        /// search.
        /// </summary>
        private bool _fallbackScanned;

        /// <summary>Add new Hot emitters that appeared since last scan.</summary>
        public void Scan()
        {
            // One-time scan that also includes inactive emitters in loaded scenes.
            if (!_fallbackScanned)
            {
                _fallbackScanned = true;
                // FindObjectsOfTypeAll also returns inactive objects and assets. The scene.IsValid
                // test below keeps only objects that live in a loaded scene.
                StatusEmitter[] all = Resources.FindObjectsOfTypeAll<StatusEmitter>();
                foreach (var emitter in all)
                {
                    if (emitter == null) { continue; }
                    if (emitter.gameObject == null) { continue; }
                    if (!emitter.gameObject.scene.IsValid()) { continue; }
                    if (emitter.statusType != CharacterAfflictions.STATUSTYPE.Hot) { continue; }

                    int id = emitter.GetInstanceID();
                    if (_cachedIds.Contains(id)) { continue; }

                    _cachedIds.Add(id);
                    _cachedEmitters.Add(emitter);
                }
                _initialScanDone = true;
                Plugin.LogInfo($"[EmitterScanner] One-time fallback scan: {_cachedEmitters.Count} hot emitters.");
            }

            // Drop emitters that were destroyed or are no longer in a loaded scene.
            for (int i = _cachedEmitters.Count - 1; i >= 0; i--)
            {
                var cached = _cachedEmitters[i];
                if (cached == null || cached.gameObject == null || !cached.gameObject.scene.IsValid())
                {
                    // Walking the list backwards means RemoveAt never shifts an entry that has not
                    // been visited yet. The ID is removed too, so the same emitter can be added
                    // again if it is found later.
                    _cachedIds.Remove(cached?.GetInstanceID() ?? 0);
                    _cachedEmitters.RemoveAt(i);
                }
            }

            // FindObjectsOfType only returns active objects, so this picks up newly-spawned ones.
            StatusEmitter[] found = UnityEngine.Object.FindObjectsOfType<StatusEmitter>();
            // Only active objects come back from this search, so an emitter that is inactive now
            // can only have entered the cache through the wide search.
            foreach (var emitter in found)
            {
                if (emitter == null) { continue; }
                if (emitter.statusType != CharacterAfflictions.STATUSTYPE.Hot) { continue; }

                int id = emitter.GetInstanceID();
                if (_cachedIds.Contains(id)) { continue; }

                _cachedIds.Add(id);
                _cachedEmitters.Add(emitter);
                Plugin.LogInfo("[EmitterScanner] New emitter found: " + emitter.name);
            }
        }

        /// <summary>
        /// Builds a new list on each call. Cached but inactive emitters are skipped, not dropped,
        /// so they return once switched on.
        /// </summary>
        public List<StatusEmitter> GetActiveEmitters()
        {
            var active = new List<StatusEmitter>();
            foreach (var e in _cachedEmitters)
            {
                if (e == null) { continue; }
                if (e.gameObject == null) { continue; }
                if (!e.gameObject.activeInHierarchy) { continue; }
                if (!e.gameObject.scene.IsValid()) { continue; }
                active.Add(e);
            }
            return active;
        }

        public int TotalCached  => _cachedEmitters.Count;
        /// <summary>
        /// Rebuilds the active list on every read.
        /// </summary>
        public int ActiveCount  => GetActiveEmitters().Count;

        public void LogActiveEmitters()
        {
            var active = GetActiveEmitters();
            // Logs at most once every 60 frames, and only when debug logging is on.
            if (active.Count > 0 && Time.frameCount % 60 == 0)
            {
                Plugin.LogDebug($"Active emitters ({active.Count}):");
                foreach (var e in active)
                    Plugin.LogDebug($"  - {e.name} at {e.transform.position:F2}, radius: {e.radius}, amount: {e.amount}");
            }
        }

        /// <summary>
        /// Empties the cache and resets both flags, so the next Scan starts again with the wide
        /// search.
        /// </summary>
        public void Clear()
        {
            _cachedEmitters.Clear();
            _cachedIds.Clear();
            _initialScanDone = false;
            _fallbackScanned = false;
        }
    }
}
