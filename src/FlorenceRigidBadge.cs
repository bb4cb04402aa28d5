/*
 * Places the badge transform on the jacket by skinning a 3-vertex anchor triangle with the jacket
 * renderer's bones. It builds a world rotation from that triangle and reapplies the badge's rest
 * local offset and rotation. An optional clearance mesh supplies sample triangles on the jacket
 * surface, each paired with a point on the badge card. After placement, the card is measured
 * against the surface along the outward normal, and the badge is pushed outward if it is closer
 * than the required gap. Initialize must succeed before Apply does anything, and Apply runs each
 * LateUpdate.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlorenceSuit {
    /// <summary>
    /// Positions the authored medal from the right lapel polygon. Runs after the
    /// Animator result and before Unity's skinned-mesh bone matrices are uploaded.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public class FlorenceRigidBadge : MonoBehaviour {
        private SkinnedMeshRenderer anchors;
        private MeshFilter anchorData;
        private Transform badge;
        /// <summary>
        /// The badge's original parent. Its world scale converts the rest offset into world units.
        /// </summary>
        private Transform restFrame;
        private Vector3[] vertices;
        private BoneWeight[] weights;
        private Matrix4x4[] binds;
        /// <summary>
        /// The badge's authored local position and rotation, captured once and reused as the rest
        /// offset from the solved frame.
        /// </summary>
        private Vector3 offset;
        private Quaternion rotation;
        private bool initialized;
        /// <summary>
        /// Clearance data comes in vertex triples. The mesh normals channel holds badge-local card
        /// points, and the uv channel holds barycentric weights. Only the first entry of each
        /// triple is read.
        /// </summary>
        private Vector3[] clearanceVertices, cardPoints;
        private BoneWeight[] clearanceWeights;
        private Matrix4x4[] clearanceBinds;
        private Vector2[] clearanceBary;
        private Transform[] skinBones;
        private Matrix4x4[] skinMatrices, clearanceMatrices;
        private int[] usedBones;
        public int CachedBoneCount => usedBones == null ? 0 : usedBones.Length;
        /// <summary>
        /// Number of clearance triangles, which is the clearance vertex count divided by 3.
        /// </summary>
        public int ClearanceSampleCount => clearanceVertices == null ? 0 : clearanceVertices.Length / 3;
        public float MinimumCardClearance { get; private set; }
        public float ClearancePush { get; private set; }

        private void Start() => Initialize();

        /// <summary>
        /// The component disables itself when the jacket renderer, the badge, or the anchor mesh
        /// cannot be found. It also disables itself when the anchor does not have exactly three
        /// weighted vertices.
        /// </summary>
        public bool Initialize() {
            if (initialized) return true;
            anchors = GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name.Contains("_Jacket"));
            anchorData = GetComponentsInChildren<MeshFilter>(true).FirstOrDefault(r => r.name == "FlorenceBadgeAnchors");
            badge = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "FlorenceBadgeRigid");
            if (!anchors || !badge || !anchorData || !anchorData.sharedMesh) {
                enabled = false;
                return false;
            }
            restFrame = badge.parent;
            offset = badge.localPosition;
            rotation = badge.localRotation;
            vertices = anchorData.sharedMesh.vertices;
            weights = anchorData.sharedMesh.boneWeights;
            binds = anchorData.sharedMesh.bindposes;
            var clearanceData = GetComponentsInChildren<MeshFilter>(true)
                .FirstOrDefault(r => r.name == "FlorenceBadgeClearance");
            if (clearanceData && clearanceData.sharedMesh) {
                var clearanceMesh = clearanceData.sharedMesh;
                clearanceVertices = clearanceMesh.vertices;
                clearanceWeights = clearanceMesh.boneWeights;
                clearanceBinds = clearanceMesh.bindposes;
                cardPoints = clearanceMesh.normals;
                clearanceBary = clearanceMesh.uv;
            }
            // Bone indices in both the anchor weights and the clearance weights refer to this
            // jacket bones array.
            skinBones = anchors.bones;
            skinMatrices = new Matrix4x4[binds.Length];
            // Stays null without a clearance mesh, so UpdateMatrices skips the second bindpose
            // set.
            clearanceMatrices = clearanceBinds == null ? null : new Matrix4x4[clearanceBinds.Length];
            var bones = new HashSet<int>();
            // Union of the nonzero-weighted bones from both meshes, so one pass updates every
            // matrix that either mesh needs.
            foreach (var weight in weights.Concat(clearanceWeights ?? new BoneWeight[0])) {
                if (weight.weight0 > 0f) bones.Add(weight.boneIndex0);
                if (weight.weight1 > 0f) bones.Add(weight.boneIndex1);
                if (weight.weight2 > 0f) bones.Add(weight.boneIndex2);
                if (weight.weight3 > 0f) bones.Add(weight.boneIndex3);
            }
            usedBones = bones.ToArray();
            initialized = vertices.Length == 3 && weights.Length == 3;
            if (!initialized) enabled = false;
            return initialized;
        }

        /// <summary>
        /// Each used bone's world matrix is read once and combined with both bindpose sets.
        /// </summary>
        private void UpdateMatrices() {
            foreach (var index in usedBones) {
                var worldFromLocal = skinBones[index].localToWorldMatrix;
                skinMatrices[index] = worldFromLocal * binds[index];
                if (clearanceMatrices != null)
                    clearanceMatrices[index] = worldFromLocal * clearanceBinds[index];
            }
        }

        private static Vector3 Skin(Vector3 p, BoneWeight w, Matrix4x4[] matrices) {
            Vector3 result = Vector3.zero;
            if (w.weight0 > 0f) result += matrices[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
            if (w.weight1 > 0f) result += matrices[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
            if (w.weight2 > 0f) result += matrices[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
            if (w.weight3 > 0f) result += matrices[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
            return result;
        }

        private Vector3 Point(int i) => Skin(vertices[i], weights[i], skinMatrices);
        private Vector3 ClearancePoint(int i) => Skin(clearanceVertices[i],
            clearanceWeights[i], clearanceMatrices);

        /// <summary>Solve the rest-space plane to world and place the badge.</summary>
        public void Apply() {
            if (!initialized && !Initialize()) return;
            UpdateMatrices();
            Vector3 origin = Point(0);
            Vector3 across = Point(1) - origin;
            Vector3 toward = Point(2) - origin;
            Vector3 normal = Vector3.Cross(across, toward);
            // Returning here also leaves the badge pose, MinimumCardClearance and ClearancePush at
            // their values from the last frame that solved.
            if (normal.sqrMagnitude < 1e-12f || toward.sqrMagnitude < 1e-12f) return;
            var solvedRotation = Quaternion.LookRotation(normal.normalized, toward.normalized);
            // The rest offset is in parent-local units. Scaling it by the parent's world scale and
            // rotating it by the solved frame reproduces the authored placement relative to the
            // triangle.
            badge.SetPositionAndRotation(
                origin + solvedRotation * Vector3.Scale(offset, restFrame.lossyScale),
                solvedRotation * rotation);
            // MinimumCardClearance stays at infinity, and the push stays 0, when there is no
            // clearance data or its channel lengths do not match.
            MinimumCardClearance = float.PositiveInfinity;
            ClearancePush = 0f;
            if (clearanceVertices != null && clearanceVertices.Length % 3 == 0 &&
                cardPoints.Length == clearanceVertices.Length &&
                clearanceBary.Length == clearanceVertices.Length) {
                var outward = normal.normalized;
                // The normal is flipped when needed so that outward points to the same side as the
                // root's forward axis.
                if (Vector3.Dot(outward, transform.forward) < 0f) outward = -outward;
                var worldFromLocal = badge.localToWorldMatrix;
                for (var index = 0; index < clearanceVertices.Length; index += 3) {
                    // The third weight is 1 - x - y. For example, bary (0.2, 0.3) blends the three
                    // skinned vertices by 0.2, 0.3 and 0.5.
                    var bary = clearanceBary[index];
                    var triangle = ClearancePoint(index) * bary.x +
                        ClearancePoint(index + 1) * bary.y +
                        ClearancePoint(index + 2) * (1f - bary.x - bary.y);
                    // Signed gap along outward from the surface point to the card point, which is
                    // moved to world space by the badge's matrix. Negative values mean the card is
                    // behind the surface.
                    MinimumCardClearance = Mathf.Min(MinimumCardClearance,
                        Vector3.Dot(worldFromLocal.MultiplyPoint3x4(cardPoints[index]) - triangle,
                            outward));
                }
                // The required gap scales with the root's absolute x scale. For example, at scale
                // 1 with a minimum gap of 0.0005, the push is 0.001 and the reported clearance
                // becomes 0.0015.
                var requiredClearance = 0.0015f * Mathf.Abs(transform.lossyScale.x);
                ClearancePush = Mathf.Max(0f, requiredClearance - MinimumCardClearance);
                badge.position += outward * ClearancePush;
                MinimumCardClearance += ClearancePush;
            }
        }

        private void LateUpdate() => Apply();
    }
}
