/*
 * Sets the pelvis corrective blend shape from how far the thighs are spread. Initialize finds the
 * humanoid leg bones and collects body, clothes and dress renderers, and it retries on every Apply
 * until it succeeds. Each LateUpdate measures the angle between the two thigh-to-knee directions,
 * maps it to a 0–100 weight, and writes that weight to each renderer whose mesh has the shape.
 * OnDisable sets the weight back to zero. Its execution order is 425, so it runs after the
 * secondary motion (300) and rigid placement (350) components.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FlorenceSuit {

    /// <summary>
    /// Drives a pelvis corrective blend shape on body and clothing renderers
    /// from the thigh spread angle, evaluated in LateUpdate after animation.
    /// </summary>
    [DefaultExecutionOrder(425)]
    public class FlorencePelvisCorrective : MonoBehaviour {
        public const string ShapeName = "PelvisSmoothSpread";
        /// <summary>
        /// Per-renderer cache. It holds the mesh the index was resolved for, so a mesh swap can be
        /// detected, and it holds the last weight written.
        /// </summary>
        private sealed class Target {
            public SkinnedMeshRenderer renderer;
            public Mesh mesh;
            /// <summary>
            /// -1 means the current mesh has no blend shape with this name, so the renderer is
            /// skipped.
            /// </summary>
            public int index = -1;
            /// <summary>
            /// NaN never equals any weight, so the next Apply or OnDisable always writes.
            /// </summary>
            public float previous = float.NaN;
        }
        private Transform leftThigh, rightThigh, leftKnee, rightKnee;
        private Target[] targets;
        private bool ready;
        public float SpreadAngle { get; private set; }
        public float CorrectiveWeight { get; private set; }

        private void Awake() => Initialize();

        /// <summary>
        /// Returns false without a humanoid avatar or any of the four leg bones. ready then stays
        /// false, so later Apply calls try again.
        /// </summary>
        public bool Initialize() {
            if (ready) return true;
            var animator = GetComponent<Animator>();
            if (!animator || !animator.avatar || !animator.isHuman) return false;
            leftThigh = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
            rightThigh = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
            leftKnee = animator.GetBoneTransform(HumanBodyBones.LeftLowerLeg);
            rightKnee = animator.GetBoneTransform(HumanBodyBones.RightLowerLeg);
            if (!leftThigh || !rightThigh || !leftKnee || !rightKnee) return false;

            var discovered = new List<Target>();
            // Inactive renderers are included. Only names containing _Body, _Clothes or _Dress are
            // kept.
            foreach (var candidate in GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
                if (candidate.name.StartsWith("GFL2 Thin Ink", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (candidate.name.IndexOf("_Body", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    candidate.name.IndexOf("_Clothes", System.StringComparison.OrdinalIgnoreCase) < 0 &&
                    candidate.name.IndexOf("_Dress", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                var target = new Target { renderer = candidate };
                Refresh(target);
                discovered.Add(target);
            }
            targets = discovered.ToArray();
            ready = true;
            return true;
        }

        private static void Refresh(Target target) {
            var mesh = target.renderer.sharedMesh;
            // Skips the lookup when the renderer still uses the same mesh. A renderer that still
            // has no mesh also keeps its -1 index. After a swap, the index is resolved again and
            // previous is cleared, so the new mesh gets a write.
            if (target.mesh == mesh && (mesh || target.index < 0)) return;
            target.mesh = mesh;
            target.index = mesh ? mesh.GetBlendShapeIndex(ShapeName) : -1;
            target.previous = float.NaN;
        }

        public void Apply() {
            if (!ready && !Initialize()) return;
            if (!leftThigh || !rightThigh || !leftKnee || !rightKnee) return;
            // World-space angle between the two upper-leg directions. Legs hanging parallel give
            // about 0 degrees.
            SpreadAngle = Vector3.Angle(leftKnee.position - leftThigh.position,
                rightKnee.position - rightThigh.position);
            // The 45–110 degree range is mapped to 0–1 and eased. For example, 77.5 degrees gives
            // t = 0.5 and a weight of 50. Anything at or below 45 gives 0, and anything at or
            // above 110 gives 100.
            CorrectiveWeight = Mathf.SmoothStep(0f, 100f, Mathf.InverseLerp(45f, 110f, SpreadAngle));
            for (var i = 0; i < targets.Length; i++) {
                var target = targets[i];
                if (!target.renderer) continue;
                Refresh(target);
                // An unchanged weight is not written again.
                if (target.index < 0 || target.previous == CorrectiveWeight) continue;
                target.renderer.SetBlendShapeWeight(target.index, CorrectiveWeight);
                target.previous = CorrectiveWeight;
            }
        }

        private void LateUpdate() => Apply();

        /// <summary>
        /// The shape is zeroed unless 0 was the last write. NaN counts as not zero, so a shape that
        /// was never written is still cleared. previous is then reset, so the first Apply after
        /// re-enabling writes again.
        /// </summary>
        private void OnDisable() {
            if (!ready) return;
            for (var i = 0; i < targets.Length; i++) {
                var target = targets[i];
                if (!target.renderer) continue;
                Refresh(target);
                if (target.index >= 0 && target.previous != 0f) target.renderer.SetBlendShapeWeight(target.index, 0f);
                target.previous = float.NaN;
            }
            SpreadAngle = CorrectiveWeight = 0f;
        }
    }
}
