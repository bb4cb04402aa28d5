// Stand-in for the game's own types (round, players, enemies, items, corpses, suits) and the voice
// chat objects the plugin reads by reflection, written for this plugin's tests; not the game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath { Unknown }

[Serializable]
public class UnlockableItem
{
    public string unlockableName;
    public int unlockableType;
    public Material suitMaterial;
    public bool alreadyUnlocked;
    public bool hasBeenUnlockedByPlayer;
    public bool hasBeenMoved;
    public Vector3 placedPosition;
    public Vector3 placedRotation;
}

public class UnlockableList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

/// <summary>One speaker's voice state; the host sets it as a player talks.</summary>
public class VoicePlayerState
{
    public bool IsSpeaking { get; set; }
    public float Amplitude { get; set; }
    public bool IsConnected { get; set; } = true;
}

/// <summary>The voice chat module: speakers by name.</summary>
public class VoiceChatModule
{
    public string LocalPlayerName { get; set; }
    /// <summary>Host side: the speakers FindPlayer can answer, by name.</summary>
    public readonly Dictionary<string, VoicePlayerState> Players = new Dictionary<string, VoicePlayerState>();
    public VoicePlayerState FindPlayer(string playerId)
    { return playerId != null && Players.TryGetValue(playerId, out VoicePlayerState state) ? state : null; }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public UnlockableList unlockablesList = new UnlockableList();
    public VoiceChatModule voiceChatModule = new VoiceChatModule();
    public BoxCollider shipInnerRoomBounds;
    /// <summary>Line-of-sight mask: layers Default (0), Room (8) and Colliders (11).</summary>
    public int collidersAndRoomMaskAndDefault = (1 << 0) | (1 << 8) | (1 << 11);

    void Awake() { Instance = this; }

    /// <summary>
    /// Round start: players left unassigned by the host are collected from the scene, the local
    /// player is the one this client owns, and suit ids outside the suit list fall back to 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        if (allPlayerScripts == null || allPlayerScripts.Length == 0) allPlayerScripts = FindObjectsOfType<PlayerControllerB>();
        if (!localPlayerController)
            foreach (PlayerControllerB player in allPlayerScripts)
                if (player && player.IsOwner) { localPlayerController = player; break; }
        int suits = unlockablesList?.unlockables?.Count ?? 0;
        foreach (PlayerControllerB player in allPlayerScripts)
            if (player && (player.currentSuitID < 0 || player.currentSuitID >= suits)) player.currentSuitID = 0;
    }

    /// <summary>Brings every dead player back under control and removes their bodies.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReviveDeadPlayers()
    {
        if (allPlayerScripts == null) return;
        foreach (PlayerControllerB player in allPlayerScripts)
        {
            if (!player) continue;
            if (player.isPlayerDead) { player.isPlayerDead = false; player.isPlayerControlled = true; }
            if (player.deadBody) Destroy(player.deadBody.gameObject);
            player.deadBody = null;
        }
    }

    void OnDestroy() { if (ReferenceEquals(Instance, this)) Instance = null; }
}

public class EnemyAI : NetworkBehaviour
{
    public bool isEnemyDead;
    public bool isOutside;
    public Transform eye;
    public PlayerControllerB targetPlayer;
}

public class MaskedPlayerEnemy : EnemyAI
{
    public PlayerControllerB mimickingPlayer;
    public SkinnedMeshRenderer rendererLOD0, rendererLOD1, rendererLOD2;

    /// <summary>A masked enemy copying a player starts on the side of the facility that player was on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (mimickingPlayer) isOutside = !mimickingPlayer.isInsideFactory;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool isInFactory;
    public bool isInShipRoom;
    public PlayerControllerB playerHeldBy;
}

public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    /// <summary>The item other players pick up to carry the body.</summary>
    public GrabbableObject grabBodyObject;
    public bool isInShip;
    public bool parentedToShip;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool inTerminalMenu;
        public bool isInsideFactory;
        public bool isInHangarShipRoom;
        public int currentSuitID;
        public Transform playerEye;
        /// <summary>The player's own body; ModelReplacementAPI poses replacements after its bones.</summary>
        public SkinnedMeshRenderer thisPlayerModel;
        public DeadBodyInfo deadBody;
        public VoicePlayerState voicePlayerState;
        public string voicePlayerName;

        /// <summary>Marks the player dead and out of control, then leaves a body unless told not to.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, Vector3 positionOffset = default)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            if (!spawnBody) return;
            StartOfRound round = StartOfRound.Instance;
            int id = round ? Array.IndexOf(round.allPlayerScripts, this) : -1;
            SpawnDeadBody(id < 0 ? (int)OwnerClientId : id, bodyVelocity, (int)causeOfDeath, this, deathAnimation, null, positionOffset);
        }

        /// <summary>
        /// Leaves the player's body where they stand (or at overridePositionObj), with a grabbable
        /// item to carry it; a previous body is removed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDeadBody(int playerId, Vector3 bodyVelocity, int causeOfDeath, PlayerControllerB deadPlayerController,
            int deathAnimation = 0, Transform overridePositionObj = null, Vector3 positionOffset = default)
        {
            if (!deadPlayerController) return;
            if (deadPlayerController.deadBody) Destroy(deadPlayerController.deadBody.gameObject);
            GameObject corpse = new GameObject("PlayerRagdoll " + playerId);
            corpse.transform.SetPositionAndRotation(
                (overridePositionObj ? overridePositionObj.position : deadPlayerController.transform.position) + positionOffset,
                deadPlayerController.transform.rotation);
            DeadBodyInfo body = corpse.AddComponent<DeadBodyInfo>();
            body.playerScript = deadPlayerController;
            body.isInShip = deadPlayerController.isInHangarShipRoom;
            GrabbableObject item = corpse.AddComponent<GrabbableObject>();
            item.OwnerClientId = deadPlayerController.OwnerClientId;
            item.isInFactory = deadPlayerController.isInsideFactory;
            item.isInShipRoom = deadPlayerController.isInHangarShipRoom;
            body.grabBodyObject = item;
            deadPlayerController.deadBody = body;
        }
    }
}
