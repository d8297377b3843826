/*
 * Builds a network prefab for each catalogue entry at runtime by copying parts of vanilla items:
 * audio settings, the scan node and the item properties. Build picks a gift template and a large
 * two-handed template from the registered network prefabs, then runs BuildOne for each entry under
 * a hidden, inactive container that survives scene loads. Each finished prefab and its Item are
 * stored on the entry and registered with the NetworkManager, and AddToItemList later adds those
 * Items to the round's item list.
 */
using HarmonyLib;
using Presents.Rules;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Presents;

internal static class Registry
{
    static GameObject _container;

    internal static void Build()
    {
        // Once the container exists, later calls do nothing, so the prefabs are built only once.
        if (_container) return;
        var nm = NetworkManager.Singleton;
        if (!nm) { Plugin.Log.LogError("No NetworkManager at GameNetworkManager.Start."); return; }

        // Candidates need item properties, a scan node (inactive children count) and an
        // AudioSource, because BuildOne copies from each of these.
        var items = nm.NetworkConfig.Prefabs.Prefabs.Select(p =>
            p.Prefab ? p.Prefab.GetComponent<GrabbableObject>() : null)
            .Where(g => g && g.itemProperties && g.GetComponentInChildren<ScanNodeProperties>(true) &&
                        g.GetComponent<AudioSource>()).ToList();

        // A GiftBoxItem is preferred, otherwise the first scrap item found.
        var gift = items.FirstOrDefault(g => g is GiftBoxItem) ?? items.FirstOrDefault(g => g.itemProperties.isScrap);
        if (gift == null) { Plugin.Log.LogError("No vanilla Gift to base the presents on."); return; }
        // The big template is only used for its grab animation on two-handed entries: a LungProp,
        // else the heaviest two-handed scrap, else the gift.
        var big = items.FirstOrDefault(g => g is LungProp)
            ?? items.Where(g => g.itemProperties.isScrap && g.itemProperties.twoHanded)
                    .OrderByDescending(g => g.itemProperties.weight).FirstOrDefault()
            ?? gift;

        _container = new GameObject("Presents.Prefabs");
        _container.hideFlags = HideFlags.HideAndDontSave;
        // With the parent inactive, the template prefabs under it are inactive in the hierarchy
        // and their components do not run.
        _container.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(_container);

        foreach (var def in Catalog.Items)
        {
            // Each entry is built inside its own try, so one failure leaves the other entries
            // built.
            try { BuildOne(def, gift, big, nm); }
            catch (Exception e) { Plugin.Log.LogError($"{def.Key} failed to build: {e}"); }
        }
    }

    static void BuildOne(ItemDef def, GrabbableObject gift, GrabbableObject big, NetworkManager nm)
    {
        // ---ROOT--------------------------------------------------------------
        var root = new GameObject("Presents." + def.Key);
        root.transform.SetParent(_container.transform, false);
        root.layer = gift.gameObject.layer;
        root.tag = gift.gameObject.tag;

        var net = root.AddComponent<NetworkObject>();
        net.AutoObjectParentSync = false;
        net.DontDestroyWithOwner = true;
        // The id comes from a fixed string plus the key, so host and clients derive the same hash
        // for the same entry whatever the build order.
        AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash")
            .SetValue(net, StableHash("prirovan.naughtyornice." + def.Key));

        CopyAudio(gift.GetComponent<AudioSource>(), root);

        // ---MODEL-------------------------------------------------------------
        var model = new GameObject("Model");
        model.transform.SetParent(root.transform, false);
        var renderer = Assets.BuildModel(def, model.transform, out Vector3 size);
        // Model parts take the root's layer so the whole present sits on the gift's layer.
        foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = root.layer;

        // ---COLLIDER----------------------------------------------------------
        var col = root.AddComponent<BoxCollider>();
        // The box rests on the floor: its centre is at half the model height, and the padding adds
        // 0.02 on each side.
        col.center = new Vector3(0, size.y / 2, 0);
        col.size = size + Vector3.one * 0.04f;
        var bodyCol = gift.GetComponent<Collider>();
        col.isTrigger = bodyCol && bodyCol.isTrigger;

        // ---SCAN NODE---------------------------------------------------------
        var scan = UnityEngine.Object.Instantiate(gift.GetComponentInChildren<ScanNodeProperties>(true).gameObject,
            root.transform, false).GetComponent<ScanNodeProperties>();
        // The scan node sits at the collider's centre.
        scan.transform.localPosition = col.center;
        scan.headerText = def.Name;
        scan.subText = "Value: $0";                       // SetScrapValue fills in the real number
        scan.scrapValue = 0;
        scan.nodeType = 2;

        // ---ITEM PROPERTIES---------------------------------------------------
        var item = UnityEngine.Object.Instantiate(gift.itemProperties);
        item.name = "Presents" + def.Key;
        item.itemName = def.Name;
        item.itemId = def.ItemId;
        item.spawnPrefab = root;
        item.isScrap = true;
        item.twoHanded = def.TwoHanded;
        item.twoHandedAnimation = def.TwoHanded;
        Assets.Hold(size, def.TwoHanded, out var offset, out var rotation);
        item.positionOffset = offset;
        item.rotationOffset = rotation;
        if (def.TwoHanded) { item.grabAnim = big.itemProperties.grabAnim; item.grabAnimationTime = big.itemProperties.grabAnimationTime; }
        // For example, 21 pounds gives a weight of 1 + 21/105 = 1.2.
        item.weight = 1f + def.Pounds / 105f;

        // Presents take their band from their kind; other entries use the loot band, or the coal
        // band for the coal entry.
        var band = def.Kind.HasValue ? Table.ShutRange(def.Kind.Value)
                                     : Table.LootRange(def == Catalog.Coal ? Outcome.Coal : Outcome.Loot);
        // Each band edge goes through Raw, so a $10 edge becomes a stored value of 25.
        item.minValue = Raw(band.Min);
        item.maxValue = Raw(band.Max);
        item.creditsWorth = 0;
        item.canBeGrabbedBeforeGameStart = true;
        item.itemSpawnsOnGround = true;

        item.isConductiveMetal = false;
        item.isDefensiveWeapon = false;
        item.requiresBattery = false;
        item.itemIsTrigger = false;
        item.automaticallySetUsingPower = true;
        // Hold-to-use and a saved item variable apply only to presents.
        item.holdButtonUse = def.Kind.HasValue;
        item.syncUseFunction = false;
        item.syncInteractLRFunction = false;
        item.saveItemVariable = def.Kind.HasValue;

        item.meshVariants = new Mesh[0];
        item.materialVariants = new Material[0];
        item.spawnPositionTypes = new List<ItemGroup>();  // never placed by the standard spawner
        item.restingRotation = Vector3.zero;
        item.floorYOffset = 0;
        item.verticalOffset = 0.01f;
        item.toolTips = def.Kind.HasValue ? new[] { "Open (hold) : [LMB]", "Shake : [Q/E]" } : new string[0];

        var icon = Assets.Icon(def);
        // Without an icon from Assets, the icon copied from the gift stays.
        if (icon) item.itemIcon = icon;

        // ---COMPONENT---------------------------------------------------------
        GrabbableObject behaviour;
        // Entries with a kind get a PresentItem that knows its kind and model, and all others
        // become a plain PhysicsProp.
        if (def.Kind.HasValue)
        {
            var p = root.AddComponent<PresentItem>();
            p.Kind = def.Kind.Value;
            p.Model = model.transform;
            behaviour = p;
        }
        else behaviour = root.AddComponent<PhysicsProp>();
        behaviour.itemProperties = item;
        behaviour.grabbable = true;
        behaviour.grabbableToEnemies = true;
        behaviour.isInFactory = true;
        // The cast yields null if the built renderer is not a MeshRenderer.
        behaviour.mainObjectRenderer = renderer as MeshRenderer;

        def.Prefab = root;
        def.Item = item;
        nm.AddNetworkPrefab(root);
    }

    /// <summary>
    /// Divides by 0.4 and rounds to the nearest integer: 7 dollars gives 17.5, which rounds to 18.
    /// </summary>
    private static int Raw(int dollars) => Mathf.RoundToInt(dollars / 0.4f);

    internal static void AddToItemList(StartOfRound sor)
    {
        if (!sor || !sor.allItemsList || sor.allItemsList.itemsList == null) return;
        // The Contains check keeps entries from being added twice when Awake runs again on the
        // same list.
        foreach (var def in Catalog.Items)
            if (def.Item && !sor.allItemsList.itemsList.Contains(def.Item))
                sor.allItemsList.itemsList.Add(def.Item);
    }

    static void CopyAudio(AudioSource src, GameObject go)
    {
        var a = go.AddComponent<AudioSource>();
        a.playOnAwake = false;
        a.outputAudioMixerGroup = src.outputAudioMixerGroup;
        // The copy is always fully 3D, whatever the source's blend.
        a.spatialBlend = 1f;
        a.rolloffMode = src.rolloffMode;
        a.minDistance = src.minDistance;
        a.maxDistance = src.maxDistance;
        a.dopplerLevel = src.dopplerLevel;
        // The rolloff curve is copied only when the source uses a custom one.
        if (src.rolloffMode == AudioRolloffMode.Custom)
            a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, src.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
    }

    static uint StableHash(string s)
    {
        // The hash is the first four bytes of the MD5 of the UTF-8 string, read as a uint.
        using var md5 = System.Security.Cryptography.MD5.Create();
        return BitConverter.ToUInt32(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(s)), 0);
    }
}
