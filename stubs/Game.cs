/*
 * Stand-in for the game's own types, which cannot be had here: items and their data, item
 * cooking, characters and what they hold, backpacks and their visuals, and status emitters. Only
 * the members the plug-in calls, plus the fields a host sets. Methods that the plug-in patches
 * with Harmony are declared on their type and never inlined.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held, Backpack }

public enum DataEntryKey { CookedAmount }

public abstract class DataEntry { }

public class IntItemData : DataEntry
{
    public int Value;
}

public class ItemInstanceData
{
    public Guid guid = Guid.NewGuid();
    public Dictionary<DataEntryKey, DataEntry> data = new Dictionary<DataEntryKey, DataEntry>();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntry
    {
        value = data.TryGetValue(key, out var entry) ? entry as T : null;
        return value != null;
    }
}

public class ItemUIData
{
    public string itemName;
}

public class Item : MonoBehaviourPun
{
    /// <summary>Every item that is spawned; an item leaves it when destroyed.</summary>
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();

    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
    public Character holderCharacter;
    public Character trueHolderCharacter;
    public ItemInstanceData data = new ItemInstanceData();

    private void Awake() => ALL_ACTIVE_ITEMS.Add(this);
    private void OnDestroy() => ALL_ACTIVE_ITEMS.Remove(this);

    public Vector3 Center() => transform.position;

    /// <summary>The item's entry under the key, or null when it has none; an entry of another type throws InvalidCastException.</summary>
    public T GetData<T>(DataEntryKey key) where T : DataEntry => data.data.TryGetValue(key, out var entry) ? (T)entry : null;
}

public class Backpack : Item { }

public class ItemCooking : MonoBehaviourPun
{
    public bool canBeCooked = true;

    /// <summary>True while the cooking smoke plays.</summary>
    public bool smoking;

    public Item item => GetComponent<Item>();

    /// <summary>0 starts the cooking smoke, 1 stops it, 2 finishes one cooking step.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCookingStateRPC(int newState)
    {
        if (newState == 0) smoking = true;
        else if (newState == 1) CancelCookingVisuals();
        else if (newState == 2) FinishCooking();
    }

    /// <summary>Adds one cooked level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishCooking()
    {
        var cooked = item.GetData<IntItemData>(DataEntryKey.CookedAmount);
        if (cooked == null) item.data.data[DataEntryKey.CookedAmount] = cooked = new IntItemData();
        cooked.Value++;
    }

    public void CancelCookingVisuals() => smoking = false;

    /// <summary>Shows the model of the current cooked level; drawing it is the renderer's, not modelled here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCookedBehavior() { }
}

public class Character : MonoBehaviour
{
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName;

    public Vector3 Center => transform.position;

    private void Awake() => AllCharacters.Add(this);
    private void OnDestroy() => AllCharacters.Remove(this);
}

/// <summary>Add it after the Character on the same object.</summary>
public class CharacterItems : MonoBehaviour
{
    private Character character;
    private Optionable<byte> currentSelectedSlot;

    private void Awake() => character = GetComponent<Character>();

    /// <summary>
    /// Selects the slot (a negative one selects none) and puts the item with that view ID into the
    /// character's hands. An item that leaves the hands is put away into its slot, which despawns it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlotRpc(int slotID, int objectViewID)
    {
        currentSelectedSlot = slotID < 0 ? Optionable<byte>.None : Optionable<byte>.Some((byte)slotID);
        foreach (var held in Item.ALL_ACTIVE_ITEMS.Where(i => i.trueHolderCharacter == character && i.itemState == ItemState.Held).ToArray())
        {
            if (held.photonView?.ViewID != objectViewID) UnityEngine.Object.Destroy(held.gameObject);
        }
        var item = PhotonView.Find(objectViewID)?.GetComponent<Item>();
        if (item == null) return;
        item.itemState = ItemState.Held;
        item.holderCharacter = character;
        item.trueHolderCharacter = character;
    }
}

public class ItemSlot
{
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty() => prefab == null;
}

public class BackpackData : DataEntry
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot(), new ItemSlot() };

    /// <summary>Writes each slot (occupied flag, then name, guid and cooked level) for sending.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SerializeValue(BinaryWriter writer)
    {
        foreach (var slot in itemSlots)
        {
            writer.Write(!slot.IsEmpty());
            if (slot.IsEmpty()) continue;
            writer.Write(slot.prefab.UIData.itemName ?? "");
            writer.Write(slot.data.guid.ToByteArray());
            writer.Write(slot.data.TryGetDataEntry(DataEntryKey.CookedAmount, out IntItemData cooked) ? cooked.Value : 0);
        }
    }
}

/// <summary>Shows a backpack's items; on a back it sits below the wearer's object.</summary>
public class BackpackVisuals : MonoBehaviour
{
    /// <summary>The visual copies of the items shown, by slot.</summary>
    public Dictionary<byte, Item> spawnedVisualItems = new Dictionary<byte, Item>();

    /// <summary>The data whose items are shown.</summary>
    public BackpackData backpackData;

    public BackpackData GetBackpackData() => backpackData;

    /// <summary>The wearer, or null when the backpack is not on a back.</summary>
    public Character GetCharacter() => GetComponentInParent<Character>();
}

public class CharacterAfflictions
{
    public enum STATUSTYPE { Cold, Hot }
}

public class StatusEmitter : MonoBehaviour
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float radius;
    public float innerFade;
    public float outerFade;
    public float amount;

    /// <summary>Affecting the characters in range is the game's; only the range test is modelled.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    /// <summary>True when a character is within radius plus outerFade.</summary>
    private bool InRange()
    {
        return Character.AllCharacters.Any(c => Vector3.Distance(c.Center, transform.position) <= radius + outerFade);
    }
}
