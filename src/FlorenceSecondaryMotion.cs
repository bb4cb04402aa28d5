/*
 * Adds spring-driven jiggle to the breast and buttock bones. Initialize records each bone's local
 * rest position and current world position. It also sets a displacement limit from the total
 * height of the character's renderers. Each frame, at order 300, Step pulls a simulated point
 * toward the bone's animated rest target with a damped spring. It clamps the offset and sets the
 * bone to the target plus that offset, reduced for hip bones. OnDisable puts every bone back at
 * its rest local position.
 */
using System.Linq;
using UnityEngine;

namespace FlorenceSuit {

    /// <summary>
    /// Springs soft-tissue bones from their animated rest transform. Spring state
    /// never feeds back into the bones it reads, so motion cannot compound.
    /// </summary>
    [DefaultExecutionOrder(300)]
    public class FlorenceSecondaryMotion : MonoBehaviour {
        private Transform[] bones;
        private Vector3[] rest;
        private Vector3[] positions, velocities;
        /// <summary>
        /// Largest allowed offset: 1.2% of the renderer height. For example, a height of 1.5 gives
        /// 0.018.
        /// </summary>
        private float limit;

        /// <summary>
        /// Only ever rises, so it reports the largest offset shown since creation.
        /// </summary>
        public float PeakDisplacement { get; private set; }

        private void Start() => Initialize();

        public void Initialize() {
            if (bones != null) return;
            bones = GetComponentsInChildren<Transform>()
                .Where(t => t.name == "DEF-breast.L" || t.name == "DEF-breast.R" ||
                            t.name == "DEF-ass.L" || t.name == "DEF-ass.R").ToArray();
            rest = bones.Select(t => t.localPosition).ToArray();
            positions = bones.Select(t => t.position).ToArray();
            velocities = new Vector3[bones.Length];
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            // 1.33 is the fallback height when no skinned renderers exist, which gives a limit of
            // about 0.016.
            var height = renderers.Length != 0
                ? renderers.Max(r => r.bounds.max.y) - renderers.Min(r => r.bounds.min.y)
                : 1.33f;
            limit = height * 0.012f;
        }

        private void LateUpdate() => Step(Time.deltaTime);

        /// <summary>Advances springs by an explicit interval.</summary>
        public void Step(float elapsed) {
            if (bones == null) return;
            // Long frames are capped at 0.033 s to keep the spring stable. Zero or negative
            // intervals change nothing.
            var dt = Mathf.Min(elapsed, 0.033f);
            if (dt <= 0f) return;
            for (var i = 0; i < bones.Length; i++) {
                var bone = bones[i];
                if (!bone || !bone.parent) continue;
                // Rest target in world space, computed from the parent's current animated
                // transform and the captured local position.
                var target = bone.parent.TransformPoint(rest[i]);
                // A jump of more than 1.5 world units, such as a teleport, snaps the spring to the
                // target with no velocity instead of swinging across.
                if (Vector3.Distance(target, positions[i]) > 1.5f) {
                    positions[i] = target;
                    velocities[i] = Vector3.zero;
                }
                var hipBone = bone.name.StartsWith("DEF-ass.");
                // Steps are at most 0.008 s long. For example, dt = 0.033 gives 5 substeps of
                // 0.0066 s each.
                var substeps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
                var stepSeconds = dt / substeps;
                for (var j = 0; j < substeps; j++) {
                    // Stiffness 144 times the offset from the target, minus damping 14.88 times
                    // the velocity. The update is semi-implicit Euler: velocity first, then
                    // position.
                    var acceleration = (target - positions[i]) * 12f * 12f -
                        2f * .62f * 12f * velocities[i];
                    velocities[i] += acceleration * stepSeconds;
                    positions[i] += velocities[i] * stepSeconds;
                }
                // The stored position is clamped as well, so the spring cannot build up beyond the
                // limit between frames.
                var solved = Vector3.ClampMagnitude(positions[i] - target, limit);
                positions[i] = target + solved;
                // Hip bones show 85% of the solved offset. The full offset is kept in positions.
                var rendered = solved * (hipBone ? 85f / 100f : 1f);
                PeakDisplacement = Mathf.Max(PeakDisplacement, rendered.magnitude);
                bone.position = target + rendered;
            }
        }

        private void OnDisable() {
            if (bones == null) return;
            for (var i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i].localPosition = rest[i];
        }
    }
}
