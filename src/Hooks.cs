/*
 * Harmony hooks tie the presents into the game's lifecycle: the prefabs are built once when the
 * game's network manager starts, added to the round's item list when the round object wakes, and
 * placed by the host after each level's scrap has spawned. A second class rewrites the scrap
 * spawner so that, while presents-only is active on the host, each spawned scrap prefab can be
 * swapped for a present, which is then priced before the spawned values are synced.
 */
using HarmonyLib;
using Presents.Rules;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using Unity.Netcode;
using UnityEngine;

namespace Presents;

[HarmonyPatch]
internal static class Patches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    [HarmonyPostfix]
    static void GnmStart()
    {
        // Errors are logged instead of thrown so that a failed build does not break the game's own
        // Start.
        try { Registry.Build(); }
        catch (Exception e) { Plugin.Log.LogError($"Presents failed to build: {e}"); }
    }

    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    [HarmonyPostfix]
    [HarmonyPriority(Priority.Last)]
    static void SorAwake(StartOfRound __instance)
    {
        Registry.AddToItemList(__instance);
        HostSide.NewLobby();
    }

    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    [HarmonyPostfix]
    static void ScrapSpawned()
    {
        // When presents-only is active, the spawner has already turned ordinary scrap into
        // presents, so no extra ones are placed.
        if (!Net.IsHost || PresentsOnly.Active) return;
        try { Spawner.PlaceDay(); }
        catch (Exception e) { Plugin.Log.LogError($"Placing the presents failed: {e}"); }
    }

    [HarmonyPatch(typeof(TimeOfDay), "OnDayChanged")]
    [HarmonyPostfix]
    static void DayChanged()
    {
        if (Net.IsHost) HostSide.NewDay();
    }

    [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.SetScrapValue))]
    [HarmonyPostfix]
    static void ValueSet(GrabbableObject __instance)
    {
        // Only presents react, so their scan node text follows the value that was just set.
        if (__instance is PresentItem p) p.RefreshScan();
    }

    [HarmonyPatch(typeof(StartOfRound), "SyncShipUnlockablesServerRpc")]
    [HarmonyPrefix]
    static void SyncBegins() => PresentItem.SyncingToClients = true;

    /// <summary>
    /// A finalizer runs even when the RPC throws, so the flag set by the prefix is always cleared.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "SyncShipUnlockablesServerRpc")]
    [HarmonyFinalizer]
    static void SyncEnds() => PresentItem.SyncingToClients = false;
}

[HarmonyPatch]
internal static class PresentsOnly
{
    static bool _hooked;

    /// <summary>
    /// All three must hold: the transpiler found its spot, this peer is the host, and the option is
    /// on.
    /// </summary>
    internal static bool Active => _hooked && Net.IsHost && Options.PresentsOnly;

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(RoundManager), "SpawnScrapInLevel")]
    static IEnumerable<CodeInstruction> ReplacePrefab(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var prefab = AccessTools.Field(typeof(Item), nameof(Item.spawnPrefab));
        var from = list.FindIndex(c => c.LoadsField(prefab));
        // Hooking needs exactly one load of Item.spawnPrefab, meaning the first match is also the
        // last. With none or several, the method is left unchanged and presents-only stays off.
        _hooked = from >= 0 && list.FindLastIndex(c => c.LoadsField(prefab)) == from;
        // The call goes right after the load, so ChoosePrefab takes the loaded prefab off the
        // stack and the spawner then uses whatever it returns.
        if (_hooked)
            list.Insert(from + 1, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(PresentsOnly), nameof(ChoosePrefab))));
        else
            Plugin.Log.LogError("Could not identify the normal scrap prefab. Presents only is unavailable.");
        return list;
    }

    static GameObject ChoosePrefab(GameObject original)
    {
        if (!Active) return original;
        // A weighted kind is picked from a Unity random draw, and the original prefab is kept if
        // that kind's prefab was never built.
        return Catalog.Of(PresentRules.ReplacementKind(UnityEngine.Random.Range(1, int.MaxValue),
            Options.Weights)).Prefab ?? original;
    }

    // After the scrap’s own value is given but before amounts are recorded.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    [HarmonyPatch(typeof(RoundManager), "waitForScrapToSpawnToSync")]
    static void PricePresents(RoundManager __instance, NetworkObjectReference[] spawnedScrap, int[] scrapValues)
    {
        if (!Active) return;
        for (int i = 0; i < spawnedScrap.Length; i++)
        {
            if (spawnedScrap[i].TryGet(out var obj) && obj.TryGetComponent(out PresentItem p))
            {
                int v = PresentRules.ShutValue(p.Kind, p.Seed, __instance.scrapValueMultiplier, Options.ValueMultiplier);
                p.SetScrapValue(v);
                // Writing into scrapValues keeps the amounts the game records in line with the
                // present's own value.
                scrapValues[i] = v;
                Net.BroadcastState(p);
            }
        }
    }
}
