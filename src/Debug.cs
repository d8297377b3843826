using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using Rng = UnityEngine.Random;
using HolidayShared;
using Presents.Rules;

namespace Presents;

// Callable scenarios for testing on a moon without waiting for the game's
// rolls. Every entry point returns a message for whoever asked, rather than
// logging, so a menu button or a console can show it.
public static class Debug
{
    // Test overrides for the next openings; null means off.
    public static Outcome? ForcedOutcome { get; internal set; }
    public static string ForcedEnemy { get; internal set; }

    // Why the commands can't run now, or null when they can.
    public static string Unavailable()
    {
        if (StartOfRound.Instance == null)
            return "join a lobby first";
        if (!Net.IsHost)
            return "the host decides";
        return null;
    }

    public static string UnavailableOffMoon()
    {
        string why = Unavailable();
        // Lobby and host reasons come first; the moon is checked only when those pass.
        return why ?? (!HostSide.OnActiveMoon() ? "land on a moon first" : null);
    }

    public static string SpawnPresent(PresentKind kind)
    {
        string why = Unavailable();
        if (why != null)
            return why;
        GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        // A present spawned in the ship is parented to the elevator so it moves with the ship.
        bool inShip = p.isInElevator || StartOfRound.Instance.inShipPhase;
        Vector3 at = p.transform.position + p.transform.forward * 1.2f + Vector3.up * 0.6f;
        // The int overload excludes the maximum, so the seed runs from 1 to int.MaxValue - 1 and
        // is never 0.
        PresentItem present = Spawner.Spawn(kind, at, p.transform.eulerAngles.y,
                                            Rng.Range(1, int.MaxValue), inShip ? StartOfRound.Instance.elevatorTransform : null);
        if (present == null)
            return "that present didn't build";
        // The present takes the player's inside-or-outside state.
        present.isInFactory = p.isInsideFactory;
        return Catalog.Name(kind) + " spawned";
    }

    public static string ForceOutcome(Outcome? outcome)
    {
        string why = Unavailable();
        if (why != null)
            return why;
        ForcedOutcome = outcome;
        return outcome == null ? "off" : "the next present opened gives " + outcome.Value;
    }

    public static string[] EnemyNames() => Enemies.Names();

    public static string ForceEnemy(string enemyType)
    {
        string why = Unavailable();
        if (why != null)
            return why;
        ForcedEnemy = enemyType;
        return enemyType == null ? "off" : "hostile presents spawn " + enemyType;
    }

    // Open what the local player is holding now; for exercising the outcomes
    // when there are no moon boxes handy.
    public static string OpenHeld()
    {
        // Lobby and host reasons win; the host side's reason to refuse an opening comes next.
        string why = Unavailable() ?? HostSide.WhyNotOpen();
        if (why != null)
            return why;
        GameNetcodeStuff.PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
        if (!(p.currentlyHeldObjectServer is PresentItem present) || present.Opened)
            return "hold a present first";
        HostSide.Accept(present, Net.LocalIdx);
        return "opened";
    }

    // Three random presents onto the active moon.
    public static string FillMoon()
    {
        string why = UnavailableOffMoon();
        if (why != null)
            return why;
        // The upper bound is excluded, so the kinds run from 0 to 5.
        var kinds = Enumerable.Range(0, 3).Select(_ => (PresentKind)Rng.Range(0, 6)).ToList();
        return Spawner.Place(kinds, Rng.Range(0, int.MaxValue)) + " presents placed";
    }

    public static string ResetHostile()
    {
        string why = Unavailable();
        if (why != null)
            return why;
        HostSide.HostileToday = 0;
        return "hostile count back to 0";
    }

    // Testing the game's Gift box: every spawned, unheld present in the ship
    // becomes one of the game's own Gift boxes, worth the same, holding one
    // piece of scrap from any moon's list, never another present or Gift box.
    public static string ShipPresentsToGifts()
    {
        string why = Unavailable();
        if (why != null)
            return why;
        List<Item> all = StartOfRound.Instance.allItemsList.itemsList;
        Item giftItem = all.FirstOrDefault(i => i != null && i.spawnPrefab != null
                                                       && i.spawnPrefab.GetComponent<GiftBoxItem>() != null);
        if (giftItem == null)
            return "the game has no Gift box";

        var inside = new List<int>();
        foreach (SelectableLevel level in StartOfRound.Instance.levels)
            foreach (SpawnableItemWithRarity s in level.spawnableScrap)
            {
                // The index into allItemsList is what the Gift is given as its save data, so only
                // listed items qualify.
                int index = all.IndexOf(s.spawnableItem);
                // Rarity 0, the Gift itself and our presents are left out. Items appearing on
                // several moons are added once per moon and picked more often.
                if (index >= 0 && s.rarity > 0 && s.spawnableItem != giftItem && !Ours(s.spawnableItem))
                    inside.Add(index);
            }
        if (inside.Count == 0)
            return "no scrap to put inside";

        int converted = 0, heldOff = 0;
        foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!(g is PresentItem) || !g.IsSpawned || g.deactivated)
                continue;
            if (!(g.isInShipRoom || g.isInElevator))
                continue;
            // Held presents are counted and left alone, so a player never loses what is in hand.
            if (g.isHeld)
            {
                heldOff++;
                continue;
            }
            Vector3 at = g.transform.position + Vector3.up * 0.1f;
            GameObject made = UnityEngine.Object.Instantiate(giftItem.spawnPrefab, at, g.transform.rotation,
                                                             StartOfRound.Instance.elevatorTransform);
            GrabbableObject gift = made.GetComponent<GrabbableObject>();
            gift.fallTime = 0f;
            gift.isInElevator = gift.isInShipRoom = true;
            gift.scrapPersistedThroughRounds = true;
            gift.LoadItemSaveData(inside[Rng.Range(0, inside.Count)]);
            gift.SetScrapValue(g.scrapValue);
            // The Gift is spawned with the value copied before the original is despawned.
            made.GetComponent<Unity.Netcode.NetworkObject>().Spawn(false);
            OutcomeNet.BroadcastKept(gift, g.scrapValue, at);
            g.NetworkObject.Despawn(true);
            converted++;
        }
        return converted + " turned into Gifts"
               + (heldOff > 0 ? "; put down the " + heldOff + " being held first" : "");
    }

    // Whether an Item is one of ours: a present, coal or socks.
    internal static bool Ours(Item item)
    {
        // Definitions without an Item never match, so a null item is never counted as ours.
        return Catalog.Items.Any(d => d.Item != null && d.Item == item);
    }
}
