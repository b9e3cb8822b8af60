/*
 * The start: does the host's part and no more. As the loader, it adds the plug-in to a GameObject;
 * the settings come from BepInEx/config/galsato.heatcooking.cfg below the working folder when that
 * file exists. As the game, it connects as master client, loads a level with an active
 * Volcano_Segment and one Hot emitter, lays food on the ground at several distances (one beyond
 * reach), has a character hold one item and wear a backpack with one item, runs ten seconds of
 * frames, sends the backpack's data once and prints each item's cooked level.
 */
using System;
using System.IO;
using HeatCooking;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

// The loader's part.
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<Plugin>();

// The game's part.
PhotonNetwork.IsConnected = true;
PhotonNetwork.IsMasterClient = true;
SceneManager.LoadScene("Level_Volcano");
var volcano = new GameObject("Volcano_Segment");
var lava = new GameObject("LavaPool");
lava.transform.parent = volcano.transform;
var emitter = lava.AddComponent<StatusEmitter>();
emitter.statusType = CharacterAfflictions.STATUSTYPE.Hot;
emitter.radius = 4f;
emitter.innerFade = 1f;
emitter.outerFade = 2f;
emitter.amount = 1f;

Item[] ground = { Food("Marshmallow", 1f), Food("Mushroom", 3.5f), Food("Egg", 5.5f), Food("Berry", 12f) };

var climberObject = new GameObject("Climber");
climberObject.transform.position = new Vector3(2f, 0f, 0f);
climberObject.AddComponent<Character>().characterName = "Climber";
var held = Food("Sausage (held)", 2f);
climberObject.AddComponent<CharacterItems>().EquipSlotRpc(0, held.photonView.ViewID);

var backpackObject = new GameObject("BackpackOnBack");
backpackObject.transform.parent = climberObject.transform;
var visuals = backpackObject.AddComponent<BackpackVisuals>();
var packed = Food("Apple (in backpack)", 2f);
packed.itemState = ItemState.Backpack;
visuals.backpackData = new BackpackData();
visuals.backpackData.itemSlots[0] = new ItemSlot { prefab = packed, data = packed.data };
visuals.spawnedVisualItems[0] = packed;

for (int frame = 0; frame < 600; frame++) Engine.RunFrame(1f / 60f);
visuals.backpackData.SerializeValue(new BinaryWriter(new MemoryStream()));

Console.WriteLine("Cooked levels after 10 s:");
foreach (var item in new[] { ground[0], ground[1], ground[2], ground[3], held, packed })
{
    float distance = Vector3.Distance(item.Center(), emitter.transform.position);
    Console.WriteLine($"  {item.UIData.itemName,-20} {distance,5:F1} m from the heat: level {item.GetData<IntItemData>(DataEntryKey.CookedAmount).Value}");
}

static Item Food(string name, float x)
{
    var go = new GameObject(name);
    go.transform.position = new Vector3(x, 0f, 0f);
    go.AddComponent<PhotonView>();
    var item = go.AddComponent<Item>();
    item.UIData.itemName = name;
    item.data.data[DataEntryKey.CookedAmount] = new IntItemData();
    go.AddComponent<ItemCooking>();
    return item;
}
