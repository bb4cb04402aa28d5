/*
 * Picks which nearby thing a character faces, and resists flicking between close choices. Callers
 * build AttentionCandidate values on each scan and pass them to Choose. Choose prefers the nearest
 * speaking player, briefly keeps a player who has paused, and otherwise takes the best non-player.
 * Select records the winner and when it was first chosen, and that state carries across calls.
 * InView, ActiveSpeech and Visible are stateless filters applied before something becomes a
 * candidate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FlorenceSuit
{
    public struct AttentionCandidate
    {
        public int Key;
        public AttentionKind Kind;
        public float Distance;
        public bool Speaking;
        public bool Eligible;
        public AttentionCandidate(int key, AttentionKind kind, float distance,
            bool speaking = true, bool eligible = true)
        { Key = key; Kind = kind; Distance = distance; Speaking = speaking; Eligible = eligible; }
    }

    public sealed class FlorenceAttentionSelection
    {
        public int CurrentKey { get; private set; }
        public bool HasTarget { get; private set; }
        public AttentionKind CurrentKind { get; private set; }
        private float lastSpeech;
        /// <summary>
        /// Time the current target first won. Re-selecting the same target leaves it unchanged, so
        /// the lock windows in Choose count from the original pick.
        /// </summary>
        private float selectedAt;
        public void Reset() { HasTarget = false; CurrentKey = 0; lastSpeech = selectedAt = 0f; }
        // Returns the key to face, or 0 when nothing is eligible
        public int Choose(IList<AttentionCandidate> candidates, float now, float pauseHold = 1.2f)
        {
            AttentionCandidate held = new AttentionCandidate();
            AttentionCandidate nearestSpeech = new AttentionCandidate();
            AttentionCandidate best = new AttentionCandidate(), alternative = new AttentionCandidate();
            bool hasHeld = false, hasSpeech = false, hasBest = false;
            foreach (AttentionCandidate value in candidates)
            {
                if (!value.Eligible || float.IsNaN(value.Distance) ||
                    float.IsInfinity(value.Distance) || value.Distance < 0f) { continue; }
                // held is the current target found again in this batch; when it is absent, every
                // hold rule below is skipped.
                if (HasTarget && value.Key == CurrentKey && value.Kind == CurrentKind)
                { held = value; hasHeld = true; }
                // Players never enter best, so a silent player can only stay selected as held.
                if (value.Kind == AttentionKind.Player)
                {
                    if (value.Speaking && (!hasSpeech || value.Distance < nearestSpeech.Distance))
                    { nearestSpeech = value; hasSpeech = true; }
                    continue;
                }
                // The lower AttentionKind value wins, and distance breaks ties within a kind.
                if (!hasBest || value.Kind < best.Kind ||
                    (value.Kind == best.Kind && value.Distance < best.Distance))
                { best = value; hasBest = true; }
            }
            if (hasHeld && held.Kind == AttentionKind.Player && held.Speaking) { lastSpeech = now; }
            if (hasSpeech)
            {
                // A new speaker takes over only after the current one has been held 0.65 s and the
                // newcomer is under 70% of the held distance: with the held speaker at 10 m, a
                // speaker at 7 m waits, but one at 6.9 m switches.
                if (hasHeld && held.Kind == AttentionKind.Player && held.Speaking &&
                    (now - selectedAt < 0.65f || nearestSpeech.Distance >= held.Distance * 0.7f))
                { return CurrentKey; }
                return Select(nearestSpeech, now);
            }
            // With nobody speaking, a player still in the batch keeps focus for pauseHold seconds
            // after the last speech, clamped to 0–5 s.
            if (hasHeld && held.Kind == AttentionKind.Player && now - lastSpeech <= Mathf.Clamp(pauseHold, 0f, 5f))
            { return CurrentKey; }
            if (hasBest)
            {
                // The same 70% rule applies to non-players, with a 1.5 s lock; a held target of a
                // different kind than best is replaced at once.
                if (hasHeld && held.Kind == best.Kind && held.Kind != AttentionKind.Player &&
                    (now - selectedAt < 1.5f || best.Distance >= held.Distance * 0.7f))
                { return CurrentKey; }
                return Select(best, now);
            }
            Reset();
            return 0;
        }
        private int Select(AttentionCandidate candidate, float now)
        {
            if (!HasTarget || candidate.Key != CurrentKey || candidate.Kind != CurrentKind)
            { selectedAt = now; }
            HasTarget = true;
            CurrentKey = candidate.Key;
            CurrentKind = candidate.Kind;
            if (candidate.Kind == AttentionKind.Player && candidate.Speaking) { lastSpeech = now; }
            return CurrentKey;
        }
        public static bool InView(Vector3 origin, Vector3 forward, Vector3 point, float radius)
        {
            Vector3 delta = point - origin;
            float distance = delta.magnitude;
            // Distance must be between 0.15 m and radius. The point must then lie within 65° of
            // the horizontal facing and within 60° of the horizon; for example, a point 3 m ahead
            // and 3 m up sits at 45° and passes.
            if (distance < 0.15f || distance > radius) { return false; }
            Vector3 flat = Vector3.ProjectOnPlane(delta, Vector3.up);
            Vector3 aimed = Vector3.ProjectOnPlane(forward, Vector3.up);
            return Vector3.Angle(flat, aimed) <= 65f && Mathf.Abs(Mathf.Atan2(delta.y, flat.magnitude) * Mathf.Rad2Deg) <= 60f;
        }

        public static bool ActiveSpeech(bool speaking, float amplitude)
        { return speaking && !float.IsNaN(amplitude) && !float.IsInfinity(amplitude) && amplitude >= 0.002f; }
        public static bool Visible(Vector3 origin, Vector3 point, int mask,
            Transform observer, Transform model, Transform target, RaycastHit[] hits)
        {
            Vector3 ray = point - origin;
            float distance = ray.magnitude;
            if (distance < 0.05f) { return true; }
            int count = Physics.RaycastNonAlloc(origin, ray / distance, hits,
                distance, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it counts as blocked.
            if (count == hits.Length) { return false; }
            // Hits on the observer, its model or the target are ignored; any other collider means
            // hidden, so the order of hits doesn't matter.
            for (int index = 0; index < count; index++)
            {
                Transform owner = hits[index].transform;
                if (!owner) { continue; }
                if (observer && owner.IsChildOf(observer)) { continue; }
                if (model && owner.IsChildOf(model)) { continue; }
                if (target && owner.IsChildOf(target)) { continue; }
                return false;
            }
            return true;
        }
    }
}
