/*
 * Does the host's part for the tests, as the example does: the loader adds the plug-in with a
 * config file of the test's, and the game connects, loads a level and lays out emitters, food and
 * climbers. The stand-ins hold static state, so the tests run one at a time.
 */
using System;
using System.IO;
using BepInEx;
using HeatCooking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeatCooking.Tests
{
    internal static class World
    {
        /// <summary>What the plug-in logged since the last Load.</summary>
        public static StringWriter Log;

        /// <summary>Clears the world and loads the plug-in with these lines in section General.</summary>
        public static Plugin Load(string settings = "")
        {
            Engine.Reset();
            PhotonNetwork.IsConnected = false;
            PhotonNetwork.IsMasterClient = false;
            Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "galsato.heatcooking.cfg"), "[General]\n" + settings);
            Log = new StringWriter();
            Console.SetOut(Log);
            var loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            return loader.AddComponent<Plugin>();
        }

        /// <summary>Connects and loads a level with an active Volcano_Segment.</summary>
        public static GameObject Level(bool master = true)
        {
            PhotonNetwork.IsConnected = true;
            PhotonNetwork.IsMasterClient = master;
            SceneManager.LoadScene("Level_1");
            return new GameObject("Volcano_Segment");
        }

        /// <summary>Radius 4 with an inner core of 3 and a reach of 6; amount 0.5 gives heat 1.</summary>
        public static StatusEmitter Emitter(GameObject volcano, float x, CharacterAfflictions.STATUSTYPE type = CharacterAfflictions.STATUSTYPE.Hot)
        {
            var go = new GameObject("Emitter");
            go.transform.parent = volcano.transform;
            go.transform.position = new Vector3(x, 0f, 0f);
            var emitter = go.AddComponent<StatusEmitter>();
            emitter.statusType = type;
            emitter.radius = 4f;
            emitter.innerFade = 1f;
            emitter.outerFade = 2f;
            emitter.amount = 0.5f;
            return emitter;
        }

        public static Item Food(float x, int? cooked = 0, bool cookable = true)
        {
            var go = new GameObject("Food");
            go.transform.position = new Vector3(x, 0f, 0f);
            go.AddComponent<PhotonView>();
            var item = go.AddComponent<Item>();
            item.UIData.itemName = "Food";
            if (cooked.HasValue) item.data.data[DataEntryKey.CookedAmount] = new IntItemData { Value = cooked.Value };
            go.AddComponent<ItemCooking>().canBeCooked = cookable;
            return item;
        }

        public static Character Climber(float x)
        {
            var go = new GameObject("Climber");
            go.transform.position = new Vector3(x, 0f, 0f);
            var character = go.AddComponent<Character>();
            character.characterName = "Climber";
            go.AddComponent<CharacterItems>();
            return character;
        }

        public static void MoveTo(Component thing, float x) => thing.transform.position = new Vector3(x, 0f, 0f);

        public static int Cooked(Item item) => item.GetData<IntItemData>(DataEntryKey.CookedAmount)?.Value ?? 0;

        public static bool Smoking(Item item) => item.GetComponent<ItemCooking>().smoking;

        /// <summary>Runs frames of 0.1 s for that long.</summary>
        public static void Run(float seconds)
        {
            for (int frame = 0; frame < seconds * 10f; frame++) Engine.RunFrame(0.1f);
        }

        /// <summary>Runs frames of 0.1 s until the condition holds, for 30 s at most.</summary>
        public static bool RunUntil(Func<bool> condition)
        {
            for (int frame = 0; frame < 300; frame++)
            {
                if (condition()) return true;
                Engine.RunFrame(0.1f);
            }
            return condition();
        }
    }
}
