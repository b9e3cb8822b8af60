/*
 * Boots the heat-cooking add-on: binds its settings, applies every Harmony patch in the assembly,
 * and creates the manager object that runs the cooking loop. Awake must run first, because the
 * static config entries and the logger it fills are read by the other classes and by the logging
 * helpers. Update then polls each frame until the client is connected and a scene whose name
 * starts with "Level" is active. At that point it creates the manager, but only on the master
 * client.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using HeatCooking.Core;

namespace HeatCooking
{
    [BepInPlugin("galsato.heatcooking", "Heat Cooking", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and read statically by other classes; it is null until Awake has run.
        /// </summary>
        public static Plugin Instance;

        /// <summary>
        /// Copied from the BepInEx logger in Awake. The helpers below use ?. so a call made before
        /// then is dropped instead of throwing.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log;
        private Harmony _harmony;

        // Config
        public static ConfigEntry<bool> DebugLogging;
        /// <summary>
        /// Bound with a 0.1–100 acceptable range, so the config system keeps the value inside it.
        /// </summary>
        public static ConfigEntry<float> CookSpeedMultiplier;
        public static ConfigEntry<bool> CookHeldItems;
        public static ConfigEntry<bool> CookBackpackItems;
        /// <summary>
        /// Bound with a 0.001–1 acceptable range.
        /// </summary>
        public static ConfigEntry<float> MinimumCookSpeed;

        // State
        private bool _managerCreated = false;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            DebugLogging = Config.Bind(
                "General",
                "DebugLogging",
                false,
                "Enable detailed debug logging"
            );
            
            CookSpeedMultiplier = Config.Bind(
                "General",
                "CookSpeedMultiplier",
                1.0f,
                new ConfigDescription("Multiplier for cooking speed", new AcceptableValueRange<float>(0.1f, 100f))
            );
            
            CookHeldItems = Config.Bind(
                "General",
                "CookHeldItems",
                false,
                "Whether held items should also be cooked"
            );
            
            CookBackpackItems = Config.Bind(
                "General",
                "CookBackpackItems",
                false,
                "Whether items inside backpacks should also be cooked"
            );
            
            MinimumCookSpeed = Config.Bind(
                "General",
                "MinimumCookSpeed",
                0.5f,
                new ConfigDescription("Minimum cooking speed", new AcceptableValueRange<float>(0.001f, 1.0f))
            );

            _harmony = new Harmony("galsato.heatcooking");
            // PatchAll applies every Harmony patch class in this assembly. OnDestroy reverses them
            // with UnpatchSelf.
            _harmony.PatchAll();

            Log.LogInfo("========================================");
            Log.LogInfo("[HeatCooking] LOADED v1.0.0");
            Log.LogInfo($"  CookSpeedMultiplier: {CookSpeedMultiplier.Value}");
            Log.LogInfo($"  CookHeldItems: {CookHeldItems.Value}");
            Log.LogInfo($"  CookBackpackItems: {CookBackpackItems.Value}");
            Log.LogInfo($"  MinimumCookSpeed: {MinimumCookSpeed.Value}");
            Log.LogInfo("========================================");
        }

        private void Update()
        {
            // One-shot gate. Once the manager decision is made, Update returns at once for the
            // rest of the plugin's life, because the flag is never reset here.
            if (_managerCreated) return;
            if (!PhotonNetwork.IsConnected) return;

            string sceneName = SceneManager.GetActiveScene().name;
            // Only scenes whose names start with "Level" qualify; any other scene keeps the check
            // waiting.
            if (!sceneName.StartsWith("Level")) return;

            // The flag is set before the host test, so a client that is not master at this moment
            // never creates a manager later, even if it becomes master.
            _managerCreated = true;

            if (PhotonNetwork.IsMasterClient)
            {
                // The manager runs its own Start and Update; nothing here keeps a reference to it.
                var managerObj = new GameObject("HeatCookingManager");
                managerObj.AddComponent<HeatCookingManager>();
                LogDebug("HeatCookingManager created (host)");
            }
            else
            {
                LogDebug("HeatCookingManager: Not host");
            }
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        // Logging helpers
        internal static void LogDebug(string message)
        {
            // Debug lines are written only when DebugLogging is on. Reading the entry assumes
            // Awake has already bound it.
            if (DebugLogging.Value) Log?.LogInfo($"[DEBUG] {message}");
        }

        internal static void LogInfo(string message)
        {
            Log?.LogInfo($"[INFO] {message}");
        }

        internal static void LogWarning(string message)
        {
            Log?.LogWarning($"[WARN] {message}");
        }
    }
}
