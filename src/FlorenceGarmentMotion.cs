/*
 * Simulates eight garment panels as a closed ring of Verlet particle chains, one chain per panel,
 * and writes the result back as bone rotations. Initialize reads the panel bones, extends each
 * chain to its hem, records rest lengths and builds hem contact samples from the clothing mesh;
 * CreateThighSpheres fits the two spheres that both collision passes use. Each frame LateUpdate,
 * or an outside caller, runs StepFrame, then Step, which lets the physics budget decide whether
 * StepFull runs. StepFull integrates the particles and rotates the bones to match.
 * ResolveFabricContacts then turns root bones to lift skinned hem samples out of the spheres and
 * copies that motion back into the particles before strain and penetration are measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelReplacement;
using UnityEngine;

namespace FlorenceSuit;

/// <summary>Runtime cloth proxy driven by the imported Blender pants rig.</summary>
[DefaultExecutionOrder(400)]
public class FlorenceGarmentMotion : MonoBehaviour
{
    /// <summary>
    /// Bones per panel chain: 4 when waist bones exist (waist bone first, then three cloth bones),
    /// otherwise 3.
    /// </summary>
    private int boneCount;
    /// <summary>
    /// One particle per bone plus a tail particle at the hem, so 5 or 4 per panel.
    /// </summary>
    private int particleCount;
    /// <summary>
    /// Indexed [panel, link]; link 0 is the root whose parent anchors the whole panel.
    /// </summary>
    private Transform[,] bones;
    /// <summary>
    /// Rest positions of every particle, stored in the space of the root bone's parent so targets
    /// follow the body.
    /// </summary>
    private Vector3[,] local;
    /// <summary>
    /// Current and previous particle positions form the Verlet state (velocity is points minus
    /// previous); targets are the rest positions moved into world space for the current frame.
    /// </summary>
    private Vector3[,] points, previous, targets;
    private Quaternion[,] rest;
    /// <summary>
    /// Rest lengths: vertical between consecutive particles of one panel, lateral between the same
    /// row of neighbouring panels, panel 7 wrapping to panel 0.
    /// </summary>
    private float[,] vertical, lateral;
    /// <summary>
    /// Offset from the last bone to the hem tip, in that bone's local space, so it follows the
    /// bone's rotation and scale.
    /// </summary>
    private Vector3[] tailLocal;
    /// <summary>
    /// Absolute x lossy scale of the model, read once in Initialize; every distance tolerance is
    /// multiplied by it.
    /// </summary>
    private float scale;
    private Transform[] contactTransforms;
    /// <summary>
    /// Per contact sample, up to 12 slots (up to 3 vertices times 4 skin influences) of bone index,
    /// bind-space position and weight.
    /// </summary>
    private int[,] contactBoneIds;
    /// <summary>
    /// Current localToWorld matrices of the clothing mesh's bones, indexed like the mesh's bone
    /// array; ResolveFabricContacts refreshes entries as it rotates bones.
    /// </summary>
    private Matrix4x4[] contactMatrices;
    private Dictionary<Transform, int> contactLookup;
    private Vector3[,] contactLocal;
    private float[,] contactWeights;
    /// <summary>
    /// Panel that owns each sample, and how many of its 12 slots are used.
    /// </summary>
    private int[] contactPanels, contactSlots;
    private SphereCollider[] thighSpheres;
    private Vector3[] sphereCenters;
    private float[] sphereRadii;
    /// <summary>
    /// Frame count of the last StepFrame run; -1 lets the next call run no matter the frame.
    /// </summary>
    private int lastFrame = -1;
    private bool poseDriverChecked, externalPoseDriver;
    private RaidNightPhysicsBudget physicsBudget;

    /// <summary>
    /// Skins every mesh vertex on the CPU with linear blend skinning: each bone's current
    /// localToWorld times its bindpose, blended by the four weights, giving world-space positions
    /// for the current pose.
    /// </summary>
    private static Vector3[] SkinPoints(SkinnedMeshRenderer skin)
    {
        Mesh mesh = skin.sharedMesh;
        Vector3[] source = mesh.vertices;
        BoneWeight[] weights = mesh.boneWeights;
        Matrix4x4[] bindposes = mesh.bindposes;
        Matrix4x4[] matrices = skin.bones.Select((b, i) => b.localToWorldMatrix * bindposes[i]).ToArray();
        Vector3[] points = new Vector3[source.Length];
        for (int i = 0; i < source.Length; i++)
        {
            BoneWeight w = weights[i];
            points[i] = matrices[w.boneIndex0].MultiplyPoint3x4(source[i]) * w.weight0
                      + matrices[w.boneIndex1].MultiplyPoint3x4(source[i]) * w.weight1
                      + matrices[w.boneIndex2].MultiplyPoint3x4(source[i]) * w.weight2
                      + matrices[w.boneIndex3].MultiplyPoint3x4(source[i]) * w.weight3;
        }
        return points;
    }

    /// <summary>Fits two disabled trigger spheres to the skinned body around the upper thighs.
    /// Spheres created by an earlier call are reused.</summary>
    public static SphereCollider[] CreateThighSpheres(GameObject model)
    {
        // Only a complete pair is reused; with one or none, a new pair is built.
        SphereCollider[] existing = model.GetComponentsInChildren<SphereCollider>()
            .Where(c => c.name.StartsWith("ShirtCollision_Thigh_")).ToArray();
        if (existing.Length == 2) return existing;

        Animator animator = model.GetComponent<Animator>();
        SphereCollider[] result = new SphereCollider[2];
        // Single throws unless exactly one renderer has this name.
        SkinnedMeshRenderer pants = model.GetComponentsInChildren<SkinnedMeshRenderer>()
            .Single(r => r.name == "RalnoVio_Body_00");
        Vector3[] skin = SkinPoints(pants);
        for (int side = 0; side < 2; side++)
        {
            Transform hip = animator.GetBoneTransform(side == 0 ? HumanBodyBones.LeftUpperLeg : HumanBodyBones.RightUpperLeg);
            Transform knee = animator.GetBoneTransform(side == 0 ? HumanBodyBones.LeftLowerLeg : HumanBodyBones.RightLowerLeg);
            Vector3 axis = (knee.position - hip.position).normalized;
            float length = Vector3.Distance(hip.position, knee.position);
            // Starts 20% of the way from hip to knee. Three axes are built there: along the leg,
            // the model's right projected across it, and a front axis crossing both.
            Vector3 center = Vector3.Lerp(hip.position, knee.position, 0.2f);
            Vector3 side0 = Vector3.ProjectOnPlane(model.transform.right, axis).normalized;
            Vector3 front = Vector3.Cross(axis, side0).normalized;
            // Keeps skin vertices in a thin slab, within 5.5% of the hip-to-knee length along the
            // leg and 38% across it, so only a cross-section of the thigh is sampled.
            Vector3[] samples = skin.Where(v =>
                Mathf.Abs(Vector3.Dot(v - center, axis)) < length * 0.055f &&
                Mathf.Abs(Vector3.Dot(v - center, side0)) < length * 0.38f &&
                Mathf.Abs(Vector3.Dot(v - center, front)) < length * 0.38f).ToArray();
            if (samples.Length < 12)
                throw new Exception($"Cannot fit shirt thigh sphere to skin: {hip.name} samples={samples.Length} center={center} length={length} skinMin={skin.Aggregate(Vector3.Min)} skinMax={skin.Aggregate(Vector3.Max)}");
            // The extremes of the cross-section along both side and front axes give a bounding box
            // for the thigh.
            float minSide = samples.Min(v => Vector3.Dot(v - center, side0));
            float maxSide = samples.Max(v => Vector3.Dot(v - center, side0));
            float minFront = samples.Min(v => Vector3.Dot(v - center, front));
            float maxFront = samples.Max(v => Vector3.Dot(v - center, front));
            // Moves the centre into the middle of that box, in world space.
            center += side0 * ((minSide + maxSide) * 0.5f) + front * ((minFront + maxFront) * 0.5f);
            GameObject collider = new($"ShirtCollision_Thigh_{(side == 0 ? "L" : "R")}");
            collider.layer = 2;
            // Parenting with worldPositionStays false and then setting the world position keeps
            // the sphere on the hip as it moves.
            collider.transform.SetParent(hip, false);
            collider.transform.position = center;
            SphereCollider sphere = collider.AddComponent<SphereCollider>();
            // Radius is 0.48 times the wider extent of the box, divided by the lossy scale because
            // SphereCollider radius is in local units; for extents 0.12 and 0.10 the world radius
            // is 0.0576.
            sphere.radius = Mathf.Max(maxSide - minSide, maxFront - minFront) * 0.48f / Mathf.Abs(collider.transform.lossyScale.x);
            sphere.isTrigger = true;
            // Disabled triggers: only their transform, centre and radius are read by StepFull.
            sphere.enabled = false;
            result[side] = sphere;
        }
        return result;
    }
    public int CollisionCorrections { get; private set; }
    /// <summary>
    /// Zero until Initialize has built the contact samples.
    /// </summary>
    public int ContactSampleCount => contactPanels?.Length ?? 0;
    public float CurrentMaxThighPenetration { get; private set; }
    public float PeakDisplacement { get; private set; }
    public float MaximumStrain { get; private set; }

    /// <summary>Attaches the motion component to a model that carries the cloth chain bones and
    /// initializes it.</summary>
    public static FlorenceGarmentMotion Attach(GameObject model)
    {
        // An existing component is kept and only initialized; a new one is added only when the
        // first cloth bone is present, otherwise the result is null.
        var motion = model.GetComponent<FlorenceGarmentMotion>();
        Transform[] nodes = model.GetComponentsInChildren<Transform>();
        if (!motion && nodes.Any(t => t.name == "DEF-florence.cloth.00.00"))
            motion = model.AddComponent<FlorenceGarmentMotion>();

        // Initialize explicitly so the returned component is ready without waiting for Start.
        if (motion) motion.Initialize();
        return motion;
    }

    private void Start() => Initialize();

    public bool Initialize()
    {
        // Already built, so repeated calls from Start, Attach and Step are cheap. contactSlots is
        // set near the end, so a call that threw part way builds again.
        if (contactSlots != null) return true;
        Transform[] all = GetComponentsInChildren<Transform>();
        if (!all.Any(t => t.name == "DEF-florence.cloth.00.00")) return false;
        boneCount = all.Any(t => t.name == "DEF-florence.waist.00") ? 4 : 3;
        particleCount = boneCount + 1;
        bones = new Transform[8, boneCount]; local = new Vector3[8, particleCount];
        rest = new Quaternion[8, boneCount]; points = new Vector3[8, particleCount]; previous = new Vector3[8, particleCount]; targets = new Vector3[8, particleCount];
        vertical = new float[8, boneCount]; lateral = new float[8, particleCount];
        // Captured once; later changes to model scale are not picked up.
        scale = Mathf.Abs(transform.lossyScale.x);
        tailLocal = new Vector3[8];
        thighSpheres = CreateThighSpheres(gameObject);
        sphereCenters = new Vector3[2];
        sphereRadii = new float[2];
        for (int panel = 0; panel < 8; panel++)
        {
            for (int link = 0; link < boneCount; link++)
            {
                // With a waist, link 0 is the waist bone and the cloth indices shift down one;
                // panel 3 gives waist.03, cloth.03.00, cloth.03.01, cloth.03.02. Single throws if
                // any name is missing or repeated.
                string name = boneCount == 4 && link == 0
                    ? $"DEF-florence.waist.{panel:00}"
                    : $"DEF-florence.cloth.{panel:00}.{link - (boneCount == 4 ? 1 : 0):00}";
                bones[panel, link] = all.Single(t => t.name == name);
                rest[panel, link] = bones[panel, link].localRotation;
                // All particles of a panel are stored relative to the root bone's parent, not to
                // their own bones.
                local[panel, link] = bones[panel, 0].parent.InverseTransformPoint(bones[panel, link].position);
            }
        }

        // Extend each chain past its last bone to the farthest hem vertex that bone owns.
        SkinnedMeshRenderer pants = GetComponentsInChildren<SkinnedMeshRenderer>()
            .Single(r => r.name == "RalnoVio_Clothes_05");
        Vector3[] hemPoints = SkinPoints(pants);
        BoneWeight[] hemWeights = pants.sharedMesh.boneWeights;
        Transform[] hemBones = pants.bones;
        for (int panel = 0; panel < 8; panel++)
        {
            // The tail continues the direction of the last bone, starting with that bone's length.
            Vector3 last = bones[panel, boneCount - 1].position - bones[panel, boneCount - 2].position;
            Vector3 downward = last.normalized;
            float hemLength = Vector3.Distance(bones[panel, boneCount - 1].position, bones[panel, boneCount - 2].position);
            for (int i = 0; i < hemPoints.Length; i++)
            {
                // A vertex counts when its first influence is the last bone; its distance past the
                // bone along that direction can lengthen the tail, never shorten it.
                if (hemBones[hemWeights[i].boneIndex0] == bones[panel, boneCount - 1])
                    hemLength = Mathf.Max(hemLength, Vector3.Dot(hemPoints[i] - bones[panel, boneCount - 1].position, downward));
            }
            tailLocal[panel] = bones[panel, boneCount - 1].InverseTransformVector(downward * hemLength);
            local[panel, boneCount] = bones[panel, 0].parent.InverseTransformPoint(bones[panel, boneCount - 1].position + downward * hemLength);
            // Particles start at rest with zero velocity, since previous equals points.
            for (int i = 0; i < particleCount; i++)
                previous[panel, i] = points[panel, i] = bones[panel, 0].parent.TransformPoint(local[panel, i]);
        }
        for (int panel = 0; panel < 8; panel++) for (int link = 0; link < boneCount; link++) vertical[panel, link] = Vector3.Distance(points[panel, link], points[panel, link + 1]);
        // The modulo joins panel 7 to panel 0, closing the ring.
        for (int panel = 0; panel < 8; panel++) for (int i = 0; i < particleCount; i++) lateral[panel, i] = Vector3.Distance(points[panel, i], points[(panel + 1) % 8, i]);

        Mesh mesh = pants.sharedMesh;
        Vector3[] verts = mesh.vertices;
        Matrix4x4[] bindposes = mesh.bindposes;
        List<int[]> samples = new();
        bool[] hem = new bool[verts.Length];
        for (int i = 0; i < verts.Length; i++)
        {
            // A vertex is hem fabric when its first influence is any cloth or waist bone; each
            // such vertex becomes a one-vertex sample.
            hem[i] = hemBones[hemWeights[i].boneIndex0].name.StartsWith("DEF-florence.cloth.")
                  || hemBones[hemWeights[i].boneIndex0].name.StartsWith("DEF-florence.waist.");
            if (hem[i]) samples.Add(new[] { i });
        }
        HashSet<long> outerEdges = new();
        int[] triangles = mesh.triangles;
        for (int i = 0; i < triangles.Length; i += 3)
        {
            int a = triangles[i], b = triangles[i + 1], c = triangles[i + 2];
            // Triangles count only when all three corners are hem vertices; each adds a
            // three-vertex sample plus its edges.
            if (!hem[a] || !hem[b] || !hem[c]) continue;
            samples.Add(new[] { a, b, c });
            foreach (int[] edge in new[] { new[] { a, b }, new[] { b, c }, new[] { c, a } })
            {
                // Packs the smaller index into the high 32 bits and the larger into the low bits,
                // so an edge shared by two triangles gets one key; edge (5,3) becomes (3<<32)|5
                // and is added once.
                long key = ((long)Mathf.Min(edge[0], edge[1]) << 32) | (uint)Mathf.Max(edge[0], edge[1]);
                if (outerEdges.Add(key)) samples.Add(edge);
            }
        }

        // Keep only one sample of nearly coincident cloth/skin vertices per bone.  Their original skin
        // weights remain with the sample rather than being averaged into a synthetic influence.
        HashSet<string> cells = new();
        samples = samples.Where(sample =>
        {
            // The vertex with the largest first weight picks the owning bone.
            int dominant = sample.OrderByDescending(index => hemWeights[index].weight0).First();
            string owner = hemBones[hemWeights[dominant].boneIndex0].name;
            Vector3 centroid = Vector3.zero;
            foreach (int index in sample) centroid += hemPoints[index] / sample.Length;
            // Snaps the sample centroid to a grid around the model origin, cells 0.001 units wide
            // for single vertices and 0.024 for edges and triangles, scaled. A sample is dropped
            // when one with the same owner, vertex count and cell has already been kept.
            Vector3 rigPosition = (centroid - transform.position) / ((sample.Length == 1 ? 0.001f : 0.024f) * scale);
            return cells.Add(owner + ":" + sample.Length + ":" + Mathf.FloorToInt(rigPosition.x) + ":" + Mathf.FloorToInt(rigPosition.y) + ":" + Mathf.FloorToInt(rigPosition.z));
        }).ToList();

        contactTransforms = hemBones;
        contactMatrices = new Matrix4x4[contactTransforms.Length];
        contactLookup = contactTransforms.Select((b, i) => new { b, i }).ToDictionary(p => p.b, p => p.i);
        contactBoneIds = new int[samples.Count, 12];
        contactLocal = new Vector3[samples.Count, 12];
        contactWeights = new float[samples.Count, 12];
        contactPanels = new int[samples.Count];
        contactSlots = new int[samples.Count];
        for (int sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
        {
            // One slot per influence, so 4, 8 or 12 slots.
            contactSlots[sampleIndex] = samples[sampleIndex].Length * 4;
            int dominant = samples[sampleIndex].OrderByDescending(index => hemWeights[index].weight0).First();
            // The third dot-separated part of the owner bone name is the panel number for both
            // cloth.NN.MM and waist.NN names, e.g. "03" becomes panel 3.
            contactPanels[sampleIndex] = int.Parse(hemBones[hemWeights[dominant].boneIndex0].name.Split('.')[2]);
            for (int p = 0; p < samples[sampleIndex].Length; p++)
            {
                int index = samples[sampleIndex][p];
                BoneWeight w = hemWeights[index];
                int[] ids = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] weights = { w.weight0, w.weight1, w.weight2, w.weight3 };
                for (int influence = 0; influence < 4; influence++)
                {
                    int slot = p * 4 + influence;
                    contactBoneIds[sampleIndex, slot] = ids[influence];
                    // Pre-multiplying by the bindpose means ContactVertex needs only the bone's
                    // current localToWorld to skin the vertex.
                    contactLocal[sampleIndex, slot] = bindposes[ids[influence]].MultiplyPoint3x4(verts[index]);
                    // Dividing by the vertex count makes the blended result the centroid; a
                    // triangle's weights are each divided by 3.
                    contactWeights[sampleIndex, slot] = weights[influence] / samples[sampleIndex].Length;
                }
            }
        }
        return true;
    }

    private void LateUpdate()
    {
        // When the model is driven by an external pose builder, that driver calls StepFrame instead.
        if (!poseDriverChecked) { externalPoseDriver = GetComponent<AvatarBodyUpdater.OffsetBuilder>(); poseDriverChecked = true; }
        if (!externalPoseDriver) StepFrame();
    }

    public void StepFrame()
    {
        // Runs at most once per frame, whichever caller gets there first.
        if (lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        Step(Time.deltaTime);
    }

    /// <summary>
    /// Moves the two points along their line until they are length apart. When pinned, b takes the
    /// whole correction; otherwise each moves half. At length 1 and current distance 1.2 the
    /// correction is 0.2, so each end moves 0.1.
    /// </summary>
    private static void Distance(ref Vector3 a, ref Vector3 b, float length, bool pinned)
    {
        Vector3 d = b - a; float m = d.magnitude; if (m < 1e-7f) return;
        Vector3 correction = d * (1f - length / m);
        if (pinned) b -= correction; else { a += correction * .5f; b -= correction * .5f; }
    }

    private void Collide(ref Vector3 point, ref Vector3 history)
    {
        for (int i = 0; i < 2; i++)
        {
            // Runs against the padded radii that StepFull computes.
            Vector3 d = point - sphereCenters[i];
            float m = d.magnitude;
            if (m >= sphereRadii[i]) continue;
            // At the exact centre there is no direction, so the model's forward is used.
            Vector3 normal = m > 1e-7f ? d / m : transform.forward;
            Vector3 correction = normal * (sphereRadii[i] - m);
            // Moving history by the same amount keeps velocity; the next line then removes only
            // its inward part.
            point += correction; history += correction;
            // Keep the implied Verlet velocity out through the surface instead of retaining the motion that
            // caused the collision (which is what produced a visible bounce into and out of the surface).
            float inward = Vector3.Dot(point - history, normal);
            // Adding normal times inward sets the velocity's normal component to zero and leaves
            // the tangential motion.
            if (inward < 0f) history += normal * inward;
            CollisionCorrections++;
        }
    }

    /// <summary>
    /// Blends the sample's slots through the current contactMatrices, giving its world-space
    /// centroid in the current pose.
    /// </summary>
    private Vector3 ContactVertex(int v)
    {
        Vector3 outside = Vector3.zero;
        for (int slot = 0; slot < contactSlots[v]; slot++)
            if (contactWeights[v, slot] > 0f) outside += contactMatrices[contactBoneIds[v, slot]].MultiplyPoint3x4(contactLocal[v, slot]) * contactWeights[v, slot];
        return outside;
    }

    /// <summary>Pushes skinned hem samples out of the two thigh spheres by rotating the root bone of the
    /// owning panel, then carries the resulting bone motion back into the particle state.</summary>
    private void ResolveFabricContacts()
    {
        // Matrices must be read after StepFull has written the bone rotations, or samples would be
        // tested in the previous pose.
        for (int i = 0; i < contactTransforms.Length; i++) contactMatrices[i] = contactTransforms[i].localToWorldMatrix;
        // Up to eight rounds; stop early once a round makes no correction.
        for (int round = 0; round < 8; round++)
        {
            bool corrected = false;
            for (int i = 0; i < contactPanels.Length; i++)
            {
                Vector3 outside = ContactVertex(i);
                for (int d = 0; d < 2; d++)
                {
                    float radius = sphereRadii[d];
                    // Also catch samples lying just inside the sphere surface.
                    if ((outside - sphereCenters[d]).sqrMagnitude >= (radius - 0.0001f * scale) * (radius - 0.0001f * scale)) continue;
                    Transform rootBone = bones[contactPanels[i], 0];
                    Vector3 toCenter = sphereCenters[d] - rootBone.position;
                    float oldDistance = toCenter.magnitude;
                    Vector3 current = outside - rootBone.position;
                    float oldFromRoot = current.magnitude;
                    // Skipped when the root itself is inside the sphere, since no rotation about
                    // the root could clear it, or when the sample sits on the root.
                    if (oldDistance <= radius || oldFromRoot < 1e-6f) continue;
                    // Rotate the root bone so the sample lands on the tangent of the sphere; clamping the
                    // cosine keeps the rotation valid.
                    Vector3 centralAxis = toCenter / oldDistance;
                    // The sample keeps the side of the sphere it is already on; if it lies on the
                    // root-to-centre line, the model forward picks a side.
                    Vector3 chosenTangent = Vector3.ProjectOnPlane(current, centralAxis).normalized;
                    if (chosenTangent.sqrMagnitude < .5f) chosenTangent = Vector3.ProjectOnPlane(transform.forward, centralAxis).normalized;
                    // Law of cosines gives the angle at the root at which the sample, with its
                    // root distance unchanged, lies on the sphere. Root-to-sample 0.3,
                    // root-to-centre 0.25, radius 0.1 gives cos 0.95; placing the sample there
                    // leaves it exactly 0.1 from the centre.
                    float cos = Mathf.Clamp((oldFromRoot * oldFromRoot + oldDistance * oldDistance - radius * radius) / (2f * oldFromRoot * oldDistance), -1f, 1f);
                    Vector3 desired = centralAxis * cos + chosenTangent * Mathf.Sqrt(Mathf.Max(0f, 1f - cos * cos));
                    // Turns only the root bone; its children follow, so every panel bone's matrix
                    // is refreshed next.
                    rootBone.rotation = Quaternion.FromToRotation(current, desired) * rootBone.rotation;
                    for (int link = 0; link < boneCount; link++)
                    {
                        Transform rotated = bones[contactPanels[i], link];
                        contactMatrices[contactLookup[rotated]] = rotated.localToWorldMatrix;
                    }
                    CollisionCorrections++;
                    corrected = true;
                    // The other thigh may intersect the updated layer too, so only re-read the outside
                    // endpoint after the first sphere has resolved.
                    if (d == 0) outside = ContactVertex(i);
                }
            }
            if (!corrected) break;
        }

        // Copies the contact-adjusted bones back into the particles, moving previous by the same
        // offset so each particle keeps its velocity and the next frame starts from the corrected
        // pose.
        for (int p = 0; p < 8; p++)
        {
            for (int i = 0; i < particleCount; i++)
            {
                Vector3 moved = i < boneCount ? bones[p, i].position
                    : bones[p, boneCount - 1].position + bones[p, boneCount - 1].TransformVector(tailLocal[p]);
                ref Vector3 prior = ref previous[p, i];
                prior += moved - points[p, i];
                points[p, i] = moved;
            }
        }
    }

    private void ResetLodSimulation()
    {
        // Snaps every particle to its rest target with zero velocity, and clears lastFrame so
        // StepFrame can run again this frame.
        for (int p = 0; p < 8; p++) for (int i = 0; i < particleCount; i++) previous[p, i] = points[p, i] = bones[p, 0].parent.TransformPoint(local[p, i]);
        lastFrame = -1;
    }

    public void Step(float elapsed)
    {
        // Returns before the budget is created when the chain bones are missing.
        if (!Initialize()) return;

        // The physics budget decides whether this frame is simulated and resets the simulation
        // through ResetLodSimulation when needed.
        if (physicsBudget == null)
            physicsBudget = new RaidNightPhysicsBudget(this, bones.Cast<Transform>(), ResetLodSimulation, false);
        if (!physicsBudget.Begin(ref elapsed)) return;
        try
        {
            StepFull(elapsed);
        }
        finally
        {
            // Capture runs even when StepFull throws.
            physicsBudget.Capture();
        }
    }

    public void StepFull(float elapsed)
    {
        if (!Initialize() || elapsed <= 0f) return;
        // Large frame gaps must not become one impossible impulse.
        float frame = Mathf.Min(elapsed, 0.05f);
        const float stepTarget = 0.008f;
        // Substeps of at most 0.008 s: 0.0167 s becomes 3 steps of about 0.0056 s, and a 0.2 s gap
        // is clamped to 0.05 s and becomes 7 steps of about 0.0071 s.
        int steps = Mathf.Max(1, Mathf.CeilToInt(frame / stepTarget));
        float dt = frame / steps;
        for (int i = 0; i < 2; i++)
        {
            sphereCenters[i] = thighSpheres[i].transform.TransformPoint(thighSpheres[i].center);
            // The sphere collision radius is padded by 0.012 scaled units; the penetration figure
            // at the end subtracts this padding again.
            sphereRadii[i] = thighSpheres[i].radius * Mathf.Abs(thighSpheres[i].transform.lossyScale.x) + 0.012f * scale;
        }
        for (int p = 0; p < 8; p++) for (int i = 0; i < particleCount; i++) targets[p, i] = bones[p, 0].parent.TransformPoint(local[p, i]);
        // A root more than 1.5 world units from its target is treated as a teleport and the whole
        // simulation snaps to rest.
        if (Vector3.Distance(points[0, 0], targets[0, 0]) > 1.5f)
            for (int p = 0; p < 8; p++) for (int i = 0; i < particleCount; i++) previous[p, i] = points[p, i] = targets[p, i];

        for (int step = 0; step < steps; step++)
        {
            for (int p = 0; p < 8; p++)
            {
                // Roots are pinned to their targets every substep with no velocity.
                previous[p, 0] = points[p, 0] = targets[p, 0];
                for (int i = 1; i < particleCount; i++)
                {
                    // Damped velocity: exp(-10.5 dt) is about 0.92 at dt 0.008. A spring pulls
                    // each particle towards its target, stiffer (115) on the first cloth row below
                    // a waist than elsewhere (48), plus a scaled downward pull.
                    Vector3 p0 = points[p, i], move = (p0 - previous[p, i]) * Mathf.Exp(-10.5f * dt);
                    points[p, i] += move + (targets[p, i] - p0) * ((boneCount == 4 && i == 1 ? 115 : 48) * dt * dt) + Vector3.down * (.16f * scale * dt * dt);
                    previous[p, i] = p0;
                }
            }
            for (int iteration = 0; iteration < 24; iteration++)
            {
                // The first link is pinned because its upper particle is the root.
                for (int p = 0; p < 8; p++) for (int link = 0; link < boneCount; link++) Distance(ref points[p, link], ref points[p, link + 1], vertical[p, link], link == 0);
                // Lateral links start at row 1; the root row stays on its targets.
                for (int p = 0; p < 8; p++) for (int i = 1; i < particleCount; i++) Distance(ref points[p, i], ref points[(p + 1) % 8, i], lateral[p, i], false);
                // Caps each particle's offset from its target at 0.025 scaled units on the first
                // row below a waist and 0.1 elsewhere.
                for (int p = 0; p < 8; p++) for (int i = 1; i < particleCount; i++) points[p, i] = targets[p, i] + Vector3.ClampMagnitude(points[p, i] - targets[p, i], (boneCount == 4 && i == 1 ? .025f : .1f) * scale);
                // Colliding last in each iteration means the constraints above cannot leave a
                // particle inside a sphere.
                for (int p = 0; p < 8; p++) for (int i = 1; i < particleCount; i++) Collide(ref points[p, i], ref previous[p, i]);
            }
        }
        for (int p = 0; p < 8; p++)
        {
            for (int link = 0; link < boneCount; link++)
            {
                // Resetting to rest first makes each rotation absolute rather than adding onto
                // last frame's. Parents come before children, so each child's direction is
                // measured after its parent has turned.
                Transform b = bones[p, link]; b.localRotation = rest[p, link];
                Vector3 original = link < boneCount - 1 ? b.TransformVector(bones[p, link + 1].localPosition) : b.TransformVector(tailLocal[p]);
                b.rotation = Quaternion.FromToRotation(original, points[p, link + 1] - points[p, link]) * b.rotation;
                // Each step only raises this maximum, so it records the largest offset seen since
                // the component started.
                PeakDisplacement = Mathf.Max(PeakDisplacement, (points[p, link + 1] - targets[p, link + 1]).magnitude);
            }
        }
        ResolveFabricContacts();
        // Strain is the relative change of each vertical link from its rest length, measured after
        // contact resolution; 1.05 times rest gives 0.05.
        for (int p = 0; p < 8; p++) for (int link = 0; link < boneCount; link++) MaximumStrain = Mathf.Max(MaximumStrain, Mathf.Abs(Vector3.Distance(points[p, link], points[p, link + 1]) / vertical[p, link] - 1f));
        CurrentMaxThighPenetration = 0f;
        for (int i = 0; i < contactPanels.Length; i++)
        {
            Vector3 outside = ContactVertex(i);
            // Positive values mean a sample is inside a fitted sphere without padding, by that
            // distance; zero or below means all samples are outside.
            for (int d = 0; d < 2; d++) CurrentMaxThighPenetration = Mathf.Max(CurrentMaxThighPenetration, sphereRadii[d] - .012f * scale - Vector3.Distance(outside, sphereCenters[d]));
        }
    }
    private void OnDisable()
    {
        // Initialize never completed, so there is nothing to restore.
        if (bones == null) return;
        for (int p = 0; p < 8; p++)
        {
            // Unity's bool conversion skips bones that have been destroyed; the root goes back to
            // its rest position and every bone to its rest rotation.
            if (bones[p, 0]) bones[p, 0].position = bones[p, 0].parent.TransformPoint(local[p, 0]);
            for (int i = 0; i < boneCount; i++) if (bones[p, i]) bones[p, i].localRotation = rest[p, i];
        }
    }
}
