/*
 * A postfix on StatusEmitter.Update, running only while debug logging is on, records the instance
 * IDs of Hot emitters once their private InRange check first returns true. After an emitter is
 * recorded, later updates return early. Until then, every frame repeats the reflection lookup and
 * the invoke.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using HeatCooking.Core;

namespace HeatCooking.Patches
{
    /// <summary>
    /// Debug patch: records heat StatusEmitters once they become active.
    /// </summary>
    [HarmonyPatch(typeof(StatusEmitter), "Update")]
    internal static class StatusEmitter_UpdatePatch
    {
        /// <summary>
        /// Static and never cleared, so an emitter is recorded once for the lifetime of the
        /// process.
        /// </summary>
        private static HashSet<int> _loggedEmitters = new HashSet<int>();

        [HarmonyPostfix]
        private static void Postfix(StatusEmitter __instance)
        {
            if (!Plugin.DebugLogging.Value) return;
            // Only Hot emitters are recorded; every other status type returns immediately.
            if (__instance.statusType != CharacterAfflictions.STATUSTYPE.Hot) return;

            int id = __instance.GetInstanceID();
            if (_loggedEmitters.Contains(id)) return;

            // Use InRange() — same method the base class uses to check if characters should be affected
            bool isActive = false;
            // The method is looked up on every call for emitters not yet recorded, because nothing
            // caches the MethodInfo.
            MethodInfo inRangeMethod = typeof(StatusEmitter).GetMethod("InRange", BindingFlags.Instance | BindingFlags.NonPublic);
            if (inRangeMethod != null)
            {
                // Any exception or a missing method leaves isActive false, so the emitter is
                // simply tried again on the next Update.
                try { isActive = (bool)inRangeMethod.Invoke(__instance, null); } catch { }
            }

            if (isActive)
            {
                _loggedEmitters.Add(id);
            }
        }
    }
}
