// Stand-in for the game: items, their properties, scan nodes and scrap spots.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;

/// <summary>
/// Imitates the game's item data and the networked base class for pickups. An unheld
/// GrabbableObject falls over half a second, eased by the square of fallTime, to the floor found by
/// a raycast cast down from just above it; a held one with a holder is placed at that player each
/// frame instead. SetScrapValue copies the price into any child scan node. Once the object is
/// spawned and has item properties, Engine.Say reports that it appeared, and then reports each
/// later change of price. Non-scrap items, and scrap that already has a price, are reported at
/// network spawn; other scrap is reported at its first SetScrapValue.
/// </summary>
public class ItemGroup : ScriptableObject { }

public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class Item : ScriptableObject
{
    public string itemName;
    public int itemId;
    public GameObject spawnPrefab;
    public bool isScrap, twoHanded, twoHandedAnimation, canBeGrabbedBeforeGameStart, itemSpawnsOnGround = true;
    public bool isConductiveMetal, isDefensiveWeapon, requiresBattery, itemIsTrigger, automaticallySetUsingPower;
    public bool holdButtonUse, syncUseFunction, syncInteractLRFunction, saveItemVariable;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public string grabAnim;
    public float grabAnimationTime, weight = 1f, verticalOffset = 0.05f;
    public int minValue, maxValue, creditsWorth, floorYOffset;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public string[] toolTips = new string[0];
    public Sprite itemIcon;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int scrapValue, nodeType, maxRange = 13;
}

public class RandomScrapSpawn : MonoBehaviour
{
    public float itemSpawnRange;
    public bool spawnUsed, spawnedItemsCopyPosition;
}

/// <summary>Anything a player can pick up; lives on the network so every peer has a copy.</summary>
public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool grabbable = true, grabbableToEnemies = true, deactivated, isBeingUsed;
    public bool isHeld, isPocketed, isHeldByEnemy, scrapPersistedThroughRounds;
    public PlayerControllerB playerHeldBy;
    public bool isInFactory, isInElevator, isInShipRoom;
    public float fallTime;
    public Vector3 startFallingPosition, targetFloorPosition;
    public bool hasHitGround, reachedFloorTarget;
    public Transform radarIcon;
    public MeshRenderer mainObjectRenderer;
    [NonSerialized] bool _said;

    public virtual void Start()
    {
        if (fallTime >= 1f) { hasHitGround = reachedFloorTarget = true; return; }
        // Items placed in the air come down to the floor below them.
        Vector3 floor = GetItemFloorPosition(transform.position);
        var parent = transform.parent;
        startFallingPosition = transform.localPosition;
        targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
    }

    public virtual void Update()
    {
        if (FollowHolder()) return;
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime / 0.5f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime * fallTime);
            if (fallTime >= 1f) hasHitGround = reachedFloorTarget = true;
        }
    }

    /// <summary>Held items ride in the holder's hand; pocketed ones travel with them unseen.</summary>
    internal bool FollowHolder()
    {
        if (!isHeld || playerHeldBy == null) return false;
        var p = playerHeldBy.transform;
        transform.position = isPocketed ? p.position + Vector3.up : p.position + p.forward * 0.5f + Vector3.up * 1.1f;
        transform.rotation = p.rotation;
        return true;
    }

    public Vector3 GetItemFloorPosition(Vector3 startPosition = default)
    {
        if (startPosition == Vector3.zero) startPosition = transform.position;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : GameWorld.Mask;
        float lift = itemProperties != null ? itemProperties.verticalOffset : 0f;
        return Physics.Raycast(startPosition + Vector3.up * 0.1f, Vector3.down, out RaycastHit hit, 80f, mask, QueryTriggerInteraction.Ignore)
            ? hit.point + Vector3.up * lift : startPosition;
    }

    public virtual void EquipItem() => EnableItemMeshes(true);
    public virtual void PocketItem() => EnableItemMeshes(false);
    public virtual void DiscardItem() { if (playerHeldBy != null) playerHeldBy.activatingItem = false; EnableItemMeshes(true); }
    public virtual void ItemActivate(bool used, bool buttonDown = true) { }
    public virtual void ItemInteractLeftRight(bool right) { }
    public virtual int GetItemDataToSave() => 0;
    public virtual void LoadItemSaveData(int saveData) { }

    public virtual void EnableItemMeshes(bool enable)
    {
        foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetScrapValue(int setValueTo)
    {
        bool changed = scrapValue != setValueTo;
        scrapValue = setValueTo;
        var scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (scan != null) { scan.scrapValue = setValueTo; scan.subText = "Value: $" + setValueTo; }
        // What a player sees: the item showing up with its price, then any later change of price.
        if (!IsSpawned || itemProperties == null) return;
        if (!_said) Announce();
        else if (changed) Engine.Say($"value {itemProperties.itemName} #{NetworkObjectId} ${scrapValue}");
    }

    void Announce()
    {
        _said = true;
        Engine.Say($"spawned {itemProperties.itemName} #{NetworkObjectId} ${scrapValue}");
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();
        if (radarIcon == null) radarIcon = new GameObject("Radar icon").transform;
        // Scrap waits for its value (SetScrapValue); tools show at once.
        if (itemProperties != null && (!itemProperties.isScrap || scrapValue != 0)) Announce();
    }

    public override void OnNetworkDespawn()
    {
        GameSync.LeaveHolder(this);
        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        GameSync.LeaveHolder(this);
        if (radarIcon != null) Destroy(radarIcon.gameObject);
        base.OnDestroy();
    }
}

public class PhysicsProp : GrabbableObject { }

public class LungProp : GrabbableObject { }

/// <summary>The game's own present; it holds the index of an item in the item list.</summary>
public class GiftBoxItem : GrabbableObject
{
    public int objectInPresentIndex;
    public Item objectInPresentItem;

    public override int GetItemDataToSave() => objectInPresentIndex;

    public override void LoadItemSaveData(int saveData)
    {
        objectInPresentIndex = saveData;
        var all = StartOfRound.Instance != null ? StartOfRound.Instance.allItemsList.itemsList : null;
        objectInPresentItem = all != null && saveData >= 0 && saveData < all.Count ? all[saveData] : null;
    }
}
