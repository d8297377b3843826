/*
 * Turns FxHooks events into effects and drives them every frame. Init subscribes the handlers.
 * Events that start something go through Ready, which builds the hidden root with audio, item
 * effects, buffs and the opening slots on first use. Events that only end something check _me
 * instead, so they never build the object just to stop an effect. Once built, Update calls Step
 * each frame, which ticks audio, the alarm bells, every opening, the item effects and the buffs.
 * Ready and Update route any exception to Break, which sets _broken for good.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using Presents.Rules;
using UnityEngine;

namespace Presents
{
    // FxRunner owns everything that animates
    // after an event has fired. It turns hook
    // notifications into particles, sound and a
    // little camera work, and stays out of the rules.
    //
    // One object holds a fixed four openings. When
    // StartOfRound goes away, everything running is
    // stopped until the round comes back.
    //
    // A failure in this file is caught and logged,
    // never rethrown: the effects switch off and the
    // rest of the mod keeps working.
    internal sealed class FxRunner : MonoBehaviour
    {
        /// <summary>
        /// The slot count is fixed. When all four slots are busy, Take hands out one that is
        /// already running, and the caller restarts it.
        /// </summary>
        private const int Openings = 4;

        private static FxRunner _me;
        /// <summary>
        /// Once set, this is never cleared, so Ready returns false for the rest of the process.
        /// </summary>
        private static bool _broken;

        internal static void Init()
        {
            FxHooks.IdleStart += p => { if (Ready()) FxItems.IdleStart(p); };
            // End events test only _me: if the effects object was never built, there is nothing to
            // stop.
            FxHooks.IdleStop += p => { if (_me != null) FxItems.IdleStop(p); };
            FxHooks.Shake += (p, h) => { if (Ready()) FxItems.Shake(p, h); };
            FxHooks.OpeningProgress += (p, t) => { if (Ready()) FxItems.Progress(p, t); };
            FxHooks.OpeningCancelled += p => { if (_me != null) FxItems.EndHold(p); };
            FxHooks.Opened += OnOpened;
            // A reveal reuses the opening already running within half a metre of it, if there is
            // one. Otherwise it starts a fresh one.
            FxHooks.Revealed += i => { if (Ready()) At(i.Position, i.Kind, i.LookSeed).Revealed(i); };
            FxHooks.EnemyWarning += w =>
            {
                if (Ready()) At(w.From, PresentKind.KrampusBox, w.LookSeed).Warning(w);
            };
            FxHooks.BuffStart += b => { if (Ready()) FxBuffs.Start(b); };
            FxHooks.BuffEnd += b => { if (_me != null) FxBuffs.End(b); };
            FxHooks.HazardStart += OnHazard;
            FxHooks.HazardEnd += OnHazardEnd;
        }

        // Builds the effects object the first time it
        // is needed.
        private static bool Ready()
        {
            if (_broken) return false;
            if (_me != null) return true;

            GameObject root = null;
            try
            {
                // HideAndDontSave together with DontDestroyOnLoad keeps the root out of the
                // hierarchy and alive across scene loads.
                root = new GameObject("Presents.Fx") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(root);
                FxAudio.Build(root.transform);
                FxItems.Build(root.transform);
                FxBuffs.Build(root.transform);
                for (int i = 0; i < Openings; i++)
                {
                    _openings[i] = new FxOpening(root.transform, i);
                }
                // The component is added last. If any build step throws, _me stays null and the
                // half-built root is switched off.
                _me = root.AddComponent<FxRunner>();
                return true;
            }
            catch (Exception e)
            {
                if (root != null) root.SetActive(false);
                Break(e);
                return false;
            }
        }

        private static void Break(Exception e)
        {
            _broken = true;
            Plugin.Log.LogError($"Effects are off: {e}");
            // Switching the object off stops its Update, so Step no longer runs.
            if (_me != null) _me.gameObject.SetActive(false);
            _me = null;
        }

        internal static int RoomMask
        {
            get
            {
                // Without a round, -1 is returned, which sets every layer bit.
                return StartOfRound.Instance != null
                    ? StartOfRound.Instance.collidersAndRoomMaskAndDefault
                    : -1;
            }
        }

        internal static Transform Eye
        {
            get
            {
                StartOfRound round = StartOfRound.Instance;
                // This is null when there is no round or no active camera, so callers must check
                // it.
                if (round == null || round.activeCamera == null) return null;
                return round.activeCamera.transform;
            }
        }

        internal static void SmallShake(Vector3 at, float range)
        {
            if (Options.ReducedFlash || HUDManager.Instance == null) return;

            PlayerControllerB local = GameNetworkManager.Instance != null
                                      ? GameNetworkManager.Instance.localPlayerController
                                      : null;
            // The distance is compared squared: with range 10, the player must be within 10 m,
            // that is a squared distance of at most 100.
            if (local == null || local.isPlayerDead
                || (local.transform.position - at).sqrMagnitude > range * range)
            {
                return;
            }
            HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
        }

        // A free opening, or else the oldest one that
        // is not critical, or else the oldest of all.
        private static FxOpening Take()
        {
            // The first inactive slot wins, in array order. Suppose every slot is active, with A
            // critical begun at 1, B at 2, C at 3 and D critical at 0: the result is B. If all
            // four are critical, D is returned.
            FxOpening oldest = null;
            FxOpening oldestCritical = null;
            foreach (FxOpening o in _openings)
            {
                if (!o.Active) return o;
                if (o.Critical)
                {
                    if (oldestCritical == null || o.Began < oldestCritical.Began) oldestCritical = o;
                }
                else if (oldest == null || o.Began < oldest.Began)
                {
                    oldest = o;
                }
            }
            return oldest ?? oldestCritical;
        }

        // The newest opening running within half a
        // metre of a point.
        private static FxOpening Running(Vector3 at)
        {
            FxOpening found = null;
            foreach (FxOpening o in _openings)
            {
                if (!o.Active) continue;
                // 0.25 is half a metre squared.
                if ((o.At - at).sqrMagnitude < 0.25f
                    && (found == null || o.Began > found.Began))
                {
                    found = o;
                }
            }
            return found;
        }

        /// <summary>
        /// An opening started here has no rotation. An opening already running nearby is returned
        /// as it is.
        /// </summary>
        private static FxOpening At(Vector3 at, PresentKind kind, int look)
        {
            FxOpening o = Running(at);
            if (o != null) return o;
            o = Take();
            o.Start(at, Quaternion.identity, kind, look);
            return o;
        }

        private static void OnOpened(OpenedInfo i)
        {
            if (!Ready()) return;
            FxItems.Opened(i.Item);
            // An opening always takes a fresh slot, unlike At, and uses the present's own
            // rotation.
            FxOpening o = Take();
            o.Start(i.Position, i.Rotation, i.Kind, i.LookSeed);
            o.Opened(i);
        }

        private static void OnHazard(HazardInfo h)
        {
            if (!Ready()) return;
            switch (h.Hazard)
            {
                case Outcome.H4:
                    At(h.Position, PresentKind.KrampusBox, -1).Fuse(h.Seconds);
                    return;
                case Outcome.H5:
                    At(h.Position, PresentKind.CrewCrate, -1).Bulbs();
                    return;
                case Outcome.H6:
                    // The looping alarm is recorded with its voice stamp, so it can be stopped
                    // later and its pitch varied each frame. If Play returns null, nothing is
                    // tracked.
                    FxAudio.Voice v = FxAudio.Play("alarm", h.Position + Vector3.up * 0.3f,
                        0.75f, 40f, 1f, 0f, null, true, false);
                    if (v != null)
                    {
                        _bells.Add(new Bells
                        {
                            At = h.Position, Voice = v, Stamp = v.Stamp, Start = Time.time
                        });
                    }
                    return;
                default:
                    return;
            }
        }

        private static void OnHazardEnd(HazardInfo h)
        {
            if (_me == null) return;
            if (h.Hazard == Outcome.H4)
            {
                // If no opening is running within half a metre, the fuse end is ignored.
                Running(h.Position)?.FuseEnd();
                return;
            }
            if (h.Hazard == Outcome.H6)
            {
                for (int i = 0; i < _bells.Count; i++)
                {
                    // Bells are matched by Vector3 equality, so the end event must carry the start
                    // position. Only the first matching bell is stopped.
                    if (_bells[i].At == h.Position)
                    {
                        FxAudio.Stop(_bells[i].Voice, _bells[i].Stamp);
                        _bells.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        private void Update()
        {
            try
            {
                Step();
            }
            catch (Exception e)
            {
                Break(e);
            }
        }

        private static void Step()
        {
            // _quiet starts true, so the cleanup runs once, on the frame the round disappears, and
            // not again until a round has come back.
            bool gone = StartOfRound.Instance == null;
            if (gone && !_quiet)
            {
                foreach (FxOpening o in _openings) o.Stop();
                _bells.Clear();
                FxAudio.StopAll();
                FxBuffs.Reset();
            }
            _quiet = gone;

            // Audio and everything below keep ticking while there is no round.
            FxAudio.Tick();
            for (int i = 0; i < _bells.Count; i++)
            {
                Bells b = _bells[i];
                float t = Time.time - b.Start;
                // Pitch is only touched while FxAudio.Mine accepts the voice and stamp kept at the
                // start. The two sines keep it within 1 ± 0.04; at t = 0 it is about 1.0126.
                if (FxAudio.Mine(b.Voice, b.Stamp))
                {
                    b.Voice.Src.pitch = 1f + 0.025f * Mathf.Sin(t * 0.9f)
                                        + 0.015f * Mathf.Sin(t * 2.3f + 1f);
                }
            }
            // Every slot is ticked every frame, active or not.
            for (int i = 0; i < Openings; i++)
            {
                _openings[i].Tick();
            }
            FxItems.Tick();
            FxBuffs.Tick();
        }

        /// <summary>
        /// Starting true means there is no cleanup on the very first frame.
        /// </summary>
        private static bool _quiet = true;
        private static readonly FxOpening[] _openings = new FxOpening[Openings];
        private static readonly List<Bells> _bells = new List<Bells>();

        /// <summary>
        /// One entry per alarm still ringing, removed by its end event or cleared when the round
        /// goes away.
        /// </summary>
        private struct Bells
        {
            internal Vector3 At;
            internal FxAudio.Voice Voice;
            internal int Stamp;
            internal float Start;
        }
    }
}
