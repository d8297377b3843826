/*
 * Applies each present outcome on this machine and keeps the timed ones running. Reveal, Buff,
 * Hazard and List receive values already decided. Buff and Hazard add entries to two static lists
 * and raise FxHooks start events. Tick walks those lists, ending entries whose time or conditions
 * have run out and raising the matching end events. Tick must be called repeatedly, or timed buffs
 * never end, hazard noises never sound, the sprint floor is never held and the end-of-course
 * explosion never happens.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Presents.Rules;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Presents;

// The outcomes themselves. Each of these runs on every machine: the host from its own rolls, everyone
// else from a message.
internal static class OutcomeLocal
{
    /// <summary>
    /// Null when there is no network manager, so a check like p == Me is then false for every
    /// player.
    /// </summary>
    private static PlayerControllerB Me => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    internal static void Reveal(Outcome outcome, Vector3 at, PlayerControllerB opener)
    {
        // P1 makes its noise on every machine, while P3 only acts on the machine whose local
        // player is the opener.
        if (outcome == Outcome.P1)
        {
            Noise(at, 20f, 0.7f);
        }
        else if (outcome == Outcome.P3 && opener != null && opener == Me)
        {
            Snowball(opener);
        }
    }

    // A noise that counts: inside the ship it is muffled while the hangar doors are closed.
    private static void Noise(Vector3 at, float range, float loudness)
    {
        var round = StartOfRound.Instance;
        // A missing ship bounds counts as outside, so the noise is never muffled in that case.
        bool inShip = round.shipBounds != null && round.shipBounds.bounds.Contains(at);
        RoundManager.Instance?.PlayAudibleNoise(at, range, loudness, 0, inShip && round.hangarDoorsClosed);
    }

    // Knocks the opener backward, unless a drop is close by.
    private static void Snowball(PlayerControllerB p)
    {
        // No push is applied while the player is dead, on a ladder, in an interaction or vehicle
        // animation, or airborne, and no camera shake happens either.
        if (p.isPlayerDead || p.isClimbingLadder || p.inSpecialInteractAnimation || p.inVehicleAnimation || !p.thisController.isGrounded)
        {
            return;
        }

        if (!Options.ReducedFlash)
        {
            HUDManager.Instance?.ShakeCamera(ScreenShakeType.Big);
        }

        // The shake above has already happened when a drop is found; only the push is skipped.
        if (DropWithin(p.transform.position, 4f))
        {
            return;
        }

        // Adds to any external force already present instead of replacing it.
        p.externalForceAutoFade += -p.transform.forward * 5f;
    }

    // Whether a straight drop is found within a few metres of where they stand, checked along
    // twelve directions around them.
    private static bool DropWithin(Vector3 feet, float range)
    {
        // Worked case: the eye point sits 0.8 m above the feet and the 12 directions are 30
        // degrees apart. If a wall is hit 2.6 m away, lowest becomes 2.5, so points at 0.5, 1.0
        // and on up to 2.5 m are probed. With nothing hit, all eight points out to 4 m are probed.
        // A 2.3 m downward ray from eye height reaches 1.5 m below the feet, so any probe that
        // misses counts as a drop.
        int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
        Vector3 eye = feet + Vector3.up * 0.8f;
        for (int shot = 0; shot < 12; shot++)
        {
            Vector3 dir = Quaternion.Euler(0f, shot * 30f, 0f) * Vector3.forward;
            // Taking 0.1 off the hit distance keeps the last probe in front of the surface that
            // was hit.
            float lowest = Physics.Raycast(eye, dir, out var above, range, mask, QueryTriggerInteraction.Ignore) ? above.distance - 0.1f : range;
            for (float along = 0.5f; along <= lowest; along += 0.5f)
            {
                if (!Physics.Raycast(eye + dir * along, Vector3.down, 2.3f, mask, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
            }
        }

        return false;
    }

    internal static void List(int count, int value)
    {
        // A count of zero shows a fixed line in place of the count and value.
        HUDManager.Instance?.DisplayTip("Santa's list", count == 0 ? "Nothing left to find." : $"{count} scrap left to find, worth ${value}.");
    }

    internal static void Buff(Outcome buff, PlayerControllerB p, float seconds)
    {
        if (p == null || p.isPlayerDead)
        {
            return;
        }

        // Healing happens before the duration check, so a B1 or B4 with zero seconds still heals.
        if (buff == Outcome.B1 || buff == Outcome.B4)
        {
            Heal(p);
        }

        var info = new BuffInfo { Buff = buff, Player = p, Seconds = seconds };
        // A non-positive duration is not tracked: the start and end events fire back to back, so
        // listeners still get a complete pair.
        if (seconds <= 0f)
        {
            FxHooks.RaiseBuff(info, true);
            FxHooks.RaiseBuff(info, false);
            return;
        }

        // Taking another of the same kind replaces the one the player already has.
        for (int i = _buffs.Count - 1; i >= 0; i--)
        {
            // Walking backwards lets EndBuff remove entries without skipping one. Each replaced
            // entry also loses its light and raises its end event.
            if (_buffs[i].Info.Player == p && _buffs[i].Info.Buff == buff)
            {
                EndBuff(i);
            }
        }

        var active = new ActiveBuff { Info = info, Until = Time.time + seconds };
        // Only B3 gets a light, and EndBuff destroys it along with the entry.
        if (buff == Outcome.B3)
        {
            active.Light = Glow(p);
        }

        _buffs.Add(active);
        FxHooks.RaiseBuff(info, true);

        // Only the affected player's own machine shows the tip. Any kind other than B3 or B2 gets
        // the Carol title and the running text.
        if (p == Me)
        {
            HUDManager.Instance?.DisplayTip(
                buff == Outcome.B3 ? "Warm glow" :
                buff == Outcome.B2 ? "Sugar rush" :
                "Carol",
                buff == Outcome.B3 ? "You light up the room for a while." :
                "You can run as far as you like for a while.");
        }
    }

    private static void Heal(PlayerControllerB p)
    {
        p.health = 100;
        // For another player only the health value and the injury flags change. The HUD calls and
        // MakeCriticallyInjured are kept for the local player.
        if (p != Me)
        {
            p.criticallyInjured = false;
            p.bleedingHeavily = false;
            return;
        }

        HUDManager.Instance?.UpdateHealthUI(100, false);
        HUDManager.Instance?.SetCracksOnVisor(100f);
        // The game's own method is called only when one of the two injury flags is actually set.
        if (p.criticallyInjured || p.bleedingHeavily)
        {
            p.MakeCriticallyInjured(false);
        }
    }

    // A soft warm light floating over the carrier's shoulder. Removed when the buff ends.
    private static Light Glow(PlayerControllerB p)
    {
        var go = new GameObject("Presents.Glow");
        // Parented with local coordinates, so the light follows the player 1.6 m up and 0.2 m
        // ahead of their origin.
        go.transform.SetParent(p.transform, false);
        go.transform.localPosition = new Vector3(0f, 1.6f, 0.2f);

        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.78f, 0.5f);
        light.range = 11f;
        light.shadows = LightShadows.None;

        // Intensity is set in lumens through the HDRP light data added next to the Light.
        var hd = go.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(900f, LightUnit.Lumen);
        return light;
    }

    private static void EndBuff(int i)
    {
        // The entry is read before removal so its light and info remain available for cleanup and
        // the end event.
        var b = _buffs[i];
        _buffs.RemoveAt(i);
        if (b.Light != null)
        {
            Object.Destroy(b.Light.gameObject);
        }

        FxHooks.RaiseBuff(b.Info, false);
    }

    internal static void Hazard(Outcome hazard, Vector3 at, float seconds)
    {
        var info = new HazardInfo { Hazard = hazard, Position = at, Seconds = seconds };
        var round = StartOfRound.Instance;
        if (round == null)
        {
            // Without a round nothing is recorded and no start event is raised.
            return;
        }

        // A hazard that starts inside the ship is fixed against the ship, so it rides along when the
        // ship next lands somewhere. One that starts outside the hull is fixed where it happened.
        var active = new ActiveHazard { Info = info, Until = Time.time + seconds, Level = round.currentLevel };
        // During the ship phase every position is fixed to the ship, even one outside the hull
        // bounds.
        if (round.inShipPhase || (round.shipBounds != null && round.shipBounds.bounds.Contains(at)))
        {
            active.Ship = round.elevatorTransform;
            active.ShipLocal = active.Ship.InverseTransformPoint(at);
        }

        _hazards.Add(active);
        FxHooks.RaiseHazard(info, true);
    }

    private static void EndHazard(int i, bool whole)
    {
        // whole is true only when Tick ends the hazard because its time ran out; early endings
        // pass false.
        var h = _hazards[i];
        _hazards.RemoveAt(i);
        FxHooks.RaiseHazard(h.Info, false);

        // The sigil goes off once it has run its whole course.
        if (!whole || h.Info.Hazard != Outcome.H4 || Me == null)
        {
            return;
        }

        // For a ship-fixed hazard, Position is recomputed from the ship-local point, so the blast
        // follows the ship.
        Vector3 at = h.Position + Vector3.up * 0.1f;
        bool mapped = RoundManager.Instance != null && RoundManager.Instance.mapPropsContainer != null;
        GameObject fx = StartOfRound.Instance.explosionPrefab;
        // When the map props container is missing, the prefab is spawned here instead, parented to
        // the ship if the hazard is fixed to it and destroyed after 5 s. SpawnExplosion is then
        // passed false for its second argument.
        if (!mapped && fx != null)
        {
            var sigil = Object.Instantiate(fx, at, Quaternion.Euler(-90f, 0f, 0f), h.Ship);
            sigil.SetActive(true);
            Object.Destroy(sigil, 5f);
        }

        Landmine.SpawnExplosion(at, mapped && fx != null, 0f, 3f, 40, 0f, null, false);
    }

    internal static void Tick()
    {
        var round = StartOfRound.Instance;
        // With no round, every buff and every hazard is ended early on this call.
        bool noRound = round == null;

        for (int i = _buffs.Count - 1; i >= 0; i--)
        {
            var b = _buffs[i];
            var p = b.Info.Player;
            if (noRound || p == null || p.isPlayerDead || !p.isPlayerControlled || Time.time > b.Until)
            {
                EndBuff(i);
            }
        }

        for (int i = _hazards.Count - 1; i >= 0; i--)
        {
            var h = _hazards[i];

            // A hazard not fixed to the ship ends once the ship is in orbit or on another moon; all but
            // the sigil also end once the moon is no longer active.
            bool away = noRound || (h.Ship == null && (round.inShipPhase || h.Level != round.currentLevel));

            // H4 is exempt from the active-moon check, but not from the away check.
            if (away || (h.Info.Hazard != Outcome.H4 && !HostSide.OnActiveMoon()))
            {
                EndHazard(i, false);
            }
            else if (Time.time > h.Until)
            {
                // Only a hazard that reaches its Until here counts as whole, which is the only
                // path to the H4 explosion.
                EndHazard(i, true);
            }
            else if (h.Info.Hazard == Outcome.H6 && Time.time > h.NextNoise)
            {
                // NextNoise starts at zero, so H6 sounds on its first check and then every 1.5 s
                // while it lasts.
                h.NextNoise = Time.time + 1.5f;
                Noise(h.Position, 40f, 0.95f);
            }
        }

        HoldSprint();
    }

    // B2 and B4 keep the sprint meter from dropping while they last.
    private static void HoldSprint()
    {
        // The floor only applies to the local player, and only while a B2 or B4 of theirs is
        // listed.
        var p = Me;
        bool keep = false;
        if (p != null)
        {
            foreach (var buff in _buffs)
            {
                if (buff.Info.Player != p)
                {
                    continue;
                }

                var b = buff.Info.Buff;
                if (b == Outcome.B2 || b == Outcome.B4)
                {
                    keep = true;
                }
            }
        }

        if (!keep)
        {
            // -1 means no floor is held, so the next call under the buff records the current meter
            // rather than restoring an old value.
            _sprint = -1f;
            return;
        }

        // The meter may rise but not fall. If it was 0.6 on the last call and is 0.55 now, it is
        // set back to 0.6; if it is 0.7, the floor moves up to 0.7.
        if (p.sprintMeter < _sprint)
        {
            p.sprintMeter = _sprint;
        }

        _sprint = p.sprintMeter;
    }

    private static readonly List<ActiveBuff> _buffs = new();
    private static readonly List<ActiveHazard> _hazards = new();
    private static float _sprint = -1f;

    private sealed class ActiveBuff
    {
        internal BuffInfo Info;
        internal float Until;
        internal Light Light;
    }

    private sealed class ActiveHazard
    {
        internal HazardInfo Info;
        internal float Until;
        internal float NextNoise;
        internal SelectableLevel Level;
        internal Transform Ship;
        internal Vector3 ShipLocal;

        /// <summary>
        /// A ship-fixed hazard recomputes its world position from the ship each time Position is
        /// read.
        /// </summary>
        internal Vector3 Position => Ship != null ? Ship.TransformPoint(ShipLocal) : Info.Position;
    }
}
