// Stand-in for the game: players, their HUD, input settings and quick menu.
using System.Collections.Generic;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Imitates the game's player-side classes: a HUD singleton that prints or stores values instead of
/// drawing, an input holder with one ActivateItem action, and a networked player slot. The slot
/// drains and refills sprint, fades pushes, and sends its moves and health through GameSync. On
/// death it hands its items to GameSync to be dropped.
/// </summary>
public enum ScreenShakeType { Small, Big }

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;
    public int shownHealth = 100;
    public float visorCracks;

    void Awake() => Instance = this;
    void OnDestroy() { if (Instance == this) Instance = null; }

    /// <summary>
    /// The game's HUD shows a tip panel and, with useSave, remembers prefsKey so the tip appears
    /// only once. This stub only prints the header and body, and ignores isWarning, useSave and
    /// prefsKey.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Engine.Say($"tip: {headerText}: {bodyText}");

    public void ShakeCamera(ScreenShakeType shakeType) => Engine.Say($"camera shake: {shakeType}");

    /// <summary>
    /// Only stores the number. hurtPlayer, which in the game also plays the hurt effect, is ignored
    /// here.
    /// </summary>
    public void UpdateHealthUI(int health, bool hurtPlayer = true) => shownHealth = health;

    public void SetCracksOnVisor(float amount) => visorCracks = amount;
}

/// <summary>Holds the player's input; the facade presses and releases its ActivateItem action.</summary>
public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;
    public PlayerInput playerInput;

    void Awake()
    {
        Instance = this;
        playerInput = gameObject.AddComponent<PlayerInput>();
        var asset = ScriptableObject.CreateInstance<InputActionAsset>();
        asset.AddActionMap("Movement").AddAction("ActivateItem");
        playerInput.actions = asset;
    }

    void OnDestroy() { if (Instance == this) Instance = null; }
}

namespace GameNetcodeStuff
{
    /// <summary>A player slot: one per possible crew member, owned by the client that plays it.</summary>
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead;
        public int health = 100;
        public bool isInsideFactory, isInElevator, isInHangarShipRoom;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public AudioSource itemAudio;
        public QuickMenuManager quickMenuManager;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool equippedUsableItemQE, activatingItem, isSprinting;
        public float sprintMeter = 1f;
        public Vector3 externalForceAutoFade;
        public bool criticallyInjured, bleedingHeavily;
        public bool isClimbingLadder, inSpecialInteractAnimation, inVehicleAnimation;
        float _nextSync;
        Vector3 _synced;

        bool Local => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;

        void Update()
        {
            if (!Local || !isPlayerControlled || isPlayerDead) return;
            // Sprinting drains the meter in about 11 s; walking refills it in about 20 s.
            if (isSprinting)
            {
                sprintMeter = Mathf.Max(0f, sprintMeter - Time.deltaTime / 11f);
                if (sprintMeter <= 0f) { isSprinting = false; Engine.Say("out of breath"); }
            }
            else sprintMeter = Mathf.Min(1f, sprintMeter + Time.deltaTime / 20f);

            if (externalForceAutoFade.sqrMagnitude > 0.0001f)
            {
                // A push moves the player along the floor and fades away.
                transform.position += externalForceAutoFade * Time.deltaTime;
                externalForceAutoFade = Vector3.Lerp(externalForceAutoFade, Vector3.zero, Time.deltaTime * 2f);
                UpdateArea();
            }
            if (Time.time >= _nextSync && (transform.position - _synced).sqrMagnitude > 0.0025f)
            {
                _nextSync = Time.time + 0.2f;
                _synced = transform.position;
                GameSync.SendMove(this);
            }
        }

        /// <summary>Where the player stands decides inside, ship room and grounded.</summary>
        internal void UpdateArea()
        {
            var sor = StartOfRound.Instance;
            Vector3 at = transform.position;
            isInsideFactory = at.y < GameWorld.InsideBelow;
            isInHangarShipRoom = isInElevator = sor != null && sor.shipBounds != null && sor.shipBounds.bounds.Contains(at + Vector3.up * 0.5f);
            if (thisController != null)
                thisController.isGrounded = Physics.Raycast(at + Vector3.up * 0.3f, Vector3.down, 0.6f, GameWorld.Mask, QueryTriggerInteraction.Ignore);
        }

        internal void SyncedNow() => _synced = transform.position;

        public void MakeCriticallyInjured(bool enable)
        {
            criticallyInjured = enable;
            bleedingHeavily = enable;
        }

        public void DamagePlayer(int damageNumber)
        {
            if (isPlayerDead || !isPlayerControlled) return;
            health = Mathf.Max(0, health - damageNumber);
            if (Local) { HUDManager.Instance?.UpdateHealthUI(health); Engine.Say($"you take {damageNumber} damage, health {health}"); }
            if (health <= 0) KillPlayer();
            else if (health < 20) MakeCriticallyInjured(true);
            GameSync.SendHealth(this);
        }

        public void KillPlayer()
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            health = 0;
            Engine.Say(Local ? "you died" : $"player {playerClientId} died");
            // A dead player's things fall where they stand (the host drops them for everyone).
            GameSync.DropAll(this);
        }

        public void SetItemInElevator(bool droppedInShipRoom, bool droppedInElevator, GrabbableObject gObject)
        {
            gObject.isInElevator = droppedInElevator;
            gObject.isInShipRoom = droppedInShipRoom;
            if (droppedInShipRoom && gObject.itemProperties != null && gObject.itemProperties.isScrap && !gObject.scrapPersistedThroughRounds)
                RoundManager.Instance?.CollectNewScrapForThisRound(gObject);
        }

        /// <summary>Removes the item in hand: at once here, and on the network through the host.</summary>
        public void DespawnHeldObject()
        {
            var item = currentlyHeldObjectServer;
            if (item != null) GameSync.RemoveThroughHost(this, item);
        }

        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            if (itemSlot < 0 || itemSlot >= ItemSlots.Length || ItemSlots[itemSlot] == null) return;
            GameSync.RemoveThroughHost(this, ItemSlots[itemSlot]);
        }
    }
}
