/*
 * Animates a skirt-like garment as eight panels of bone chains around the waist. Each chain
 * becomes a row of particles that is stepped with position-based dynamics, and the result is
 * written back as bone rotations. Initialize finds the panel bones, measures rest lengths along
 * and between panels, fits two thigh spheres to the body skin, and samples the hem mesh into
 * skinned contact points. Each frame, Step pulls the particles toward the animated pose and
 * applies distance, offset and sphere constraints. It then aims the bones at the particles and
 * rotates panel roots so the sampled fabric clears the spheres.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using ModelReplacement;
using ModelReplacement.AvatarBodyUpdater;

namespace FlorenceSuit
{
    // Garment points are guide particles pinned to the panel bone chains; the written
    // bones drive the hem-weighted mesh.
    [DefaultExecutionOrder(400)]
    public class FlorenceGarmentMotion : MonoBehaviour
    {
        /// <summary>
        /// Holds the Time.frameCount of the last StepFrame, so several calls in one frame simulate
        /// only once; -1 means no frame has run yet.
        /// </summary>
        int lastFrame = -1;
        /// <summary>
        /// boneCount is 4 when waist bones exist and 3 otherwise; particleCount adds one tail
        /// particle past the last bone, so 4 bones give 5 particles.
        /// </summary>
        int boneCount, particleCount;
        /// <summary>
        /// Indexed [panel, slot] for 8 panels; slot 0 is the bone nearest the waist, and its parent
        /// is the reference frame for the rest pose.
        /// </summary>
        Transform[,] bones;
        /// <summary>
        /// local holds rest particle positions in the frame of slot 0's parent, and targets holds
        /// the same positions in world space for this frame. points and previous are the current
        /// and last-substep positions, and their difference is the Verlet velocity.
        /// </summary>
        Vector3[,] local, points, previous, targets;
        /// <summary>
        /// Rest local rotations; they are restored before each bone is re-aimed and again in
        /// OnDisable.
        /// </summary>
        Quaternion[,] rest;
        /// <summary>
        /// vertical[p,i] is the rest length from particle i to i+1 of one panel; lateral[p,i] is
        /// the rest distance to the same particle on the next panel, wrapping from 7 back to 0.
        /// </summary>
        float[,] vertical, lateral;
        /// <summary>
        /// Offset from the last bone to the tail particle, kept in that bone's local space.
        /// </summary>
        Vector3[] tailLocal;
        /// <summary>
        /// Absolute x lossy scale of the model at initialization; every tolerance below is
        /// multiplied by it.
        /// </summary>
        float scale;
        Transform[] contactTransforms;
        /// <summary>
        /// Each contact sample has up to 12 slots: 3 vertices times 4 bone influences.
        /// </summary>
        int[,] contactBoneIds;
        Matrix4x4[] contactMatrices;
        Dictionary<Transform, int> contactLookup;
        Vector3[,] contactLocal;
        float[,] contactWeights;
        int[] contactPanels, contactSlots;
        SphereCollider[] thighSpheres;
        Vector3[] sphereCenters;
        float[] sphereRadii;
        /// <summary>
        /// Counts every sphere push from both particle and fabric passes; it is never reset.
        /// </summary>
        public int CollisionCorrections { get; private set; }
        public int ContactSampleCount { get => contactPanels == null ? 0 : contactPanels.Length; }
        /// <summary>
        /// Deepest overlap of any contact sample with either thigh sphere after the last step,
        /// without the added cloth thickness; 0 when every sample is clear.
        /// </summary>
        public float CurrentMaxThighPenetration { get; private set; }

        /// <summary>
        /// Skins a mesh on the CPU into world space by blending, per vertex, four influences of
        /// (bone world matrix × bindpose), which gives the current posed vertex positions.
        /// </summary>
        static Vector3[] SkinPoints(SkinnedMeshRenderer skin)
        {
            var mesh = skin.sharedMesh;
            var vertices = mesh.vertices; var weights = mesh.boneWeights;
            var bind = skin.bones.Select((b, i) => b.localToWorldMatrix * mesh.bindposes[i]).ToArray();
            var result = new Vector3[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                var w = weights[i];
                result[i] = bind[w.boneIndex0].MultiplyPoint3x4(vertices[i]) * w.weight0 +
                            bind[w.boneIndex1].MultiplyPoint3x4(vertices[i]) * w.weight1 +
                            bind[w.boneIndex2].MultiplyPoint3x4(vertices[i]) * w.weight2 +
                            bind[w.boneIndex3].MultiplyPoint3x4(vertices[i]) * w.weight3;
            }
            return result;
        }

        /// <summary>
        /// Reuses the two named spheres when exactly two exist; otherwise builds one sphere per leg
        /// from the body skin in its current pose.
        /// </summary>
        public static SphereCollider[] CreateThighSpheres(GameObject model)
        {
            var existing = model.GetComponentsInChildren<SphereCollider>().Where(c => c.name.StartsWith("ShirtCollision_Thigh_")).ToArray();
            if (existing.Length == 2) return existing;
            var animator = model.GetComponent<Animator>();
            var colliders = new SphereCollider[2];
            var skin = model.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "RalnoVio_Body_00");
            var skinPoints = SkinPoints(skin);
            for (int side = 0; side < 2; side++)
            {
                var hip = animator.GetBoneTransform(side == 0 ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
                var knee = animator.GetBoneTransform(side == 0 ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
                // The thigh frame is the hip-to-knee axis; the sphere starts 20% of the way down
                // it.
                var axis = (knee.position - hip.position).normalized;
                var length = Vector3.Distance(hip.position, knee.position);
                var center = Vector3.Lerp(hip.position, knee.position, .2f);
                // Use the character's frontal plane rather than asset-authoring local
                // axes.
                var right = Vector3.ProjectOnPlane(model.transform.right, axis).normalized;
                var forward = Vector3.Cross(axis, right).normalized;
                // Takes a thin slab of skin: within 5.5% of the thigh length along the axis and
                // 38% across. For length 0.4, the slab is 0.044 thick and 0.304 wide each way.
                var thigh = skinPoints.Where(v => Mathf.Abs(Vector3.Dot(v - center, axis)) < length * .055f &&
                    Mathf.Abs(Vector3.Dot(v - center, right)) < length * .38f &&
                    Mathf.Abs(Vector3.Dot(v - center, forward)) < length * .38f).ToArray();
                // Fit the bounds of this character's skin around its actual
                // hip/knee pose.
                if (thigh.Length < 12) throw new Exception("Cannot fit shirt thigh sphere to skin: " + hip.name + " samples=" + thigh.Length + " center=" + center + " length=" + length + " skinMin=" + skinPoints.Aggregate(Vector3.Min) + " skinMax=" + skinPoints.Aggregate(Vector3.Max));
                // Bounds of the slab along right (x) and forward (z), relative to the center; y
                // stays 0 because the axis direction is not refit.
                var minLocal = new Vector3(
                    thigh.Min(v => Vector3.Dot(v - center, right)), 0,
                    thigh.Min(v => Vector3.Dot(v - center, forward)));
                var maxLocal = new Vector3(
                    thigh.Max(v => Vector3.Dot(v - center, right)), 0,
                    thigh.Max(v => Vector3.Dot(v - center, forward)));
                // Moves the center to the middle of those bounds, so a right range from -0.05 to
                // 0.07 shifts it 0.01 along right.
                center += right * ((minLocal.x + maxLocal.x) * .5f) + forward * ((minLocal.z + maxLocal.z) * .5f);
                var collider = new GameObject("ShirtCollision_Thigh_" + (side == 0 ? "L" : "R"));
                collider.layer = 2; // Ignore Raycast.
                // Parented to the upper-leg bone so it follows the leg; the world position is set
                // after parenting.
                collider.transform.SetParent(hip, false);
                collider.transform.position = center;
                var sphere = collider.AddComponent<SphereCollider>();
                // World radius is 0.48 times the wider extent, divided by lossy scale because
                // SphereCollider radius is local. Extents 0.12 and 0.10 at scale 1 give 0.0576.
                sphere.radius = Mathf.Max(maxLocal.x - minLocal.x, maxLocal.z - minLocal.z) * .48f / Mathf.Abs(collider.transform.lossyScale.x);
                sphere.isTrigger = true;
                // A disabled trigger; this class reads only its transform, center and radius.
                sphere.enabled = false;
                colliders[side] = sphere;
            }
            return colliders;
        }
        /// <summary>
        /// Both values are running maxima over the component's lifetime and are never reset.
        /// </summary>
        public float PeakDisplacement { get; private set; }
        public float MaximumStrain { get; private set; }
        /// <summary>
        /// Returns the existing component, or adds one only when the first cloth bone is present,
        /// then initializes it; with neither, the result is null.
        /// </summary>
        public static FlorenceGarmentMotion Attach(GameObject model)
        {
            var result = model.GetComponent<FlorenceGarmentMotion>();
            if (!result && model.GetComponentsInChildren<Transform>().Any(t => t.name == "DEF-florence.cloth.00.00"))
                result = model.AddComponent<FlorenceGarmentMotion>();
            if (result) result.Initialize();
            return result;
        }
        void Start()
        {
            Initialize();
        }

        /// <summary>
        /// Idempotent: returns true once bones are set and false when the cloth bones are absent.
        /// Single throws when an expected bone or mesh is missing or duplicated.
        /// </summary>
        public bool Initialize()
        {
            if (bones != null) return true;
            var transforms = GetComponentsInChildren<Transform>();
            if (!transforms.Any(t => t.name == "DEF-florence.cloth.00.00")) return false;
            boneCount = transforms.Any(t => t.name == "DEF-florence.waist.00") ? 4 : 3; particleCount = boneCount + 1;
            bones = new Transform[8, boneCount]; local = new Vector3[8, particleCount]; rest = new Quaternion[8, boneCount];
            points = new Vector3[8, particleCount]; previous = new Vector3[8, particleCount]; targets = new Vector3[8, particleCount];
            vertical = new float[8, boneCount]; lateral = new float[8, particleCount]; scale = Mathf.Abs(transform.lossyScale.x);
            tailLocal = new Vector3[8];
            thighSpheres = CreateThighSpheres(gameObject);
            sphereCenters = new Vector3[2]; sphereRadii = new float[2];

            for (int panel = 0; panel < 8; panel++) for (int slot = 0; slot < boneCount; slot++)
            {
                // With 4 bones, slot 0 maps to waist.NN and slot k to cloth.NN.(k-1); with 3
                // bones, slot k maps to cloth.NN.k. For example, panel 3 slot 2 with waist bones
                // is cloth.03.01.
                bones[panel, slot] = transforms.Single(t => t.name == (boneCount == 4 && slot == 0
                    ? "DEF-florence.waist." + panel.ToString("00")
                    : "DEF-florence.cloth." + panel.ToString("00") + "." + (slot - (boneCount == 4 ? 1 : 0)).ToString("00")));
                rest[panel, slot] = bones[panel, slot].localRotation;
                local[panel, slot] = bones[panel, 0].parent.InverseTransformPoint(bones[panel, slot].position);
            }
            var hem = GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "RalnoVio_Clothes_05");
            var hemPoints = SkinPoints(hem);
            var hemWeights = hem.sharedMesh.boneWeights;
            for (int panel = 0; panel < 8; panel++)
            {
                // The tail continues the last segment's direction. Its length is at least the
                // segment length and stretches to the farthest hem vertex whose primary influence
                // is the last bone, measured along that direction. For example, a 0.1 segment with
                // a vertex projecting 0.14 gives a 0.14 tail.
                var direction = (bones[panel, boneCount - 1].position - bones[panel, boneCount - 2].position).normalized;
                var length = Vector3.Distance(bones[panel, boneCount - 1].position, bones[panel, boneCount - 2].position);
                for (int vertex = 0; vertex < hemPoints.Length; vertex++)
                    if (hem.bones[hemWeights[vertex].boneIndex0] == bones[panel, boneCount - 1])
                        length = Mathf.Max(length, Vector3.Dot(hemPoints[vertex] - bones[panel, boneCount - 1].position, direction));
                tailLocal[panel] = bones[panel, boneCount - 1].InverseTransformVector(direction * length);
                local[panel, boneCount] = bones[panel, 0].parent.InverseTransformPoint(bones[panel, boneCount - 1].position + direction * length);
                // points and previous start equal, so the particles begin at rest.
                for (int i = 0; i < particleCount; i++) points[panel, i] = previous[panel, i] = bones[panel, 0].parent.TransformPoint(local[panel, i]);
            }
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < boneCount; i++)
                vertical[panel, i] = Vector3.Distance(points[panel, i], points[panel, i + 1]);
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < particleCount; i++)
                lateral[panel, i] = Vector3.Distance(points[panel, i], points[(panel + 1) % 8, i]);

            // Sample the irregular flared-hem mesh rather than replacing it by
            // its bone centers.  This gives thigh collisions a full local
            // footprint.  Use cloth vertices directly, plus triangles and
            // connected pairs of such vertices in the flare.
            var mesh = hem.sharedMesh; var vertices = mesh.vertices; var bind = mesh.bindposes;
            // Candidate contact samples are single vertices, whole triangles and triangle edges,
            // each stored as a vertex-index array.
            var samples = new List<int[]>();
            var accepted = new bool[vertices.Length];
            for (int v = 0; v < vertices.Length; v++)
            {
                // A vertex qualifies only if its first bone influence is a panel bone.
                accepted[v] = hem.bones[hemWeights[v].boneIndex0].name.StartsWith("DEF-florence.cloth.") ||
                    hem.bones[hemWeights[v].boneIndex0].name.StartsWith("DEF-florence.waist.");
                if (accepted[v]) samples.Add(new[] { v });
            }
            var edges = new HashSet<long>();
            var triangles = mesh.triangles;
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
                // A triangle is used only when all three corners qualify.
                if (!(accepted[a] && accepted[b] && accepted[c])) continue;
                samples.Add(new[] { a, b, c });
                var edgeTriangle = new[] { a, b, c };
                for (int j = 0; j < 3; j++)
                {
                    int x = edgeTriangle[j], y = edgeTriangle[(j + 1) % 3];
                    // Packs the smaller index high and the larger low, so a shared edge is added
                    // once whatever the winding.
                    long key = ((long)Mathf.Min(x, y) << 32) | (uint)Mathf.Max(x, y);
                    if (edges.Add(key)) samples.Add(new[] { x, y });
                }
            }
            var cells = new HashSet<string>();
            // Thins samples by grid cell. The key is the dominant bone, the sample size and the
            // cell of the sample's average position relative to the model. Cells are 0.001×scale
            // for single vertices and 0.024×scale for edges and triangles, so one multi-vertex
            // sample per bone, size and cell survives.
            samples = samples.Where(sample => {
                // The dominant vertex has the largest first weight; on a tie, the first in the
                // sample wins.
                int dominant = sample.OrderByDescending(index => hemWeights[index].weight0).First();
                string bone = hem.bones[hemWeights[dominant].boneIndex0].name;
                Vector3 average = Vector3.zero;
                foreach (int i in sample) average += hemPoints[i] / sample.Length;
                average = (average - transform.position) / ((sample.Length == 1 ? .001f : .024f) * scale);
                return cells.Add(bone + ":" + sample.Length + ":" + Mathf.FloorToInt(average.x) + ":" +
                                 Mathf.FloorToInt(average.y) + ":" + Mathf.FloorToInt(average.z));
            }).ToList();
            contactTransforms = hem.bones;
            contactMatrices = new Matrix4x4[contactTransforms.Length];
            // Maps each hem bone to its matrix index, so bones moved during contact resolution can
            // refresh their own matrices.
            contactLookup = contactTransforms.Select((b, i) => new { b, i }).ToDictionary(pair => pair.b, pair => pair.i);
            contactBoneIds = new int[samples.Count, 12]; contactLocal = new Vector3[samples.Count, 12]; contactWeights = new float[samples.Count, 12];
            contactPanels = new int[samples.Count]; contactSlots = new int[samples.Count];
            for (int v = 0; v < samples.Count; v++)
            {
                // Slots in use are vertices × 4, so 12 for a triangle and 8 for an edge.
                contactSlots[v] = samples[v].Length * 4;
                int anchor = samples[v].OrderByDescending(index => hemWeights[index].weight0).First();
                // The panel comes from the third dot-separated part of the dominant bone's name,
                // which is the panel number for both cloth and waist bones.
                contactPanels[v] = int.Parse(hem.bones[hemWeights[anchor].boneIndex0].name.Split('.')[2]);
                for (int k = 0; k < samples[v].Length; k++)
                {
                    int index = samples[v][k];
                    var w = hemWeights[index];
                    var ids = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    var ws = new[] { w.weight0, w.weight1, w.weight2, w.weight3 };
                    for (int i = 0; i < 4; i++)
                    {
                        int slot = k * 4 + i;
                        contactBoneIds[v, slot] = ids[i];
                        // Stores the vertex in each bone's bind space, so ContactVertex can
                        // re-skin it with current matrices.
                        contactLocal[v, slot] = bind[ids[i]].MultiplyPoint3x4(vertices[index]);
                        // Dividing by the vertex count makes the sample the average of its skinned
                        // vertices; for an edge, each weight is halved.
                        contactWeights[v, slot] = ws[i] / samples[v].Length;
                    }
                }
            }
            return true;
        }

        void LateUpdate()
        {
            // When an OffsetBuilder is attached, this component does not step itself; StepFrame
            // has to be called from elsewhere.
            if (!GetComponent<OffsetBuilder>()) StepFrame();
        }
        public void StepFrame()
        {
            if (lastFrame == Time.frameCount) return;
            lastFrame = Time.frameCount; Step(Time.deltaTime);
        }

        /// <summary>
        /// Restores a rest length along the segment. When pinned, only b moves the full correction;
        /// otherwise each end moves half. With rest 1 and current 1.2, each end moves 0.1. A
        /// near-zero span has no direction and is skipped.
        /// </summary>
        static void Distance(ref Vector3 a, ref Vector3 b, float length, bool pinned)
        {
            var delta = b - a; float current = delta.magnitude; if (current < 1e-7f) return;
            var correction = delta * (1f - length / current);
            if (pinned) b -= correction; else { a += correction * .5f; b -= correction * .5f; }
        }
        void Collide(ref Vector3 point, ref Vector3 history)
        {
            for (int i = 0; i < 2; i++)
            {
                // Pushes a particle out to the sphere surface and moves history by the same
                // amount, so the push adds no velocity.
                var delta = point - sphereCenters[i]; float distance = delta.magnitude; if (distance >= sphereRadii[i]) continue;
                // A particle at the exact center is pushed along the model's forward axis.
                var normal = distance > 1e-7f ? delta / distance : transform.forward;
                var correction = normal * (sphereRadii[i] - distance);
                point += correction; history += correction;
                // A prismatic hem is a strip, not a balloon: remove only the
                // outward-velocity contribution of the projected collision.
                float outward = Vector3.Dot(point - history, normal);
                // outward is the normal component of the Verlet velocity; when it is negative
                // (moving inward), history shifts so that component becomes zero, and tangential
                // and outward motion are kept.
                if (outward < 0) history += normal * outward;
                CollisionCorrections++;
            }
        }

        /// <summary>
        /// Re-skins one contact sample with the cached matrices, reading only its used slots and
        /// skipping zero weights.
        /// </summary>
        Vector3 ContactVertex(int v)
        {
            Vector3 result = Vector3.zero;
            for (int i = 0; i < contactSlots[v]; i++)
                if (contactWeights[v, i] > 0) result += contactMatrices[contactBoneIds[v, i]].MultiplyPoint3x4(contactLocal[v, i]) * contactWeights[v, i];
            return result;
        }

        void ResolveFabricContacts()
        {
            // Refreshes the matrices after Step has rewritten the bone rotations.
            for (int i = 0; i < contactTransforms.Length; i++) contactMatrices[i] = contactTransforms[i].localToWorldMatrix;
            // Place each shirt panel's first bone after the leg skeleton is set.
            // Transformed skin samples are the only place where fabric, not just
            // the guide skeleton, is known to be outside the thigh spheres.
            for (int pass = 0; pass < 8; pass++)
            {
                // Runs up to 8 passes and stops early after a pass that moves nothing.
                bool moved = false;
                for (int v = 0; v < contactPanels.Length; v++)
                {
                    var point = ContactVertex(v);
                    for (int s = 0; s < 2; s++)
                    {
                        float radius = sphereRadii[s];
                        // Only samples deeper than 0.0001×scale inside the sphere count, so
                        // samples left on the surface don't trigger again.
                        if ((point - sphereCenters[s]).sqrMagnitude >= (radius - .0001f * scale) * (radius - .0001f * scale)) continue;
                        var anchor = bones[contactPanels[v], 0];
                        var toSphere = sphereCenters[s] - anchor.position;
                        float hip = toSphere.magnitude;
                        var toPoint = point - anchor.position;
                        float pointDistance = toPoint.magnitude;
                        // No tangent exists when the panel root is inside the sphere, and no
                        // direction exists when the sample sits at the root.
                        if (hip <= radius || pointDistance < 1e-6f) continue;
                        var axis = toSphere / hip;
                        // The side to swing toward is the sample's offset perpendicular to the
                        // root-to-sphere axis, falling back to the model's forward axis.
                        var normal = Vector3.ProjectOnPlane(toPoint, axis).normalized;
                        if (normal.sqrMagnitude < .5f) normal = Vector3.ProjectOnPlane(transform.forward, axis).normalized;
                        // Law of cosines for sides pointDistance, hip and radius: the cosine at
                        // the root between the sphere axis and a point on the sphere at the
                        // sample's distance. With hip 0.3, radius 0.1 and pointDistance 0.25, it
                        // is 0.95.
                        float angle = Mathf.Clamp((pointDistance * pointDistance + hip * hip - radius * radius) / (2 * pointDistance * hip), -1, 1);
                        var tangentTarget = axis * angle + normal * Mathf.Sqrt(Mathf.Max(0, 1 - angle * angle));
                        // Rotates the panel root so the sample's direction becomes that target
                        // direction; child bones follow.
                        anchor.rotation = Quaternion.FromToRotation(toPoint, tangentTarget) * anchor.rotation;
                        // Refreshes that panel's matrices so later samples in the pass see the new
                        // pose.
                        for (int bone = 0; bone < boneCount; bone++)
                        {
                            var file = bones[contactPanels[v], bone];
                            contactMatrices[contactLookup[file]] = file.localToWorldMatrix;
                        }
                        CollisionCorrections++; moved = true;
                        // Re-skins after the first sphere so the second sphere tests the moved
                        // sample.
                        if (s == 0) point = ContactVertex(v);
                    }
                }
                if (!moved) break;
            }
            // Snaps the particles onto the final bones and shifts previous by the same offset, so
            // the next frame keeps its velocity.
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < particleCount; i++)
            {
                var target = i < boneCount ? bones[panel, i].position : bones[panel, boneCount - 1].position + bones[panel, boneCount - 1].TransformVector(tailLocal[panel]);
                previous[panel, i] += target - points[panel, i]; points[panel, i] = target;
            }
        }

        public void Step(float elapsed)
        {
            if (!Initialize() || elapsed <= 0) return;
            // elapsed is capped at 0.05 and split into substeps of at most 0.008. For example,
            // 0.02 gives 3 steps of about 0.0067, and 0.1 is capped to 7 steps of about 0.0071.
            float total = Mathf.Min(elapsed, .05f); int steps = Mathf.CeilToInt(total / .008f); float dt = total / steps;
            for (int i = 0; i < 2; i++)
            {
                // World-space sphere data is recomputed each step because the spheres ride the
                // legs.
                sphereCenters[i] = thighSpheres[i].transform.TransformPoint(thighSpheres[i].center);
                // Include a small cloth thickness; without it PBD converges
                // exactly to tangent contact.
                sphereRadii[i] = thighSpheres[i].radius * Mathf.Abs(thighSpheres[i].transform.lossyScale.x) + .012f * scale;
            }
            // Targets follow the animated pelvis frame through slot 0's parent.
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < particleCount; i++)
                targets[panel, i] = bones[panel, 0].parent.TransformPoint(local[panel, i]);
            // A teleport/reset can place limbs arbitrarily far from this frame's
            // pelvis. Reinitialize matching particles once rather than letting
            // PBD interpret the discontinuity as tens of thousands of strains.
            if (Vector3.Distance(points[0, 0], targets[0, 0]) > 1.5f)
                for (int panel = 0; panel < 8; panel++) for (int i = 0; i < particleCount; i++)
                    points[panel, i] = previous[panel, i] = targets[panel, i];
            for (int step = 0; step < steps; step++)
            {
                for (int panel = 0; panel < 8; panel++)
                {
                    // The root particle is pinned to its target with zero velocity.
                    points[panel, 0] = previous[panel, 0] = targets[panel, 0];
                    for (int particle = 1; particle < particleCount; particle++)
                    {
                        var old = points[panel, particle];
                        // Velocity is damped by exp(-10.5 dt), about 0.92 per 0.008 substep.
                        var velocity = (old - previous[panel, particle]) * Mathf.Exp(-10.5f * dt);
                        // Give only the waist extension a modestly stiffer
                        // relaxation.
                        points[panel, particle] += velocity +
                            (targets[panel, particle] - old) * ((boneCount == 4 && particle == 1 ? 115 : 48) * dt * dt) +
                            Vector3.down * (.16f * scale * dt * dt);
                        // The pre-update position becomes the history for the next substep's
                        // velocity.
                        previous[panel, particle] = old;
                    }
                }
                // Each of 24 iterations applies, in order: chain lengths (first segment pinned at
                // the root), the lateral ring, an offset clamp from target of 0.1×scale (0.025 for
                // the waist extension), and the spheres. Collision runs last, so its result stands
                // at the end of each iteration.
                for (int iter = 0; iter < 24; iter++)
                {
                    for (int panel = 0; panel < 8; panel++) for (int i = 0; i < boneCount; i++)
                        Distance(ref points[panel, i], ref points[panel, i + 1], vertical[panel, i], i == 0);
                    for (int panel = 0; panel < 8; panel++) for (int i = 1; i < particleCount; i++)
                        Distance(ref points[panel, i], ref points[(panel + 1) % 8, i], lateral[panel, i], false);
                    for (int panel = 0; panel < 8; panel++) for (int i = 1; i < particleCount; i++)
                        points[panel, i] = targets[panel, i] + Vector3.ClampMagnitude(points[panel, i] - targets[panel, i],
                            (boneCount == 4 && i == 1 ? .025f : .1f) * scale);
                    for (int panel = 0; panel < 8; panel++) for (int i = 1; i < particleCount; i++)
                        Collide(ref points[panel, i], ref previous[panel, i]);
                }
            }
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < boneCount; i++)
            {
                // Resets each bone to its rest rotation, then turns the rest direction toward its
                // child particle. The rest direction is the child's local position, or the tail
                // offset for the last bone.
                var bone = bones[panel, i]; bone.localRotation = rest[panel, i];
                var finalDirection = i < boneCount - 1 ? bone.TransformVector(bones[panel, i + 1].localPosition) : bone.TransformVector(tailLocal[panel]);
                bone.rotation = Quaternion.FromToRotation(finalDirection, points[panel, i + 1] - points[panel, i]) * bone.rotation;
                // Report cumulative point displacement from the target pose.
                PeakDisplacement = Mathf.Max(PeakDisplacement, (points[panel, i + 1] - targets[panel, i + 1]).magnitude);
            }
            // Runs after the bones are written, because contact sampling skins from the bone
            // matrices.
            ResolveFabricContacts();
            // Relative length error of any segment, so a 0.1 rest segment stretched to 0.11 gives
            // 0.1.
            for (int panel = 0; panel < 8; panel++) for (int i = 0; i < boneCount; i++)
                MaximumStrain = Mathf.Max(MaximumStrain, Mathf.Abs(Vector3.Distance(points[panel, i], points[panel, i + 1]) / vertical[panel, i] - 1f));
            CurrentMaxThighPenetration = 0;
            for (int v = 0; v < contactPanels.Length; v++)
            {
                var point = ContactVertex(v);
                // The 0.012×scale thickness is subtracted, so the value measures overlap with the
                // collider's own sphere.
                for (int s = 0; s < 2; s++) CurrentMaxThighPenetration = Mathf.Max(CurrentMaxThighPenetration, sphereRadii[s] - .012f * scale - Vector3.Distance(point, sphereCenters[s]));
            }
        }
        /// <summary>
        /// Restores each panel root's rest position and every rest rotation, skipping destroyed
        /// bones; nothing happens before initialization.
        /// </summary>
        void OnDisable()
        {
            if (bones == null) return;
            for (int panel = 0; panel < 8; panel++)
            {
                if (bones[panel, 0]) bones[panel, 0].position = bones[panel, 0].parent.TransformPoint(local[panel, 0]);
                for (int i = 0; i < boneCount; i++) if (bones[panel, i]) bones[panel, i].localRotation = rest[panel, i];
            }
        }
    }
}
