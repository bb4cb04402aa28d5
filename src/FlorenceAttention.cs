/*
 * Works out where a character's head should point by scanning for other players, enemies and loose
 * items and handing them to FlorenceAttentionSelection. Resolve rebuilds the candidate list at
 * most every 0.1 s and refreshes the costly enemy and item searches only once a second. It maps
 * the chosen instance ID back to its object through the dictionary filled by Add. Between scans
 * the stored target is rechecked on every call, and it is dropped with a forced rescan once it
 * dies, disconnects or is picked up.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace FlorenceSuit
{
    public sealed class FlorenceAttention
    {
        private readonly FlorenceAttentionSelection selection = new FlorenceAttentionSelection();
        private readonly List<AttentionCandidate> candidates = new List<AttentionCandidate>(64);
        /// <summary>
        /// Maps each candidate key (an instance ID) to its object. It is rebuilt on every scan, so
        /// only objects that passed this scan's filters can be resolved.
        /// </summary>
        private readonly Dictionary<int, Object> objects = new Dictionary<int, Object>();
        /// <summary>
        /// Raycast buffer shared with Visible; a ray crossing 24 or more colliders counts as
        /// blocked.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[24];
        private Object target;
        private EnemyAI[] enemies = new EnemyAI[0];
        private GrabbableObject[] items = new GrabbableObject[0];
        private float nextScan;
        private float nextSceneScan;
        public void Reset()
        { selection.Reset(); target = null; nextScan = nextSceneScan = 0f; }
        /// <summary>
        /// The aim point is a player's or enemy's eye transform when set, otherwise an offset above
        /// its root. For an item it is the renderer bounds centre, and for anything else it is
        /// Vector3.zero.
        /// </summary>
        private static Vector3 Point(Object value)
        {
            PlayerControllerB player = value as PlayerControllerB;
            if (player != null) { return player.playerEye ? player.playerEye.position : player.transform.position + Vector3.up * 1.6f; }
            EnemyAI enemy = value as EnemyAI;
            if (enemy != null) { return enemy.eye ? enemy.eye.position : enemy.transform.position + Vector3.up; }
            GrabbableObject item = value as GrabbableObject;
            if (item != null)
            {
                Renderer renderer = item.GetComponentInChildren<Renderer>();
                return renderer ? renderer.bounds.center : item.transform.position;
            }
            return Vector3.zero;
        }
        private void Add(Component value, AttentionKind kind, Vector3 origin, Vector3 forward, float range, bool speaking,
            PlayerControllerB owner, Transform model)
        {
            Vector3 point = Point(value);
            if (!FlorenceAttentionSelection.InView(origin, forward, point, range))
            { return; }
            int mask = StartOfRound.Instance ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -5;
            if (!FlorenceAttentionSelection.Visible(origin, point, mask,
                owner.transform, model, value.transform, hits)) { return; }
            // Keys are instance IDs, so Choose can keep the same target across scans even though
            // the list is rebuilt each time.
            int key = value.GetInstanceID();
            objects[key] = value;
            candidates.Add(new AttentionCandidate(key, kind, Vector3.Distance(origin, point), speaking));
        }
        public bool Resolve(PlayerControllerB owner, Transform model, Vector3 origin, Vector3 forward, float now, out Vector3 direction)
        {
            direction = forward;
            // An invalid or dead owner also clears the selection, so attention starts from scratch
            // when control returns.
            if (!owner || owner.isPlayerDead || !owner.isPlayerControlled || !StartOfRound.Instance)
            {
                Reset();
                return false;
            }
            if (now >= nextScan)
            {
                nextScan = now + 0.1f;
                candidates.Clear();
                objects.Clear();
                // Enemy and item arrays are refreshed once a second; objects destroyed in the
                // meantime fail the null checks below.
                if (now >= nextSceneScan)
                {
                    nextSceneScan = now + 1f;
                    enemies = Object.FindObjectsOfType<EnemyAI>();
                    items = Object.FindObjectsOfType<GrabbableObject>();
                }
                foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
                {
                    if (!player || player == owner || !player.isPlayerControlled || player.isPlayerDead || !player.gameObject.activeInHierarchy)
                    { continue; }
                    bool speaking = FlorenceVoiceActivity.IsSpeaking(player);
                    Add(player, AttentionKind.Player, origin, forward, Plugin.TalkingPlayersRange.Value,
                        speaking, owner, model);
                }
                foreach (EnemyAI enemy in enemies)
                {
                    if (!enemy || enemy.isEnemyDead || !enemy.isActiveAndEnabled) { continue; }
                    Add(enemy, AttentionKind.Enemy, origin, forward, Plugin.EnemiesRange.Value, false, owner, model);
                }
                foreach (GrabbableObject item in items)
                {
                    if (!item || item.isHeld || item.isPocketed || item.isHeldByEnemy ||
                        !item.isActiveAndEnabled) { continue; }
                    Add(item, AttentionKind.Item, origin, forward, Plugin.ItemsRange.Value, false, owner, model);
                }
                int key = selection.Choose(candidates, now, Plugin.SpeechPauseHold.Value);
                // Choose only returns keys found in this batch, so the lookup misses only when
                // nothing is selected.
                target = selection.HasTarget && objects.TryGetValue(key, out Object resolved) ? resolved : null;
            }
            if (!target) { return false; }
            PlayerControllerB talker = target as PlayerControllerB;
            // The target can change state between scans. Clearing it and zeroing nextScan makes
            // the next call rescan immediately.
            if ((talker != null && (!talker.isPlayerControlled || talker.isPlayerDead)) ||
                (target is EnemyAI targetEnemy && targetEnemy.isEnemyDead) ||
                (target is GrabbableObject targetItem && (targetItem.isHeld ||
                targetItem.isPocketed || targetItem.isHeldByEnemy)))
            {
                target = null;
                selection.Reset();
                nextScan = 0f;
                return false;
            }
            direction = Point(target) - origin;
            // A target point within 1 mm of origin (squared length 1e-6) gives no usable
            // direction.
            return direction.sqrMagnitude > 0.000001f;
        }
    }
}
