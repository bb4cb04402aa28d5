/*
 * Moves named accessory bones so they follow a small triangle skinned to the clothing's bones.
 * Initialize pairs each 3-vertex anchor mesh with the transform named by the anchor's suffix, and
 * it records which clothing bones the anchor's weights use. Each LateUpdate, at order 350, skins
 * the three anchor vertices with the current bone matrices. It then builds a frame from the
 * resulting triangle and places the accessory bone at that frame times a stored offset.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlorenceSuit {

    /// <summary>
    /// Skins representative points from planar reference polygons.
    /// Missing reference bones simply leave the static placement unchanged.
    /// </summary>
    [DefaultExecutionOrder(350)]
    public class FlorenceRigidAccessories : MonoBehaviour {
        /// <summary>
        /// The anchor mesh's bindposes hold one extra final matrix that is not a bone. It is the
        /// accessory's pose relative to the triangle frame, so matrices has one fewer entry than
        /// binds.
        /// </summary>
        private class Attachment {
            public Transform bone;
            public Vector3[] points;
            public BoneWeight[] weights;
            public Matrix4x4[] binds;
            public Matrix4x4 offset;
            public int[] used;
            public Matrix4x4[] matrices;
        }
        private Attachment[] attachments;
        private Transform[] skinBones;

        public void Initialize() {
            if (attachments != null) return;
            // Only the clothes renderer with this exact name supplies bones. Without it, the
            // attachment list is set empty, so Initialize does not search again and Apply does
            // nothing.
            var clothes = GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(r => r.name == "Default_Clothes_02");
            if (!clothes) { attachments = new Attachment[0]; return; }
            skinBones = clothes.bones;
            var transforms = GetComponentsInChildren<Transform>(true);
            var discovered = new List<Attachment>();
            // A filter named FlorenceRigidAnchor_X drives the first transform named X. Anchors
            // without a mesh, without a match, or without exactly three vertices are skipped.
            foreach (var filter in GetComponentsInChildren<MeshFilter>(true).Where(f => f.name.StartsWith("FlorenceRigidAnchor_"))) {
                var mesh = filter.sharedMesh;
                var bone = transforms.FirstOrDefault(t => t.name == filter.name.Substring("FlorenceRigidAnchor_".Length));
                if (!mesh || !bone || mesh.vertexCount != 3) continue;
                var attachment = new Attachment { bone = bone, points = mesh.vertices, weights = mesh.boneWeights, binds = mesh.bindposes };
                // Bone indices in the weights must fall below binds.Length - 1. They index both
                // the first bindposes and the clothes renderer's bones array.
                attachment.offset = attachment.binds[attachment.binds.Length - 1];
                attachment.matrices = new Matrix4x4[attachment.binds.Length - 1];
                var bones = new HashSet<int>();
                // Only bones with a nonzero weight are recorded, so Apply computes just those
                // matrices. Other entries in matrices are never filled.
                foreach (var w in attachment.weights) {
                    if (w.weight0 > 0f) bones.Add(w.boneIndex0);
                    if (w.weight1 > 0f) bones.Add(w.boneIndex1);
                    if (w.weight2 > 0f) bones.Add(w.boneIndex2);
                    if (w.weight3 > 0f) bones.Add(w.boneIndex3);
                }
                attachment.used = bones.ToArray();
                discovered.Add(attachment);
            }
            attachments = discovered.ToArray();
        }

        /// <summary>
        /// Linear blend skinning. The point is transformed by each weighted bone matrix, and the
        /// results are summed by weight. Zero weights are skipped, so their bone indices are never
        /// read.
        /// </summary>
        private static Vector3 Skin(Vector3 p, BoneWeight w, Matrix4x4[] m) {
            Vector3 result = Vector3.zero;
            if (w.weight0 > 0f) result += m[w.boneIndex0].MultiplyPoint3x4(p) * w.weight0;
            if (w.weight1 > 0f) result += m[w.boneIndex1].MultiplyPoint3x4(p) * w.weight1;
            if (w.weight2 > 0f) result += m[w.boneIndex2].MultiplyPoint3x4(p) * w.weight2;
            if (w.weight3 > 0f) result += m[w.boneIndex3].MultiplyPoint3x4(p) * w.weight3;
            return result;
        }

        public void Apply() {
            Initialize();
            foreach (var a in attachments) {
                // Each bone's world matrix times its bindpose. This maps rest-pose mesh space to
                // the current world pose, as mesh skinning does.
                foreach (var i in a.used) a.matrices[i] = skinBones[i].localToWorldMatrix * a.binds[i];
                var origin = Skin(a.points[0], a.weights[0], a.matrices);
                var across = Skin(a.points[1], a.weights[1], a.matrices) - origin;
                var toward = Skin(a.points[2], a.weights[2], a.matrices) - origin;
                var normal = Vector3.Cross(across, toward);
                // A collapsed triangle gives no usable frame, so this accessory keeps whatever
                // pose it had.
                if (normal.sqrMagnitude < 1e-12f || toward.sqrMagnitude < 1e-12f) continue;
                // The frame's forward axis is the triangle normal and its up axis is the second
                // edge. Scale comes from the absolute x scale of the root. The stored offset is
                // applied last, so the bone takes its position from column 3 and its rotation from
                // the product.
                var m = Matrix4x4.TRS(origin, Quaternion.LookRotation(normal.normalized, toward.normalized), Vector3.one * Mathf.Abs(transform.lossyScale.x)) * a.offset;
                a.bone.SetPositionAndRotation(m.GetColumn(3), m.rotation);
            }
        }

        private void LateUpdate() => Apply();
    }
}
