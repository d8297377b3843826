/*
 * Carries each outcome the host decides to every client and applies it on both ends. Each
 * Broadcast method writes a fixed field sequence under a named message, then calls the same
 * handler directly on the host. Register installs readers that read those fields back in the same
 * order and call those handlers. Loot messages start a coroutine on Runner that waits for the
 * spawned item to exist on this machine before setting its value, flags and fall. A reader and its
 * writer must always change together.
 */
using System.Collections;
using GameNetcodeStuff;
using Presents.Rules;
using Unity.Netcode;
using UnityEngine;

namespace Presents;

// What the host tells everyone else, and its receiving end. Each message carries what the host
// rolled, so the outcome that comes out on the far side is the outcome that was rolled.
internal static class OutcomeNet
{
    /// <summary>
    /// Every message name carries this prefix, keeping it apart from other named messages.
    /// </summary>
    private const string P = "Presents.";
    private const string MLoot = P + "Loot";
    private const string MReveal = P + "Reveal";
    private const string MWarning = P + "Warning";
    private const string MBuff = P + "Buff";
    private const string MHazard = P + "Hazard";
    private const string MList = P + "List";

    // Flags, packed into one byte of the loot message.
    private const byte OnShip = 1;
    /// <summary>
    /// OnShip makes Land read the position as ship-local and parent the item to the ship. InRoom
    /// marks it as in the ship room. InFactory sets isInFactory. Kept marks it persisted and keeps
    /// its value out of the level total.
    /// </summary>
    private const byte InRoom = 2;
    private const byte InFactory = 4;
    private const byte Kept = 8;

    internal static void Register()
    {
        Net.FromHost(MLoot, r =>
        {
            // The read order must match SendLoot's write order: id, value, position, flags,
            // player.
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out int value);
            r.ReadValueSafe(out Vector3 at);
            r.ReadValueSafe(out byte flags);
            r.ReadValueSafe(out int player);
            Runner.Instance.StartCoroutine(Land(id, value, at, flags, player));
        });
        Net.FromHost(MReveal, r =>
        {
            // Kind and outcome arrive as single bytes and the look seed as 16 bits, matching how
            // BroadcastReveal narrows them.
            r.ReadValueSafe(out byte kind);
            r.ReadValueSafe(out byte outcome);
            r.ReadValueSafe(out ushort look);
            r.ReadValueSafe(out Vector3 at);
            r.ReadValueSafe(out int player);
            Reveal((PresentKind)kind, (Outcome)outcome, look, at, player);
        });
        Net.FromHost(MWarning, r =>
        {
            r.ReadValueSafe(out ushort look);
            r.ReadValueSafe(out Vector3 from);
            r.ReadValueSafe(out Vector3 to);
            r.ReadValueSafe(out float seconds);
            Warning(look, from, to, seconds);
        });
        Net.FromHost(MBuff, r =>
        {
            r.ReadValueSafe(out byte buff);
            r.ReadValueSafe(out int player);
            r.ReadValueSafe(out float seconds);
            // The player travels as an index and is resolved back to a controller with Net.Player
            // on each machine.
            OutcomeLocal.Buff((Outcome)buff, Net.Player(player), seconds);
        });
        Net.FromHost(MHazard, r =>
        {
            r.ReadValueSafe(out byte hazard);
            r.ReadValueSafe(out Vector3 at);
            r.ReadValueSafe(out float seconds);
            OutcomeLocal.Hazard((Outcome)hazard, at, seconds);
        });
        Net.FromHost(MList, r =>
        {
            r.ReadValueSafe(out int count);
            r.ReadValueSafe(out int value);
            OutcomeLocal.List(count, value);
        });
    }

    internal static void BroadcastReveal(Opening o)
    {
        int player = Net.IndexOf(o.Opener);
        // The fields written total 20 bytes: 1 + 1 + 2 + 12 for the Vector3 + 4.
        Net.ToClients(MReveal, 32, w =>
        {
            byte kind = (byte)o.Kind;
            w.WriteValueSafe(in kind);
            byte outcome = (byte)o.Outcome;
            w.WriteValueSafe(in outcome);
            ushort look = (ushort)o.LookSeed;
            w.WriteValueSafe(in look);
            w.WriteValueSafe(in o.Position);
            w.WriteValueSafe(in player);
        });
        // The host runs the same handler right after sending, so its result follows the same path
        // as the clients'.
        Reveal(o.Kind, o.Outcome, o.LookSeed, o.Position, player);
    }

    internal static void BroadcastWarning(int look, Vector3 from, Vector3 to, float seconds)
    {
        // 2 + 12 + 12 + 4 = 30 bytes are written against the 40 passed.
        Net.ToClients(MWarning, 40, w =>
        {
            ushort seed = (ushort)look;
            w.WriteValueSafe(in seed);
            w.WriteValueSafe(in from);
            w.WriteValueSafe(in to);
            w.WriteValueSafe(in seconds);
        });
        Warning(look, from, to, seconds);
    }

    internal static void BroadcastBuff(Outcome buff, int player, float seconds)
    {
        // 1 + 4 + 4 = 9 bytes are written against the 16 passed.
        Net.ToClients(MBuff, 16, w =>
        {
            byte kind = (byte)buff;
            w.WriteValueSafe(in kind);
            w.WriteValueSafe(in player);
            w.WriteValueSafe(in seconds);
        });
        OutcomeLocal.Buff(buff, Net.Player(player), seconds);
    }

    internal static void BroadcastHazard(Outcome hazard, Vector3 at, float seconds)
    {
        // 1 + 12 + 4 = 17 bytes are written against the 24 passed.
        Net.ToClients(MHazard, 24, w =>
        {
            byte kind = (byte)hazard;
            w.WriteValueSafe(in kind);
            w.WriteValueSafe(in at);
            w.WriteValueSafe(in seconds);
        });
        OutcomeLocal.Hazard(hazard, at, seconds);
    }

    internal static void BroadcastList(int count, int value)
    {
        // Two ints fill the 8 bytes passed exactly.
        Net.ToClients(MList, 8, w =>
        {
            w.WriteValueSafe(in count);
            w.WriteValueSafe(in value);
        });
        OutcomeLocal.List(count, value);
    }

    internal static void BroadcastLoot(GrabbableObject g, int value, Vector3 at, Opening o, bool kept)
    {
        // Bits are combined with OR, so a present on the ship and inside the room sends 1 | 2 = 3,
        // or 11 when also kept.
        byte flags = 0;
        if (o.OnShip)
        {
            flags |= OnShip;
        }

        if (o.InShip)
        {
            flags |= InRoom;
        }

        if (!o.Outside)
        {
            flags |= InFactory;
        }

        if (kept)
        {
            flags |= Kept;
        }

        // at is sent unchanged, but when OnShip is set Land reads it relative to the ship
        // transform, so the caller must pass ship-local coordinates in that case.
        SendLoot(g, value, at, flags, Net.IndexOf(o.Opener));
    }

    internal static void BroadcastKept(GrabbableObject g, int value, Vector3 world)
    {
        // The world point is converted to ship-local first because OnShip is set, giving flags 1 |
        // 2 | 8 = 11 and a player index of -1.
        SendLoot(g, value, StartOfRound.Instance.elevatorTransform.InverseTransformPoint(world), OnShip | InRoom | Kept, -1);
    }

    private static void SendLoot(GrabbableObject g, int value, Vector3 at, byte flags, int player)
    {
        ulong id = g.NetworkObjectId;
        // 8 + 4 + 12 + 1 + 4 = 29 bytes are written against the 32 passed.
        Net.ToClients(MLoot, 32, w =>
        {
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in value);
            w.WriteValueSafe(in at);
            w.WriteValueSafe(in flags);
            w.WriteValueSafe(in player);
        });
        // The host runs the same coroutine on its own copy of the item.
        Runner.Instance.StartCoroutine(Land(id, value, at, flags, player));
    }

    // Waits for the spawned item to show up here, then gives it its value and drops it where it belongs.
    private static IEnumerator Land(ulong id, int value, Vector3 at, byte flags, int player)
    {
        NetworkObject no = null;
        // Stops waiting after 8 s of real time or when offline; no then stays null and the item is
        // left untouched.
        float until = Time.realtimeSinceStartup + 8f;
        while (Net.Online && Time.realtimeSinceStartup < until && !Net.NM.SpawnManager.SpawnedObjects.TryGetValue(id, out no))
        {
            yield return null;
        }

        if (no == null)
        {
            yield break;
        }

        yield return null;
        yield return null;

        var item = no != null ? no.GetComponent<GrabbableObject>() : null;
        if (item == null || item.itemProperties == null)
        {
            yield break;
        }

        bool scrap = item.itemProperties.isScrap;
        if (scrap)
        {
            item.SetScrapValue(value);
        }

        // A kept item is marked to persist and adds nothing to the level total; otherwise a scrap
        // item adds its value there.
        if ((flags & Kept) != 0)
        {
            item.scrapPersistedThroughRounds = true;
        }
        else if (scrap)
        {
            RoundManager.Instance.totalScrapValueInLevel += value;
        }

        item.isInFactory = (flags & InFactory) != 0;
        // A held item keeps the value and flags set above but is not moved.
        if (item.isHeld || item.isHeldByEnemy)
        {
            yield break;
        }

        Transform ship = (flags & OnShip) != 0 ? StartOfRound.Instance.elevatorTransform : null;
        if (ship != null)
        {
            // worldPositionStays is true, so attaching the item to the ship does not move it.
            item.transform.SetParent(ship, true);
        }

        Vector3 from = ship != null ? ship.TransformPoint(at) : at;
        Vector3 floor = item.GetItemFloorPosition(from);
        Transform parent = item.transform.parent;
        // The fall start and floor target are stored relative to the item's current parent, which
        // is the ship when OnShip is set. Resetting fallTime and the two landing flags makes the
        // item fall from the sent point to the floor below it.
        item.startFallingPosition = parent != null ? parent.InverseTransformPoint(from) : from;
        item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
        item.fallTime = 0f;
        item.hasHitGround = false;
        item.reachedFloorTarget = false;

        if ((flags & InRoom) != 0)
        {
            // With a resolved opener, the game's SetItemInElevator records the item; otherwise
            // only the two flags are set directly.
            PlayerControllerB opener = Net.Player(player);
            if (opener != null)
            {
                opener.SetItemInElevator(true, true, item);
            }
            else
            {
                item.isInElevator = true;
                item.isInShipRoom = true;
            }

            if ((flags & Kept) == 0 && RoundManager.Instance != null)
            {
                // Kept items are not collected again as new scrap for this round.
                RoundManager.Instance.CollectNewScrapForThisRound(item);
            }
        }
        else if (ship != null)
        {
            // An item on the ship but outside the room only gets isInElevator.
            item.isInElevator = true;
        }
    }

    private static void Reveal(PresentKind kind, Outcome outcome, int look, Vector3 at, int player)
    {
        PlayerControllerB opener = Net.Player(player);
        // Listeners receive the reveal event before the local outcome runs.
        FxHooks.RaiseRevealed(new RevealInfo { Kind = kind, Outcome = outcome, LookSeed = look, Position = at, Opener = opener });
        OutcomeLocal.Reveal(outcome, at, opener);
    }

    private static void Warning(int look, Vector3 from, Vector3 to, float seconds)
    {
        FxHooks.RaiseWarning(new WarningInfo { LookSeed = look, From = from, Toward = to, Seconds = seconds });
    }
}
