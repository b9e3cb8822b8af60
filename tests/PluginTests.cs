/*
 * The plug-in's load, the manager's start and debug logging, each started as the loader and the
 * game start them.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using HeatCooking.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Photon.Pun;
using Xunit;
using static HeatCooking.Tests.World;

namespace HeatCooking.Tests
{
    /// <summary>
    /// Covers the plug-in's start-up and shutdown, when the manager component comes up, and what
    /// debug logging adds. Each test goes through World.Load, which writes a config file and adds
    /// the plug-in to a loader object kept across scenes. Scene loads, Photon flags and frames then
    /// drive the game side, and because Log captures console output, logging is checked by its
    /// text.
    /// </summary>
    public class PluginTests
    {
        /// <summary>
        /// Out-of-range settings are clamped: a multiplier of 500 becomes 100 and a minimum of 0
        /// becomes 0.001, while unset values keep their defaults. Six methods are patched, and
        /// destroying the loader object leaves each of them with no patch owner.
        /// </summary>
        [Fact]
        public void Load_BindsTheConfigAppliesThePatchesAndOnDestroyRemovesThem()
        {
            var plugin = Load("CookSpeedMultiplier = 500\nMinimumCookSpeed = 0\nCookHeldItems = true");

            Assert.Equal(100f, Plugin.CookSpeedMultiplier.Value);
            Assert.Equal(0.001f, Plugin.MinimumCookSpeed.Value);
            Assert.True(Plugin.CookHeldItems.Value);
            Assert.False(Plugin.CookBackpackItems.Value);
            Assert.False(Plugin.DebugLogging.Value);
            Assert.Contains("[HeatCooking] LOADED v1.0.0", Log.ToString());
            Assert.Equal(6, Harmony.GetAllPatchedMethods().Count());

            UnityEngine.Object.Destroy(plugin.gameObject);
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
        }

        /// <summary>
        /// The manager needs a connection, master status and a level scene. Level_3 while
        /// disconnected gives none, Airport while connected and master gives none, and only Level_3
        /// with both gives exactly one.
        /// </summary>
        [Fact]
        public void Manager_StartsOnceOnTheMasterClientInALevelOnly()
        {
            Load();
            SceneManager.LoadScene("Level_3");
            Run(1);
            Assert.Empty(Object.FindObjectsOfType<HeatCookingManager>());

            PhotonNetwork.IsConnected = true;
            PhotonNetwork.IsMasterClient = true;
            SceneManager.LoadScene("Airport");
            Run(1);
            Assert.Empty(Object.FindObjectsOfType<HeatCookingManager>());

            SceneManager.LoadScene("Level_3");
            Run(2);
            Assert.Single(Object.FindObjectsOfType<HeatCookingManager>());
        }

        /// <summary>
        /// Becoming master after the level has loaded does not start the manager later, and the
        /// refusal is written as a debug line.
        /// </summary>
        [Fact]
        public void Manager_DoesNotStartOnAClientThatIsNotMaster()
        {
            Load("DebugLogging = true");
            Level(master: false);
            Run(1);
            PhotonNetwork.IsMasterClient = true;
            Run(1);

            Assert.Empty(Object.FindObjectsOfType<HeatCookingManager>());
            Assert.Contains("[DEBUG] HeatCookingManager: Not host", Log.ToString());
        }

        /// <summary>
        /// Runs with debug logging on and off, and food at 5.5 cooks to level 3. Backpack slot 0
        /// shares the food's data and slot 2 holds fresh data with no cook entry, so serializing
        /// logs cooked=3 with the guid and then cooked=-1. Each debug and hook line, and the
        /// emitter's ID in the patch's set, must appear exactly when logging is on; the info line
        /// for a finished level appears either way.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DebugLogging_WritesTheDebugAndHookLinesOnlyWhenOn(bool on)
        {
            Load($"DebugLogging = {on}");
            var emitter = Emitter(Level(), 0f);
            var food = Food(5.5f);
            Climber(2f);
            var backpack = new BackpackData();
            backpack.itemSlots[0] = new ItemSlot { prefab = food, data = food.data };
            backpack.itemSlots[2] = new ItemSlot { prefab = Food(30f), data = new ItemInstanceData() };

            Assert.True(RunUntil(() => Log.ToString().Contains("level: 3/12")));
            backpack.SerializeValue(new BinaryWriter(new MemoryStream()));

            string log = Log.ToString();
            // The set of logged emitters is private and static, so the test reads it by
            // reflection.
            var recorded = (System.Collections.Generic.HashSet<int>)typeof(Plugin).Assembly
                .GetType("HeatCooking.Patches.StatusEmitter_UpdatePatch")
                .GetField("_loggedEmitters", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Assert.Equal(on, recorded.Contains(emitter.GetInstanceID()));
            Assert.Equal(on, log.Contains("[DEBUG] Cooking summary: 1 cooking, 1 in heat, 0 completed"));
            Assert.Equal(on, log.Contains("SyncCookingStateRPC called: 0 on Food"));
            Assert.Equal(on, log.Contains("FinishCooking called on Food (holder: None, state: Ground"));
            Assert.Equal(on, log.Contains("UpdateCookedBehavior: Food now cooked to level 3"));
            Assert.Equal(on, log.Contains($"[BP SERIALIZE] slot0 Food cooked=3 guid={food.data.guid}"));
            Assert.Equal(on, log.Contains("[BP SERIALIZE] slot2 Food cooked=-1"));
            Assert.Equal(on, log.Contains("[DEBUG]"));
            Assert.Contains("[INFO] 🔥 Item cooked: Food (level: 3/12)", log);
        }
    }
}
