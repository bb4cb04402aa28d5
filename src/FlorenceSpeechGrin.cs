using UnityEngine;

namespace FlorenceSuit {
    /// <summary>Blends a grin weight that returns to neutral while speaking and briefly after.</summary>
    public sealed class FlorenceSpeechGrin {
        private float grin;
        private float holdUntil = float.NegativeInfinity;

        /// <summary>Apply one animator update with a neutral resync on speech onset.</summary>
        public float Update(bool speaking, float now, float deltaTime,
            float effectWeight) {
            if (speaking) {
                // Speaking holds the grin at zero for 0.12 seconds past the last speaking update.
                holdUntil = now + .12f;
                // Drops to neutral instantly on speech rather than easing, so the mouth is free at
                // once.
                grin = 0f;
            } else {
                grin = Mathf.MoveTowards(grin, now < holdUntil ? 0f : Mathf.Clamp01(effectWeight),
                    Mathf.Max(0f, deltaTime) * 6f);
            }
            return grin;
        }

        public void Reset() {
            grin = 0f;
            holdUntil = float.NegativeInfinity;
        }
    }
}
