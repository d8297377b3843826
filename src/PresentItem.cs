using System.Collections.Generic;
using GameNetcodeStuff;
using Presents.Rules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Presents
{
    // One of these sits in every present that is in
    // play. The game already knows how to hold, drop,
    // throw and carry it: everything below is only
    // about what happens after somebody decides to
    // open it.
    //
    // The host rolls the seed once when the present
    // spawns; every client gets its look. Save data
    // carries the seed.
    public class PresentItem : GrabbableObject
    {
        internal const float ShakeSeconds = 1.5f;

        public PresentKind Kind;
        public Transform Model;

        internal int Seed;
        internal bool Shaken;
        internal float HostOpenedAt;
        internal float HostStart;

        // What everybody sees; setting it recolours
        // the model.
        private int _lookSeed;
        internal int LookSeed
        {
            get { return _lookSeed; }
            // Every set recolours the model, even with an unchanged value.
            private set { _lookSeed = value; Assets.Colour(Model, value); }
        }

        internal bool Opened { get; private set; }

        // Index of the player currently holding down
        // Use Item for this present, or -1.
        internal int Opener { get; private set; } = -1;
        private float _openBegan;

        // Every present spawned in this process.
        internal static readonly List<PresentItem> All =
            new List<PresentItem>();

        // Set while save data is being sent to clients,
        // so the look is sent instead of the seed.
        internal static bool SyncingToClients;

        private bool _holding;
        private bool _sentOpen;
        private float _holdBegan;
        private float _shakeUntil;
        private int _healthAtStart;
        private bool _removing;
        private bool _idle;

        // ---------------- lifecycle --------------------

        public override void Start()
        {
            base.Start();
            SetIdle(true);
        }

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();
            Assets.Colour(Model, LookSeed);

            // Guarded against a second spawn adding it twice; both removals below are harmless if
            // it is absent.
            if (!All.Contains(this)) All.Add(this);

            if (IsServer)
            {
                // Seed 0 means not rolled yet. The upper bound is exclusive, so a roll lands
                // between 1 and int.MaxValue - 1 and never gives 0.
                if (Seed == 0) SetSeed(Random.Range(1, int.MaxValue));
                Net.BroadcastState(this);
            }
            else
            {
                Net.Arrived(this);
            }
            RefreshScan();
        }

        public override void OnNetworkDespawn()
        {
            All.Remove(this);
            SetIdle(false);
            base.OnNetworkDespawn();
        }
        public override void OnDestroy()
        {
            All.Remove(this);
            SetIdle(false);
            base.OnDestroy();
        }

        internal void SetSeed(int seed)
        {
            Seed = seed;
            LookSeed = PresentRules.LookSeed(seed);
        }

        // Everything a client needs to show this
        // present: its look and the current value.
        internal void ApplyState(int lookSeed, int value)
        {
            LookSeed = lookSeed;

            // Set only when it differs.
            if (scrapValue != value)
                SetScrapValue(value);
        }

        // ---------------- save & load ------------------

        public override int GetItemDataToSave()
        {
            // Clients are sent the look; the save
            // itself keeps the seed.
            if (SyncingToClients) return LookSeed;
            return Seed;
        }

        public override void LoadItemSaveData(int saveData)
        {
            if (Net.IsHost)
            {
                // A saved 0 is read as no seed and leaves Seed as it is.
                if (saveData != 0) SetSeed(saveData);
                return;
            }

            // A client only ever receives the look.
            LookSeed = saveData & 4095;
        }

        // ---------------- scan card --------------------

        internal void RefreshScan()
        {
            ScanNodeProperties scan = GetComponentInChildren<ScanNodeProperties>();
            if (scan == null) return;

            scan.headerText = Catalog.Name(Kind);
            scan.subText = "Value: $" + scrapValue + "\n"
                         + Catalog.Line(Kind);
        }

        // ---------------- holding / not holding --------

        public override void EquipItem()
        {
            base.EquipItem();
            // Lets the holder's left/right interact input reach ItemInteractLeftRight, which sends
            // the shake.
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
            SetIdle(true);
        }

        public override void PocketItem()
        {
            // Any hold is ended before the present leaves the hand.
            CancelHold();
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.PocketItem();
            SetIdle(false);
        }

        public override void DiscardItem()
        {
            CancelHold();
            if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
            base.DiscardItem();
            SetIdle(true);
        }

        // ---------------- opening ----------------------

        public override void ItemActivate(bool used, bool buttonDown = true)
        {
            base.ItemActivate(used, buttonDown);
            // Letting go of the button ends the hold.
            if (!buttonDown) { CancelHold(); return; }

            if (!IsOwner || Opened || _holding) return;
            // Opening is blocked for ShakeSeconds after a shake.
            if (playerHeldBy == null || Time.time < _shakeUntil) return;

            // Null means opening is allowed; otherwise the text is shown as a tip.
            string why = HostSide.WhyNotOpen();
            if (why != null)
            {
                HUDManager.Instance?.DisplayTip(
                    Catalog.Name(Kind), why, false, false, "LC_Tip1");
                return;
            }

            _holding = true;
            _sentOpen = false;
            // Real time, so the hold ignores the game's time scale.
            _holdBegan = Time.realtimeSinceStartup;
            // Any damage taken during the hold cancels it.
            _healthAtStart = playerHeldBy.health;
            Net.SendOpenStart(this);
        }

        public override void ItemInteractLeftRight(bool right)
        {
            base.ItemInteractLeftRight(right);
            if (!IsOwner || Opened || _holding || Time.time < _shakeUntil) return;
            Net.SendShake(this);
        }

        private void CancelHold()
        {
            if (!_holding) return;
            _holding = false;
            isBeingUsed = false;
            // A hold that has been announced has to be
            // closed for everybody else too.
            if (!Opened) Net.SendOpenCancel(this);
        }

        public override void Update()
        {
            base.Update();

            if (_holding) TickHold();
            // Runs on every process that has been told of a hold. With a Hold of 2 s and 1 s gone,
            // progress is 0.5; the 0.1 floor keeps the division off zero.
            if (Opener >= 0 && !Opened)
                FxHooks.RaiseProgress(this,
                        Mathf.Clamp01((Time.realtimeSinceStartup - _openBegan)
                                      / Mathf.Max(0.1f, Options.Hold)));

            // Retried every frame until the holder removes it; _removing stops repeats.
            if (Opened) LeaveHand();
        }

        private void TickHold()
        {
            PlayerControllerB p = playerHeldBy;
            if (Opened || p == null || !IsOwner || isPocketed
                || p.isPlayerDead || p.health < _healthAtStart
                || !UseHeld())
            {
                CancelHold();
                return;
            }

            float held = Time.realtimeSinceStartup - _holdBegan;
            // Open is sent once. With a Hold of 2 s, it goes at 2 s, and the hold gives up at 5 s
            // if no answer has come.
            if (!_sentOpen && held >= Options.Hold)
            {
                _sentOpen = true;
                Net.SendOpen(this);
            }
            else if (_sentOpen && held > Options.Hold + 3f)
            {
                // No Opened answer came back.
                CancelHold();
            }
        }

        private static bool UseHeld()
        {
            PlayerInput input = IngamePlayerSettings.Instance != null
                                ? IngamePlayerSettings.Instance.playerInput
                                : null;
            InputAction use = input != null
                              ? input.actions.FindAction("ActivateItem") : null;
            // If the action cannot be found, the button counts as held, so the hold is not
            // cancelled for lack of input settings.
            return use == null || use.IsPressed();
        }

        // `on` is a hold announced by `player`; off is
        // it given back. `already` is how many seconds
        // had run when the message was sent.
        internal void ApplyOpening(int player, bool on, float already)
        {
            if (Opened) return;

            // Backdated by the time already run, so progress lines up with the opener's own.
            if (on) { Opener = player; _openBegan = Time.realtimeSinceStartup - already; }
            else
            {
                // Cancelled is raised only if a hold was being shown.
                if (Opener >= 0) FxHooks.RaiseCancelled(this);
                Opener = -1; _holding = false;
            }
        }

        // ---------------- shake ------------------------

        internal void ApplyHint(int player, ShakeHint hint)
        {
            // Game time here, unlike the real-time hold.
            _shakeUntil = Time.time + ShakeSeconds;

            // Every process shows the shake; a Krampus
            // box also makes a noise enemies can hear.
            FxHooks.RaiseShake(this, hint);
            // A noise with range 8 and loudness 0.5, flagged as inside the closed ship when it is
            // in the ship room with the doors shut.
            if (Kind == PresentKind.KrampusBox && RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(
                    transform.position, 8f, 0.5f, 0,
                    isInShipRoom && StartOfRound.Instance.hangarDoorsClosed, 0);
            // Only the player who shook it sees the hint text.
            if (player == Net.LocalIdx)
                HUDManager.Instance?.DisplayTip(
                    Catalog.Name(Kind), Catalog.HintText(hint), false, false, "LC_Tip1");
        }

        // ---------------- opened -----------------------

        internal void ApplyOpened(Outcome outcome, Vector3 at, Quaternion rot,
                                  PlayerControllerB opener)
        {
            // Repeat calls do nothing.
            if (Opened) return;
            Opened = true;
            _holding = false;
            Opener = -1;

            // Neither players nor enemies can pick it up from now on.
            grabbable = false;
            grabbableToEnemies = false;
            deactivated = true;
            SetIdle(false);
            FxHooks.RaiseOpened(new OpenedInfo
            {
                Item = this, Kind = Kind, Outcome = outcome,
                LookSeed = LookSeed, Position = at, Rotation = rot,
                Opener = opener
            });
            EnableItemMeshes(false);

            if (radarIcon != null) Object.Destroy(radarIcon.gameObject);

            LeaveHand();
        }

        // An opened present stays hidden whatever
        // the game asks for.
        public override void EnableItemMeshes(bool enable)
            => base.EnableItemMeshes(enable && !Opened);

        private void LeaveHand()
        {
            PlayerControllerB holder = playerHeldBy;

            // Only the local player holding it removes it.
            if (_removing || !isHeld || holder == null
                || !holder.IsOwner || holder != GameNetworkManager.Instance?.localPlayerController)
            {
                return;
            }

            _removing = true;
            holder.equippedUsableItemQE = false;
            holder.activatingItem = false;
            // In hand it is despawned directly; otherwise the slot holding it is found and
            // cleared.
            if (holder.currentlyHeldObjectServer == this)
            {
                holder.DespawnHeldObject();
                return;
            }

            var slots = holder.ItemSlots;
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] == this)
                {
                    holder.DestroyItemInSlotAndSync(i);
                    return;
                }
            }
        }

        private void SetIdle(bool on)
        {
            // An opened or pocketed present is never idle.
            if (Opened || isPocketed) on = false;
            // Idle hooks fire only on a change, so repeated calls raise nothing.
            if (_idle == on) return;

            _idle = on;
            FxHooks.RaiseIdle(this, on);
        }
    }
}
