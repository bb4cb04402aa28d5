/*
 * Drives secondary motion for a rigged avatar. Bone chains under jiggle-rig roots are simulated as
 * damped spring point chains whose segments are kept outside sphere and capsule colliders. Bones
 * named phys_breast. or phys_butt. get a spring-damper toward their animated rest position.
 * Skinned cloth and body meshes have their vertices pushed out of the same colliders. Initialize
 * builds chains, body regions and surface records once, and later calls return early. Each Step
 * advances the body regions, reads every collider once into the shared frameContacts snapshot,
 * solves each chain against that snapshot, and then corrects the meshes from the same snapshot.
 * Mesh skinning data is cached statically per source mesh; it can be primed from a prefab and
 * cleared.
 */
using HarmonyLib;
using JigglePhysics;
using ModelReplacement;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlorenceSuit;
/// <summary>
/// Execution order 350 makes this LateUpdate run after scripts with a lower order value, so the
/// chain solve reads transforms those scripts have already moved this frame.
/// </summary>
[DefaultExecutionOrder(350)]
public class FlorenceNativeMotion:MonoBehaviour {
    /// <summary>
    /// One simulated chain. points, velocity, target and flowTarget hold one entry per bone plus
    /// one for the tip, so index i+1 is the far end of segment i. contacts and contactIds are
    /// parallel: contactIds[i] indexes frameContacts for contacts[i].
    /// </summary>
    private class Chain { public Transform[] bones; public Transform tip; public Vector3[] localPositions, points, velocity, target, flowTarget; public Quaternion[] localRotations, rotations; public Collider[] contacts; public int[] contactIds;
        /// <summary>
        /// guideBuffers has one array per segment, sized to contacts; GuideContacts fills its front
        /// and guideCounts says how many entries are valid. cone is in radians. padding and
        /// shoulderPadding are fractions of the average segment length.
        /// </summary>
        public Contact[] contactBuffer; public Contact[][] guideBuffers; public bool hair; public float cone, padding, shoulderPadding, spring, damping, gravity;
        /// <summary>
        /// previousAnchor detects root jumps that force a reset. lengths holds the animated segment
        /// lengths, recomputed every Step.
        /// </summary>
        public Vector3 previousAnchor; public bool initialized; public float[] lengths; public int[] guideCounts;
        /// <summary>
        /// The attachment axes are stored in the root's parent space, so TransformDirection later
        /// gives their current world direction.
        /// </summary>
        public bool dressDrape; public Vector3 attachmentUp; public Vector3 attachmentRight; }
    private readonly List<Chain> chains = new();
    /// <summary>
    /// Initialize adds only renderers not named _Hair that have at least one moving vertex.
    /// </summary>
    private readonly List<HairSurface> hairSurfaces = new();
    /// <summary>
    /// rest is the bone's local position at Initialize. position and velocity are world-space
    /// spring state. previousTarget detects teleports.
    /// </summary>
    private class BodyRegion { public Transform bone, tip; public Vector3 rest, position, velocity, previousTarget; public bool initialized, breast; }
    private readonly List<BodyRegion> bodyRegions = new();
    /// <summary>
    /// Trigger colliders that Initialize disables. ReadContact still reads them while they are
    /// disabled, and OnDestroy re-enables them.
    /// </summary>
    private readonly HashSet<Collider> privateContacts = new();
    /// <summary>
    /// Scratch buffers shared by every Solve call, sized to the largest contact count of any chain
    /// and to at least one entry.
    /// </summary>
    private Constraint[] constraints;
    private Contact[] reachableContacts;
    private Transform gazeFrame;
    public int ChainCount => chains.Count;
    public float MaximumParticlePenetration { get; private set; }
    public float MaximumSegmentPenetration { get; private set; }
    /// <summary>
    /// CollisionCorrections and SlowCollisionSearches are zeroed at the start of each Step. The
    /// peak and maximum values below only ever grow.
    /// </summary>
    public int CollisionCorrections { get; private set; }
    public int SlowCollisionSearches { get; private set; }
    public string WorstContact { get; private set; }
    /// <summary>
    /// SurfaceContactCorrections is zeroed by each CorrectHairSurface pass.
    /// MaximumSurfaceCorrectionWorld and RejectedSurfaceCorrections accumulate.
    /// </summary>
    public int SurfaceContactCorrections { get; private set; }
    public float MaximumSurfaceCorrectionWorld { get; private set; }
    public int RejectedSurfaceCorrections { get; private set; }
    public int BodyRegionCount => bodyRegions.Count;
    public float PeakBreastDisplacement { get; private set; }
    public float PeakButtDisplacement { get; private set; }
    public float MaximumBodyOffsetRatio { get; private set; }
    /// <summary>
    /// Because it is combined with &amp;=, once a non-finite body offset appears this stays false.
    /// </summary>
    public bool BodyPhysicsFinite { get; private set; } = true;

    /// <summary>
    /// Shared by all instances and keyed by the source mesh asset. Entries live until
    /// ClearSurfaceCache.
    /// </summary>
    private static readonly Dictionary<Mesh, SourceSurface> surfaceCache = new();
    /// <summary>
    /// Per-renderer state for vertex correction. original is the bind-space vertex array from the
    /// cache. vertices is a scratch copy written to the instanced mesh. matrices holds the
    /// per-frame skin matrix for each bone. changed records whether the last pass edited any
    /// vertex.
    /// </summary>
    private class HairSurface {
        public SkinnedMeshRenderer renderer; public bool hair; public Collider[] contacts;
        public Mesh source, mesh; public Vector3[] original, vertices;
        public BoneWeight[] weights; public Matrix4x4[] bind; public Matrix4x4[] matrices;
        public Transform[] bones; public Contact[] contactBuffer; public int[] moving; public int[] usedBones; public int[] contactIds;
        /// <summary>
        /// blendIds maps a vertex index to the id of its distinct bone-weight tuple. blends and
        /// inverses cache that tuple's blended matrix and its inverse. blendStamps records the
        /// blendFrame in which each cached entry was computed.
        /// </summary>
        public int[][] vertexContacts; public int[] blendIds; public int[] blendStamps;
        public Matrix4x4[] blends, inverses; public int blendFrame; public bool changed;
    }
    private class SourceSurface {
        public Mesh source; public Vector3[] original;
        public BoneWeight[] weights; public Matrix4x4[] bind;
        public int[] moving, usedBones;
    }
    /// <summary>
    /// Gives each distinct BoneWeight among the moving vertices a compact id; vertices with
    /// identical weights share it. For example, three moving vertices with equal weights all get id
    /// 0, and a fourth with different weights gets id 1. Non-moving vertices keep id 0 but are
    /// never looked up.
    /// </summary>
    private static void InitializeBlends(HairSurface surface) {
        Dictionary<BoneWeight, int> ids = new(); surface.blendIds = new int[surface.weights.Length];
        foreach (int index in surface.moving) {
            BoneWeight w = surface.weights[index]; if (!ids.TryGetValue(w, out int blend)) { blend = ids.Count; ids.Add(w, blend); }
            surface.blendIds[index] = blend; }
        surface.blendStamps = new int[ids.Count]; surface.blends = new Matrix4x4[ids.Count];
        surface.inverses = new Matrix4x4[ids.Count];
    }
    /// <summary>
    /// Returns the linear blend of the four skin matrices weighted by w, computing it and its
    /// inverse at most once per blendFrame for each weight tuple. blendStamps starts at 0 and
    /// blendFrame is incremented before the first use, so the first lookup in a pass always
    /// recomputes.
    /// </summary>
    private static Matrix4x4 CachedBlend(HairSurface surface, int index, BoneWeight w,
        Matrix4x4 a, Matrix4x4 b, Matrix4x4 c, Matrix4x4 d) {
        int id = surface.blendIds[index];
        if (surface.blendStamps[id] != surface.blendFrame) {
            Matrix4x4 blend = new(); for (int i=0;i<4;i++) blend.SetColumn(i,
                a.GetColumn(i)*w.weight0+b.GetColumn(i)*w.weight1+c.GetColumn(i)*w.weight2+d.GetColumn(i)*w.weight3);
            surface.blends[id] = blend; surface.inverses[id] = blend.inverse; surface.blendStamps[id] = surface.blendFrame; }
        return surface.blends[id];
    }
    /// <summary>
    /// Walks from the bone up through its ancestors. It returns true when the bone or any ancestor
    /// has one of the two listed names. Such bones build no chain and do not mark vertices as
    /// moving.
    /// </summary>
    private static bool BicepSleeve(Transform bone) {
        for (; bone; bone=bone.parent) if (bone.name=="phys_scarf_native_089_00"||bone.name=="phys_scarf_native_224_00") return true;
        return false;
    }
    /// <summary>
    /// A cache hit returns the first result for this mesh, whatever hair and pinned are on later
    /// calls. On a miss, it marks each rig bone as movable or not, then keeps the vertices with
    /// enough movable weight.
    /// </summary>
    private static SourceSurface SurfaceData(SkinnedMeshRenderer renderer,bool hair,HashSet<string> pinned) {
        Mesh source=renderer.sharedMesh; if(surfaceCache.TryGetValue(source,out SourceSurface cached)) return cached;
        Transform[] rigBones=renderer.bones; bool[] fromContacts=new bool[rigBones.Length];
        for(int b=0;b<rigBones.Length;b++) {
            // For hair meshes, phys_hair bones are movable. For other meshes, only phys_scarf and
            // phys_dress bones are movable, and only if they are not a pinned chain root. Bones
            // below the two sleeve roots are never movable.
            string n=rigBones[b].name; fromContacts[b]=!BicepSleeve(rigBones[b])&&(hair?n.StartsWith("phys_hair"):!pinned.Contains(n)&&(n.StartsWith("phys_scarf")||n.StartsWith("phys_dress")));
        }
        BoneWeight[] weights=source.boneWeights; List<int> moving=new();
        // A vertex counts as moving when its weight on movable bones sums above 0.01. For example,
        // 0.995 body plus 0.005 scarf gives 0.005, so that vertex stays fixed.
        for(int v=0;v<weights.Length;v++) { BoneWeight w=weights[v]; float movable=(fromContacts[w.boneIndex0]?w.weight0:0)+(fromContacts[w.boneIndex1]?w.weight1:0)+(fromContacts[w.boneIndex2]?w.weight2:0)+(fromContacts[w.boneIndex3]?w.weight3:0); if(movable>0.01f) moving.Add(v); }
        // Collects every bone with positive weight on a moving vertex, sorted. Only these bones
        // get skin matrices each frame.
        HashSet<int> used=new(); foreach(int v in moving) { BoneWeight w=weights[v]; if(w.weight0>0) used.Add(w.boneIndex0); if(w.weight1>0) used.Add(w.boneIndex1); if(w.weight2>0) used.Add(w.boneIndex2); if(w.weight3>0) used.Add(w.boneIndex3); }
        // Mesh.vertices and Mesh.bindposes return arrays, and these are stored and shared through
        // the cache.
        return surfaceCache[source]=new SourceSurface { source=source,original=source.vertices,weights=weights,bind=source.bindposes,moving=moving.ToArray(),usedBones=used.OrderBy(i=>i).ToArray() };
    }
    /// <summary>
    /// Fills the cache from a prefab before instances need it. Pinned names are the root names of
    /// the prefab's jiggle rigs, and the renderer filter matches the one in Initialize.
    /// </summary>
    public static void PrimeSurfaceData(GameObject prefab) {
        HashSet<string> pinned=new(prefab.GetComponentsInChildren<JiggleRigBuilder>(true).Select(r=>r.GetRootTransform()).Where(t=>t).Select(t=>t.name));
        foreach(SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.name.Contains("_Hair")||r.name.Contains("_Dress")||r.name.Contains("_Clothes")||r.name.Contains("_Body"))) SurfaceData(renderer,renderer.name.Contains("_Hair"),pinned);
    }
    public static void ClearSurfaceCache() { surfaceCache.Clear(); }
    /// <summary>
    /// Runs once; later calls return early once chains or body regions exist. The jiggle rigs are
    /// disabled here and their chains are rebuilt with this component's own solver.
    /// </summary>
    public void Initialize() {
        if (chains.Count>0||bodyRegions.Count>0) return;
        // Optional reference frame whose up axis the hair flow straightens against. When it is
        // absent, transform.up is used.
        gazeFrame = GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name=="FlorenceGazeFrame");
        foreach (Transform bone in GetComponentsInChildren<Transform>(true).Where(b => b.name.StartsWith("phys_breast.") || b.name.StartsWith("phys_butt."))) {
            // Without includeInactive this search skips inactive children. Regions whose bone has
            // no phys_body_tip_ descendant are not created.
            Transform tip = bone.GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name.StartsWith("phys_body_tip_"));
            if (tip) bodyRegions.Add(new BodyRegion { bone = bone, tip = tip, rest = bone.localPosition,
                breast = bone.name.StartsWith("phys_breast.") });
        }
        foreach (JiggleRigBuilder rig in GetComponentsInChildren<JiggleRigBuilder>(true)) {
            // Every rig is disabled, including those skipped below, so none of them keeps moving
            // its bones alongside this solver.
            rig.enabled = false;
            Transform root = rig.GetRootTransform(); if (!root || BicepSleeve(root)) continue;
            List<Transform> bones = new() { root }; Transform current = root; Transform tip = null;
            // The stem is the root name up to its last underscore. For example,
            // phys_scarf_native_089_00 gives phys_scarf_native_089. Each next bone must start with
            // the stem plus an underscore.
            string stem = root.name[..root.name.LastIndexOf("_")];
            while (current.childCount > 0) {
                // Follows only the first matching child at each level. A phys_tip_ child ends the
                // walk and becomes the chain tip.
                Transform next = current.Cast<Transform>().FirstOrDefault(t => t.name.StartsWith(stem + "_") || t.name.StartsWith("phys_tip_"));
                if (!next) break; if (next.name.StartsWith("phys_tip_")) { tip = next; break; }
                current = next; bones.Add(current);
            }
            // A chain needs at least two bones, which the tip extrapolation in Step relies on.
            if (bones.Count<2) continue;
            // Prefix tests are ordered from most to least specific in the ternaries below, because
            // phys_hair_bang names also start with phys_hair.
            bool hair=root.name.StartsWith("phys_hair"), cloth=root.name.StartsWith("phys_scarf"),
                bang=root.name.StartsWith("phys_hair_bang"), upper=root.name.StartsWith("phys_hair_upper"), tuft=root.name.StartsWith("phys_hair_tuft");
            // Hair chains collide with every sphere or capsule collider on the avatar whose parent
            // is not a phys_ bone. Other chains use the rig's own collider list. Other collider
            // shapes are dropped.
            Collider[] contacts=(hair?GetComponentsInChildren<Collider>(true)
                .Where(contact=>contact.transform.parent&&!contact.transform.parent.name.StartsWith("phys_")):rig.colliders.AsEnumerable())
                .Where(c=>c&&(c is SphereCollider||c is CapsuleCollider)).ToArray();
            Contact[][] guideBuffers=new Contact[bones.Count][];
            for(int i=0;i<guideBuffers.Length;i++) guideBuffers[i]=new Contact[contacts.Length];
            // Default tuning. For example, a bang chain gets a 6° cone, spring 180, damping 18 and
            // gravity 0.005. A dress chain, which is neither hair nor scarf, gets a 28° cone,
            // padding 0.08, spring 95, damping 10 and gravity 0.035.
            chains.Add(new Chain { bones=bones.ToArray(), tip=tip, hair=hair,
                target=new Vector3[bones.Count+1], rotations=new Quaternion[bones.Count], points=new Vector3[bones.Count+1], velocity=new Vector3[bones.Count+1], contactBuffer=new Contact[contacts.Length], guideBuffers=guideBuffers, localPositions=bones.Select(b=>b.localPosition).ToArray(), localRotations=bones.Select(b=>b.localRotation).ToArray(), contacts=contacts,
                cone=(bang?6:upper?8:tuft?20:hair?18:cloth?32:28)*Mathf.Deg2Rad, padding=hair?0.18f:cloth?0.18f:0.08f,
                shoulderPadding=0.25f, spring=bang?180:upper?160:tuft?110:95, damping=bang||upper?18:tuft?13:10,
                gravity=bang?0.005f:upper?0.012f:tuft?0.008f:0.035f });
        }
        FlorenceNativePhysicsData physicsData=FlorenceNativePhysicsData.Ensure(gameObject,null);
        if(physicsData) foreach(Chain chain in chains) {
            FlorenceNativePhysicsData.ChainProfile profile=physicsData.chains.FirstOrDefault(p=>p.root==chain.bones[0].name);
            // A profile whose root matches the chain's root name replaces the defaults and
            // tightens padding to 0.04 and shoulder padding to 0.06.
            if(profile!=null) { chain.spring=profile.spring; chain.damping=profile.damping; chain.cone=profile.cone*Mathf.Deg2Rad; chain.gravity=profile.gravity; chain.padding=0.04f; chain.shoulderPadding=0.06f; }
        }
        // Drape handling is enabled only when a profile exists for this dress root; it then
        // applies to every phys_dress_native_ chain.
        bool nativeDress=physicsData.chains.Any(p=>p.root=="phys_dress_native_255_00");
        foreach(Chain chain in chains) {
            chain.lengths=new float[chain.bones.Length]; chain.guideCounts=new int[chain.bones.Length];
            chain.dressDrape=nativeDress&&chain.bones[0].name.StartsWith("phys_dress_native_");
            // Records the avatar's up and right axes in the root's parent space at Initialize
            // time. Step turns them back into world space to learn how far the attachment has
            // tilted.
            if(chain.dressDrape) { chain.attachmentUp=chain.bones[0].parent.InverseTransformDirection(transform.up); chain.attachmentRight=chain.bones[0].parent.InverseTransformDirection(transform.right); }
        }
        // The union of every chain's colliders. Step reads each one once per frame into
        // frameContacts, and chains and surfaces index that shared array.
        frameColliders = chains.SelectMany(c=>c.contacts).Distinct().ToArray();
        frameContacts=new Contact[frameColliders.Length];
        // For avatars whose name has this prefix, enabled trigger colliders with Contact in their
        // name are disabled. ReadContact still reads them for the solver.
        if(name.StartsWith("Florence_AlluringLarkspur",System.StringComparison.Ordinal))
            foreach(Collider collider in frameColliders) if(collider.enabled&&collider.isTrigger&&collider.name.IndexOf("Contact",System.StringComparison.Ordinal)>=0) { privateContacts.Add(collider); collider.enabled=false; }
        Dictionary<Collider,int> contactIndices=frameColliders.Select((c,i)=>new {c,i}).ToDictionary(x=>x.c,x=>x.i);
        foreach(Chain chain in chains) chain.contactIds=chain.contacts.Select(c=>contactIndices[c]).ToArray();
        // Sized to the largest per-chain contact count, since Solve fills at most one constraint
        // and one reachable contact per chain contact.
        constraints = new Constraint[chains.Count == 0 ? 1 : chains.Max(c => c.contacts.Length)];
        reachableContacts = new Contact[constraints.Length];

        // Chain roots count as pinned, so vertices skinned only to a root bone are not treated as
        // moving.
        HashSet<string> pinned=new(chains.Select(c=>c.bones[0].name));
        foreach(SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r=>r.name.Contains("_Hair")||r.name.Contains("_Dress")||r.name.Contains("_Clothes")||r.name.Contains("_Body"))) {
            bool isHair=renderer.name.Contains("_Hair"); SourceSurface data=SurfaceData(renderer,isHair,pinned);
            // Hair renderers and renderers with no moving vertices keep their shared mesh and get
            // no correction.
            if(isHair||data.moving.Length==0) continue;
            // Each instance gets its own mesh copy, so vertex edits do not touch the shared asset.
            // OnDestroy restores the shared mesh and destroys this copy.
            Mesh mesh=Object.Instantiate(data.source); mesh.name=data.source.name+" (Florence source physics contacts)"; mesh.MarkDynamic(); renderer.sharedMesh=mesh;
            // Takes colliders of rigs whose root hair status matches this renderer, keeping only
            // those in frameColliders so contactIds can index frameContacts.
            Collider[] contacts=GetComponentsInChildren<JiggleRigBuilder>(true).Where(rig=>rig.GetRootTransform()&&rig.GetRootTransform().name.StartsWith("phys_hair")==isHair).SelectMany(rig=>rig.colliders).Where(c=>c&&(c is SphereCollider||c is CapsuleCollider)).Distinct().Where(contactIndices.ContainsKey).ToArray();
            Transform[] bones=renderer.bones; int[][] perBone=new int[bones.Length][];
            // A vertex is tested only against contacts of chains that contain one of its bones, so
            // colliders of rigs that built no chain are left out above.
            // Contacts of hair rigs are excluded for non-hair meshes.
            for(int bi=0;bi<bones.Length;bi++) perBone[bi]=chains.Where(chain=>chain.bones.Contains(bones[bi])).SelectMany(chain=>chain.contacts).Select(contact=>System.Array.IndexOf(contacts,contact)).Where(index=>index>=0).Distinct().ToArray();
            // Built in data.moving order, so entry mi belongs to vertex data.moving[mi]. It is the
            // union of the per-bone lists of the vertex's four bone indices, including zero-weight
            // ones.
            int[][] vertexContacts=data.moving.Select(index=>{BoneWeight w=data.weights[index];return new[]{w.boneIndex0,w.boneIndex1,w.boneIndex2,w.boneIndex3}.SelectMany(bi=>perBone[bi]).Distinct().ToArray();}).ToArray();
            hairSurfaces.Add(new HairSurface { renderer=renderer,hair=isHair,
                vertexContacts=vertexContacts,
                contacts=contacts, contactBuffer=new Contact[contacts.Length], source=data.source, mesh=mesh, original=data.original, vertices=(Vector3[])data.original.Clone(), weights=data.weights, bind=data.bind,
                moving=data.moving, usedBones=data.usedBones, contactIds=contacts.Select(c=>contactIndices[c]).ToArray(), bones=bones, matrices=new Matrix4x4[bones.Length]});
        }
        foreach(HairSurface surface in hairSurfaces) InitializeBlends(surface);
    }
    /// <summary>
    /// Puts each body bone back at its rest local position and clears the spring state, so the next
    /// step starts from the target.
    /// </summary>
    private void ResetBody() {
        foreach (BodyRegion region in bodyRegions) {
            if (region.bone) region.bone.localPosition = region.rest;
            region.initialized = false; region.velocity = Vector3.zero;
        }
    }
    private void Awake() => Initialize();
    /// <summary>
    /// ResetPose already calls ResetBody, so each branch resets the body regions.
    /// </summary>
    private void OnDisable() { if (chains.Count > 0) ResetPose(); else ResetBody(); }
    /// <summary>
    /// Writes back the local pose captured in Initialize, not the current animation pose.
    /// </summary>
    public void RestoreAnimatedPose() {
        foreach (BodyRegion region in bodyRegions) if (region.bone) region.bone.localPosition = region.rest;
        foreach (Chain chain in chains) for (int i=0;i<chain.bones.Length;i++) {
            chain.bones[i].localPosition=chain.localPositions[i]; chain.bones[i].localRotation=chain.localRotations[i]; }
    }
    /// <summary>
    /// Also restores the unedited vertices and forces every chain to restart from its target on the
    /// next Step.
    /// </summary>
    public void ResetPose() {
        ResetBody(); RestoreAnimatedPose();
        foreach (Chain chain in chains) chain.initialized=false;
        foreach (HairSurface surface in hairSurfaces) { surface.mesh.vertices=surface.original; surface.changed=false; }
    }
    public void StepBodyPhysics(float elapsed) {
        // Calling Initialize first lets body physics run before Awake; repeat calls return early.
        // Elapsed time is capped at 0.08 s.
        Initialize(); elapsed = Mathf.Clamp(elapsed, 0, 0.08f);
        if (elapsed <= 0) return;
        foreach (BodyRegion body in bodyRegions) {
            Transform bone = body.bone;
            if (!bone || !bone.parent) continue;
            // The spring target is the rest local position carried by the parent's current world
            // transform.
            Vector3 target = bone.parent.TransformPoint(body.rest);
            // The offset limit is a fraction of the bone-to-tip distance: 30% for breast regions,
            // 22% otherwise. For example, a tip 0.1 away from a breast bone gives a limit of 0.03.
            float limit = Vector3.Distance(bone.position, body.tip.position) * (body.breast ? 0.30f : 0.22f);
            // 0.36 is 0.6 squared. If the target moves more than 0.6 in one step, the spring snaps
            // to the target with zero velocity.
            if (!body.initialized || (target - body.previousTarget).sqrMagnitude > 0.36f) {
                body.position = target; body.velocity = Vector3.zero; body.initialized = true; }
            body.previousTarget = target;
            // response acts as angular frequency and damping as damping ratio in the acceleration
            // below.
            float response = body.breast ? 14 : 18, damping = body.breast ? 0.72f : 0.82f;
            // Substeps of at most 8 ms. For example, elapsed 0.05 gives ceil(6.25) = 7 steps of
            // about 7.1 ms.
            int steps = Mathf.Max(1, Mathf.CeilToInt(elapsed / 0.008f)); float dt=elapsed/steps;
            for (int i=0;i<steps;i++) {
                Vector3 acceleration=(target-body.position)*(response*response)-body.velocity*(2*damping*response);
                body.velocity+=acceleration*dt; body.position+=body.velocity*dt;
            }
            // Clamp the integrated position rather than its target.
            Vector3 offset = Vector3.ClampMagnitude(body.position - target, limit);
            body.position = target + offset; bone.position=body.position;
            // The ratio reaches 1 whenever the clamp is active.
            MaximumBodyOffsetRatio = Mathf.Max(MaximumBodyOffsetRatio, offset.magnitude / Mathf.Max(limit, 1e-8f));
            if (body.breast) PeakBreastDisplacement = Mathf.Max(PeakBreastDisplacement, offset.magnitude);
            else PeakButtDisplacement = Mathf.Max(PeakButtDisplacement, offset.magnitude);
            BodyPhysicsFinite &= !float.IsNaN(offset.x)&&!float.IsInfinity(offset.x)&&!float.IsNaN(offset.y)&&!float.IsInfinity(offset.y)&&!float.IsNaN(offset.z)&&!float.IsInfinity(offset.z);
            // At the limit, any outward velocity component is removed, so the spring does not keep
            // pressing against the clamp.
            if (offset.magnitude>=limit*0.999f && Vector3.Dot(body.velocity,offset)>0) body.velocity -= offset.normalized * Vector3.Dot(body.velocity,offset.normalized);
        }
    }
    private void OnDestroy() {
        foreach(Collider collider in privateContacts) if(collider) collider.enabled=true;
        foreach(HairSurface surface in hairSurfaces) {
            // The shared mesh is put back only if the renderer still holds this instance's copy.
            if (surface.renderer && surface.renderer.sharedMesh==surface.mesh) surface.renderer.sharedMesh=surface.source;
            if (surface.mesh) Destroy(surface.mesh);
        }
    }
    /// <summary>
    /// Skins each moving vertex on the CPU with linear blend skinning and pushes it out of unpadded
    /// contacts in up to four sweeps. The world offset is mapped back into bind space through the
    /// inverse blended matrix, and the edited vertices are written to the instanced mesh.
    /// </summary>
    private void CorrectHairSurface() {
        SurfaceContactCorrections = 0;
        float scale = Mathf.Max(Mathf.Abs(transform.lossyScale.x), Mathf.Abs(transform.lossyScale.y), Mathf.Abs(transform.lossyScale.z));
        // The largest correction is 5% of the largest absolute lossy scale axis, which is 0.05 at
        // unit scale.
        float limit = 0.05f * scale;
        foreach (HairSurface surface in hairSurfaces) {
            Contact[] contacts=surface.contactBuffer;
            if (!surface.renderer || !surface.renderer.enabled || !surface.renderer.gameObject.activeInHierarchy) continue;
            // Copies this surface's contacts out of the shared per-frame snapshot.
            for(int i=0;i<contacts.Length;i++) contacts[i]=frameContacts[surface.contactIds[i]];
            // Invalidates every cached blend matrix, since the bone matrices change each frame.
            surface.blendFrame++;
            Matrix4x4[] matrices=surface.matrices;
            // Each skin matrix is localToWorld times the bindpose, computed only for bones used by
            // moving vertices.
            foreach(int bi in surface.usedBones) matrices[bi]=surface.bones[bi].localToWorldMatrix*surface.bind[bi];
            // Restarts from the unedited vertices, so corrections never build up across frames.
            System.Array.Copy(surface.original,surface.vertices,surface.original.Length);
            bool changed=false;
            for(int mi=0;mi<surface.moving.Length;mi++) {
                int[] local=surface.vertexContacts[mi]; if(local.Length==0) continue;
                int i=surface.moving[mi];
                BoneWeight w=surface.weights[i]; Vector3 localVertex=surface.original[i];
                Matrix4x4 m0=matrices[w.boneIndex0],m1=matrices[w.boneIndex1],m2=matrices[w.boneIndex2],m3=matrices[w.boneIndex3];
                Vector3 v=m0.MultiplyPoint3x4(localVertex)*w.weight0+m1.MultiplyPoint3x4(localVertex)*w.weight1+m2.MultiplyPoint3x4(localVertex)*w.weight2+m3.MultiplyPoint3x4(localVertex)*w.weight3, source=v;
                // Up to four sweeps, because a push out of one contact can move the vertex into
                // another.
                for(int resolve=0;resolve<4;resolve++) {
                    bool moved=false;
                    foreach(int ci in local) {
                        Contact contact=contacts[ci];
                        // Quick rejection by the padded bounding box from Bounded. Contacts of
                        // disabled or missing colliders have radius 0 and are skipped.
                        if(contact.radius<=0||v.x<contact.min.x||v.x>contact.max.x||v.y<contact.min.y||v.y>contact.max.y||v.z<contact.min.z||v.z>contact.max.z) continue;
                        Vector3 closest=ClosestContact(v,contact); Vector3 push=v-closest;
                        float required=contact.radius*(surface.hair?1.02f:1f);
                        float sqr=push.sqrMagnitude;
                        if(sqr>=required*required) continue;
                        float distance=Mathf.Sqrt(sqr);
                        // Moves the vertex onto the contact surface. If the vertex sits exactly on
                        // the axis, it is pushed straight up.
                        v=closest+(distance>1e-8f?push/distance:Vector3.up)*required; moved=true;
                    }
                    if(!moved) break;
                }
                // Vertices that did not move keep their original bind-space position.
                if ((v-source).sqrMagnitude<1e-12f) continue;
                // The blended skin matrix is cached per bone-weight tuple; nearly singular blends are rejected.
                Matrix4x4 bone=CachedBlend(surface,i,w,m0,m1,m2,m3);
                // The blend is rejected when its determinant is under 1e-4 of the product of its
                // column lengths. For example, columns of length 1 with a determinant of 0.00005
                // are rejected.
                float scaleProduct=bone.GetColumn(0).magnitude*bone.GetColumn(1).magnitude*bone.GetColumn(2).magnitude;
                if(scaleProduct<1e-12f||Mathf.Abs(bone.determinant)<scaleProduct*1e-4f) {
                    RejectedSurfaceCorrections++; continue; }
                Vector3 delta=Vector3.ClampMagnitude(v-source,limit);
                // MultiplyVector ignores translation, so only the blended linear part maps the
                // world offset into bind space.
                Vector3 localDelta=surface.inverses[surface.blendIds[i]].MultiplyVector(delta);
                // Accept the correction only for a finite, modest local displacement.
                float localLimit=limit/Mathf.Max(1e-8f,Mathf.Min(bone.GetColumn(0).magnitude,Mathf.Min(bone.GetColumn(1).magnitude,bone.GetColumn(2).magnitude)));
                if(!Finite(localDelta)||localDelta.sqrMagnitude>localLimit*localLimit*4f) {
                    RejectedSurfaceCorrections++; continue; }
                surface.vertices[i]=localVertex+localDelta;
                MaximumSurfaceCorrectionWorld=Mathf.Max(MaximumSurfaceCorrectionWorld,delta.magnitude);
                changed=true; SurfaceContactCorrections++;
            }
            // The mesh is also uploaded when the previous pass edited vertices, so that this
            // pass's originals replace them.
            if(changed||surface.changed) surface.mesh.vertices=surface.vertices;
            surface.changed=changed;
        }
    }
    /// <summary>
    /// A sphere or capsule in world space. center and end are the axis endpoints and are equal for
    /// spheres. axis is end minus center, and axisDivisor is its squared length floored at 1e-12.
    /// min and max bound the shape with 2% radius slack. The project fields are filled only by
    /// PrepareProjection.
    /// </summary>
    private struct Contact {
        public Vector3 center,end,preferred,min,max;
        public float radius;
        public Vector3 axis;
        public float axisSquared,axisDivisor;
        public bool capsule;
        public bool projectReady; public Vector3 projectAxis; public float projectBound,projectRadial;
    }
    /// <summary>
    /// A direction d satisfies the constraint when dot(d, axis) does not exceed bound, so it lies
    /// outside a cone around axis.
    /// </summary>
    private struct Constraint { public Vector3 axis, preferred; public float bound; }
    private static Contact Bounded(Contact c) {
        c.axis=c.end-c.center; c.axisSquared=c.axis.sqrMagnitude; c.axisDivisor=Mathf.Max(1e-12f,c.axisSquared);
        Vector3 pad=Vector3.one*(c.radius*1.02f);
        c.min=Vector3.Min(c.center,c.end)-pad; c.max=Vector3.Max(c.center,c.end)+pad;
        return c;
    }
    private Collider[] frameColliders; private Contact[] frameContacts;
    /// <summary>
    /// Returns a zero-radius contact for missing, inactive or disabled colliders. Disabled
    /// colliders in privateContacts are still read. Sphere radii are scaled by the largest absolute
    /// lossy scale axis.
    /// </summary>
    private Contact ReadContact(Collider collider,float padding) {
        if(!collider||(!collider.enabled&&!privateContacts.Contains(collider))||!collider.gameObject.activeInHierarchy) return default;
        Transform transform=collider.transform;Vector3 scale=transform.lossyScale;
        if(collider is SphereCollider sphere) {
            Vector3 center=transform.TransformPoint(sphere.center);
            return Bounded(new Contact { center=center,end=center,radius=sphere.radius*Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y),Mathf.Abs(scale.z))+padding });
        }
        CapsuleCollider capsule=(CapsuleCollider)collider;
        Vector3 axis=capsule.direction==0?Vector3.right:capsule.direction==1?Vector3.up:Vector3.forward;
        float along=capsule.direction==0?Mathf.Abs(scale.x):capsule.direction==1?Mathf.Abs(scale.y):Mathf.Abs(scale.z);
        float side=capsule.direction==0?Mathf.Max(Mathf.Abs(scale.y),Mathf.Abs(scale.z)):capsule.direction==1?Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z)):Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.y));
        // For a capsule, half is half the straight axis length without the caps, scaled along the
        // axis. For example, height 2 and radius 0.5 at unit scale give half = 0.5. The radius
        // uses the larger of the two side scales.
        float radius=capsule.radius*side, half=Mathf.Max(0,capsule.height*along*0.5f-radius);
        Vector3 capsuleCenter=transform.TransformPoint(capsule.center);axis=transform.TransformDirection(axis).normalized;
        return Bounded(new Contact { center=capsuleCenter-axis*half,end=capsuleCenter+axis*half,radius=radius+padding,capsule=true });
    }
    /// <summary>
    /// Returns the nearest point on the contact's axis: the center for a sphere, or the clamped
    /// projection onto the capsule segment.
    /// </summary>
    private static Vector3 ClosestContact(Vector3 point,Contact contact) {
        if(!contact.capsule) return contact.center;
        Vector3 axis=contact.axis;
        return contact.center+axis*Mathf.Clamp01(Vector3.Dot(point-contact.center,axis)/contact.axisDivisor);
    }
    /// <summary>
    /// Finds the point on the capsule axis closest to segment a–b, using the usual
    /// closest-points-between-segments solution with t clamped to [0,1]. Degenerate capsule axes
    /// and zero-length segments take the early returns.
    /// </summary>
    private static Vector3 SegmentContactCenter(Vector3 a,Vector3 b,Contact contact) {
        if(!contact.capsule) return contact.center;
        Vector3 u=b-a,v=contact.axis,w0=a-contact.center;
        float uu=Vector3.Dot(u,u),uv=Vector3.Dot(u,v),vv=contact.axisSquared,uw=Vector3.Dot(u,w0),vw=Vector3.Dot(v,w0);
        if(vv<1e-12f) return contact.center; if(uu<1e-12f) return ClosestContact(a,contact);
        float denominator=uu*vv-uv*uv, s=denominator>1e-12f?Mathf.Clamp01((uv*vw-vv*uw)/denominator):0, t=(uv*s+vw)/vv;
        if(t<0) { t=0; s=Mathf.Clamp01(-uw/uu); } else if(t>1) { t=1; s=Mathf.Clamp01((uv-uw)/uu); }
        return contact.center+v*t;
    }
    /// <summary>
    /// Pads each frame contact by the average segment length times the chain's padding. For
    /// example, 0.05 × 0.18 adds 0.009. The result goes into the chain's reused buffer, which the
    /// next call overwrites.
    /// </summary>
    private Contact[] Contacts(Chain chain,float segmentLength) {
        SphereCollider headContact=chain.contacts.OfType<SphereCollider>().FirstOrDefault(contact=>contact.name=="HairHeadContact");
        for(int i=0;i<chain.contacts.Length;i++) {
            Collider collider=chain.contacts[i];
            bool shoulder=collider && collider.name.Contains("ShoulderContact");
            Contact contact=frameContacts[chain.contactIds[i]];
            if(contact.radius>0) contact.radius+=segmentLength*(shoulder?chain.shoulderPadding:chain.padding);
            // Shoulder contacts push sideways, away from the head.
            if(shoulder&&headContact) contact.preferred=Vector3.ProjectOnPlane(
                contact.center-headContact.transform.TransformPoint(headContact.center),Vector3.up).normalized;
            chain.contactBuffer[i]=contact;
        }
        return chain.contactBuffer;
    }

    /// <summary>
    /// Returns the unit part of preferred that is perpendicular to axis. When preferred is nearly
    /// parallel to axis, it uses a cross product with up, or with right if axis is close to
    /// vertical.
    /// </summary>
    private static Vector3 Perpendicular(Vector3 axis,Vector3 preferred) {
        Vector3 result=preferred-axis*Vector3.Dot(preferred,axis);
        if(result.sqrMagnitude<1e-10f) result=Vector3.Cross(axis,Mathf.Abs(axis.y)<0.8f?Vector3.up:Vector3.right);
        return result.normalized;
    }

    /// <summary>
    /// For spheres, this precomputes the cosine bound for a segment of length L from anchor at
    /// distance m from the center. The endpoint is clear when cos ≤ (L²+m²−r²)/(2Lm). When the
    /// anchor is outside and L reaches the tangent length √(m²−r²), the tangent-cone cosine
    /// √(1−r²/m²) is used instead. For example, m=0.1, r=0.05, L=0.1 gives 0.866, a 30° cone.
    /// </summary>
    private static Contact PrepareProjection(Contact c,Vector3 anchor,float length) {
        if(c.capsule) return c;
        Vector3 direct=c.center-anchor; float magnitude=direct.magnitude;
        if(magnitude<1e-7f) return c;
        float bound=(length*length+magnitude*magnitude-c.radius*c.radius)/(2*length*magnitude);
        if(magnitude>=c.radius&&length>=Mathf.Sqrt(Mathf.Max(0,magnitude*magnitude-c.radius*c.radius)))
            bound=Mathf.Sqrt(Mathf.Max(0,1-c.radius*c.radius/(magnitude*magnitude)));
        c.projectReady=true; c.projectBound=bound; c.projectAxis=direct/magnitude;
        bound=Mathf.Clamp(bound,-1,1);
        c.projectRadial=Mathf.Sqrt(Mathf.Max(0,1-bound*bound));
        return c;
    }

    /// <summary>
    /// Rotates direction onto the cone boundary when it points too close to the contact. The
    /// preferred direction, or else the current one, picks which side of the cone to use. Spheres
    /// use the prepared bound. Capsules recompute the nearest axis point each call, because it
    /// depends on the direction.
    /// </summary>
    private static Vector3 Project(Vector3 anchor,float length,Vector3 direction,Contact contact,Vector3 preferred,out bool corrected) {
        corrected=false;
        if(contact.projectReady) {
            float bound=contact.projectBound;
            if(bound>=1f||Vector3.Dot(direction,contact.projectAxis)<=bound) return direction;
            corrected=true;
            return (contact.projectAxis*Mathf.Clamp(bound,-1,1)+Perpendicular(contact.projectAxis,contact.preferred.sqrMagnitude>0?contact.preferred:direction.sqrMagnitude>0?direction:preferred)*contact.projectRadial).normalized;
        }
        Vector3 closest=SegmentContactCenter(anchor,anchor+direction*length,contact);
        Vector3 direct=closest-anchor;
        float magnitude=direct.magnitude;
        if(magnitude<1e-7f) return direction;
        float limit=(length*length+magnitude*magnitude-contact.radius*contact.radius)/(2*length*magnitude);
        if(magnitude>=contact.radius && length>=Mathf.Sqrt(Mathf.Max(0,magnitude*magnitude-contact.radius*contact.radius))) limit=Mathf.Sqrt(Mathf.Max(0,1-contact.radius*contact.radius/(magnitude*magnitude)));
        // A bound of 1 or more means no direction from this anchor can reach the contact.
        if(limit >= 1f) return direction;
        Vector3 desired=direct/magnitude, result;
        if(Vector3.Dot(direction,desired)<=limit) return direction;
        corrected=true;
        limit=Mathf.Clamp(limit,-1,1);
        result=(desired*limit+Perpendicular(desired,contact.preferred.sqrMagnitude>0?contact.preferred:direction.sqrMagnitude>0?direction:preferred)*Mathf.Sqrt(Mathf.Max(0,1-limit*limit))).normalized;
        return result;
    }
    /// <summary>
    /// Depth is measured at the endpoint. When the anchor starts outside the contact, the deepest
    /// point along the segment is also taken, and the larger value is returned.
    /// </summary>
    private static float Penetration(Vector3 anchor,Vector3 endpoint,Contact contact) {
        Vector3 p=ClosestContact(endpoint,contact); float depth=Mathf.Max(0,contact.radius-Vector3.Distance(endpoint,p));
        if(Vector3.Distance(anchor,ClosestContact(anchor,contact))>=contact.radius-1e-5f) {
            p=SegmentContactCenter(anchor,endpoint,contact);
            Vector3 segment=endpoint-anchor; float t=Mathf.Clamp01(Vector3.Dot(p-anchor,segment)/Mathf.Max(1e-10f,segment.sqrMagnitude));
            depth=Mathf.Max(depth,contact.radius-Vector3.Distance(anchor+segment*t,p));
        }
        return depth;
    }

    private bool Feasible(Vector3 direction,int count) {
        for(int i=0;i<count;i++) if(Vector3.Dot(direction,constraints[i].axis)>constraints[i].bound+1e-6f) return false;
        return true;
    }
    /// <summary>
    /// Keeps the feasible candidate with the largest dot product with desired.
    /// </summary>
    private void Candidate(Vector3 candidate,Vector3 desired,int count,ref Vector3 best,ref float score) {
        float value=Vector3.Dot(candidate,desired);
        if(value<=score || !Feasible(candidate,count)) return;
        best=candidate; score=value;
    }
    // Clearance test for the committed direction: both the endpoint and the closest
    // point on the segment must stay outside each padded contact.
    private static bool Clear(Vector3 anchor,float length,Vector3 direction,Contact[] contacts,int contactCount) {
        Vector3 end=anchor+direction*length;
        for(int i=0;i<contactCount;i++) {
            Contact contact=contacts[i];
            // The 5e-5 slack accepts directions that Project placed exactly on a cone boundary.
            float required=contact.radius-5e-5f;
            if(required<=0) continue;
            if((end-ClosestContact(end,contact)).sqrMagnitude<required*required) return false;
            float startLimit=Mathf.Max(0,contact.radius-1e-5f);
            // When the anchor already lies inside a contact, only the endpoint is tested against
            // it.
            if((anchor-ClosestContact(anchor,contact)).sqrMagnitude>=startLimit*startLimit) {
                Vector3 c=SegmentContactCenter(anchor,end,contact),segment=end-anchor;
                float t=Mathf.Clamp01(Vector3.Dot(c-anchor,segment)/Mathf.Max(1e-10f,segment.sqrMagnitude));
                if((anchor+segment*t-c).sqrMagnitude<required*required) return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Returns a unit direction for one segment. It keeps the contacts the segment can reach and
    /// projects repeatedly. If the result is still not clear, it tests analytic cone-boundary and
    /// cone-intersection candidates. As a last resort it keeps the start with the least summed
    /// penetration.
    /// </summary>
    private Vector3 Solve(Vector3 anchor,float length,Vector3 desired,Vector3 rest,Contact[] contacts,int guideCount) {
        // First discard contacts whose radius cannot influence the current target.
        int n=0;
        for(int i=0;i<guideCount;i++) { Contact c=contacts[i]; float distance=length+c.radius+5e-5f;
            // A contact is reachable when its nearest axis point lies within length plus radius of
            // the anchor. reachableContacts is shared scratch that each call overwrites.
            if(c.radius>0 && (ClosestContact(anchor,c)-anchor).sqrMagnitude<=distance*distance) reachableContacts[n++]=PrepareProjection(c,anchor,length); }
        if(n==0) return desired;
        contacts=reachableContacts;
        Vector3 candidate=desired;
        for(int pass=0;pass<16;pass++) {
            bool changed=false;
            for(int i=0;i<n;i++) {
                Contact contact=contacts[i]; if(contact.radius<=0) continue;
                candidate=Project(anchor,length,candidate,contact,rest,out bool corrected);
                if(corrected) { changed=true; CollisionCorrections++; }
            }
            // Stop once a pass makes no correction.
            if(!changed) break;
        }

        if(Clear(anchor,length,candidate,contacts,n)) return candidate;
        Vector3 best=candidate; float bestScore=-2f;
        for(int pass=0;pass<4;pass++) {
            int count=0;
            for(int i=0;i<n;i++) {
                Contact contact=contacts[i]; if(contact.radius<=0) continue;
                Vector3 closest=SegmentContactCenter(anchor,anchor+candidate*length,contact);
                Vector3 direct=closest-anchor; float magnitude=direct.magnitude; if(magnitude<1e-7f) continue;
                float limit=(length*length+magnitude*magnitude-contact.radius*contact.radius)/(2*length*magnitude);
                if(magnitude>=contact.radius-1e-5f && length>=Mathf.Sqrt(Mathf.Max(0,magnitude*magnitude-contact.radius*contact.radius))) limit=Mathf.Sqrt(Mathf.Max(0,1-contact.radius*contact.radius/(magnitude*magnitude)));
                if(limit>=1f) continue;
                constraints[count++]=new Constraint { axis=direct/magnitude,bound=Mathf.Clamp(limit,-1,1),preferred=contact.preferred };
            }
            // The resting direction and the constraint intersections are the candidates;
            // the feasible one closest to the desired direction wins.
            best=candidate; bestScore=-2f;
            Candidate(rest,desired,count,ref best,ref bestScore);
            for(int i=0;i<count;i++) {
                // The point on this cone's boundary nearest to desired.
                Constraint first=constraints[i]; float perpendicular=Mathf.Sqrt(Mathf.Max(0,1-first.bound*first.bound));
                Candidate(first.axis*first.bound+Perpendicular(first.axis,desired)*perpendicular,desired,count,ref best,ref bestScore);
                for(int j=0;j<i;j++) {
                    Constraint second=constraints[j]; float dot=Vector3.Dot(first.axis,second.axis), denominator=1-dot*dot;
                    // The two constraint planes dot(d,a1)=b1 and dot(d,a2)=b2 meet in a line. Its
                    // point closest to the origin lies in the span of the two axes, with these
                    // coefficients.
                    if(denominator<1e-7f) continue; Vector3 line=first.axis*((first.bound-dot*second.bound)/denominator)+second.axis*((second.bound-dot*first.bound)/denominator);
                    // Negative remaining means the line misses the unit sphere, so the two cones
                    // have no shared boundary direction.
                    float remaining=1-line.sqrMagnitude; if(remaining<-1e-6f) continue; Vector3 tangent=Vector3.Cross(first.axis,second.axis).normalized*Mathf.Sqrt(Mathf.Max(0,remaining));
                    Candidate(line+tangent,desired,count,ref best,ref bestScore); Candidate(line-tangent,desired,count,ref best,ref bestScore);
                }
            }
            // -2 is below any dot product of unit vectors, so it marks that no candidate was
            // feasible.
            if(bestScore>-2f) { candidate=best.normalized; if(Clear(anchor,length,candidate,contacts,n)) return candidate; }

            // Use this pass's projected direction as the next starting point.
            for(int retry=0;retry<2;retry++) for(int i=0;i<n;i++) candidate=Project(anchor,length,candidate,contacts[i],rest,out _);
        }
        SlowCollisionSearches++;
        // Last resort: project from the current candidate, the rest direction and the desired
        // direction, and keep the one with the least total penetration.
        Vector3[] starts={candidate,rest,desired}; float fallbackScore=float.PositiveInfinity;
        foreach(Vector3 start in starts) {
            Vector3 candidateStart=start;
            for(int pass=0;pass<4;pass++) for(int i=0;i<n;i++) candidateStart=Project(anchor,length,candidateStart,contacts[i],rest,out _);
            float score=0;
            for(int i=0;i<n;i++) score+=Penetration(anchor,anchor+candidateStart*length,contacts[i]);
            if(score<fallbackScore) { fallbackScore=score; best=candidateStart; }
            // Stops once a start is effectively clear.
            if(fallbackScore<5e-5f) break;
        }
        return best;
    }

    /// <summary>
    /// Keeps contacts within the accumulated chain length of the root. Each radius is shrunk to
    /// just under its distance from the animated rest segment, floored at 1e-5, so the rest pose
    /// itself never counts as penetrating.
    /// </summary>
    private static int GuideContacts(Contact[] contacts,Contact[] result,
        Vector3 restAnchor,Vector3 restEnd,Vector3 root,float rootReach) {
        Vector3 restAxis=restEnd-restAnchor;
        float restAxisSquared=Mathf.Max(1e-10f,restAxis.sqrMagnitude);
        // The tolerance grows with coordinate magnitude. For example, a root at x=1000 gives
        // 0.0002 + 0.004 = 0.0042.
        float rootMagnitudeFloor=0.0002f+Mathf.Max(Mathf.Abs(root.x),Mathf.Max(Mathf.Abs(root.y),Mathf.Abs(root.z)))*4e-6f;
        int n=0;
        for(int i=0;i<contacts.Length;i++) { Contact c=contacts[i]; float distance=rootReach*1.0001f+c.radius+rootMagnitudeFloor;
            if(c.radius<=0||(ClosestContact(root,c)-root).sqrMagnitude>distance*distance) continue;
            Vector3 closest=SegmentContactCenter(restAnchor,restEnd,c);
            float restProjection=Mathf.Clamp01(Vector3.Dot(closest-restAnchor,restAxis)/restAxisSquared);
            c.radius=Mathf.Min(c.radius,Mathf.Max(1e-5f,Vector3.Distance(restAnchor+restAxis*restProjection,closest)-1e-5f));
            result[n++]=c;
        }
        return n;
    }
    private static bool Finite(Vector3 v)=>!float.IsNaN(v.x)&&!float.IsInfinity(v.x)&&!float.IsNaN(v.y)&&!float.IsInfinity(v.y)&&!float.IsNaN(v.z)&&!float.IsInfinity(v.z);

    /// <summary>
    /// Leaves desired unchanged if it is already clear. Otherwise it solves within the plane
    /// perpendicular to lateral, where each cone boundary meets the plane at two directions.
    /// </summary>
    private Vector3 SolveDress(Vector3 anchor,float length,Vector3 desired,Vector3 rest,Vector3 lateral,Contact[] contacts,int count) {
        if(Clear(anchor,length,desired,contacts,count)) return desired;
        // Keep the chain in the plane perpendicular to its lateral axis.
        desired=Vector3.ProjectOnPlane(desired,lateral).normalized;
        rest=Vector3.ProjectOnPlane(rest,lateral).normalized;
        Vector3 candidate=desired;
        for(int pass=0;pass<16;pass++) {
            bool changed=false;
            for(int i=0;i<count;i++) {
                Contact contact=contacts[i]; if(contact.radius<=0) continue;
                Vector3 p=SegmentContactCenter(anchor,anchor+candidate*length,contact)-anchor;
                float m=p.magnitude;
                if(m<1e-7f) continue;
                float limit=(length*length+m*m-contact.radius*contact.radius)/(2*length*m);
                if(m>=contact.radius&&length>=Mathf.Sqrt(Mathf.Max(0,m*m-contact.radius*contact.radius))) limit=Mathf.Sqrt(Mathf.Max(0,1-contact.radius*contact.radius/(m*m)));
                Vector3 axis=Vector3.ProjectOnPlane(p/m,lateral); float axisMagnitude=axis.magnitude;
                if(axisMagnitude<1e-7f) continue;
                // For d in the plane, dot(d, full axis) equals dot(d, in-plane axis), so dividing
                // by the in-plane length turns the bound into one for the unit in-plane axis.
                limit/=axisMagnitude; axis/=axisMagnitude;
                if(limit>=1f || Vector3.Dot(candidate,axis)<=limit+1e-6f) continue;
                limit=Mathf.Clamp(limit,-1,1);
                Vector3 tangent=Vector3.Cross(lateral,axis).normalized*Mathf.Sqrt(Mathf.Max(0,1-limit*limit));
                // Pick the tangent root closest to the current direction, with a slight bias toward rest.
                Vector3 pulledDown=axis*limit+tangent, pulledUp=axis*limit-tangent;
                candidate=Vector3.Dot(pulledDown,candidate)+0.001f*Vector3.Dot(pulledDown,rest)>=
                    Vector3.Dot(pulledUp,candidate)+0.001f*Vector3.Dot(pulledUp,rest)?pulledDown:pulledUp;
                changed=true; CollisionCorrections++;
            }
            if(!changed) break;
        }
        return candidate.normalized;
    }

    private int lastPoseFrame = -1;
    /// <summary>
    /// Steps at most once per rendered frame, with the time step capped at 0.08 s.
    /// </summary>
    public void StepFrame() { if (lastPoseFrame != Time.frameCount) { lastPoseFrame=Time.frameCount;
            Step(Mathf.Min(Time.deltaTime,0.08f)); } }
    private void LateUpdate() {
        // When an AvatarBodyUpdater.OffsetBuilder is on this object, LateUpdate does not step, and
        // the chains move only when StepFrame is called.
        if(!GetComponent<ModelReplacement.AvatarBodyUpdater.OffsetBuilder>()) StepFrame();
    }

    /// <summary>
    /// Order matters. Body bones move first, then all colliders are read once, then every chain is
    /// solved against that snapshot, and finally the meshes are corrected from it.
    /// </summary>
    public void Step(float deltaTime) {
        Initialize(); if(deltaTime<=0) return;
        MaximumParticlePenetration=MaximumSegmentPenetration=0;
        CollisionCorrections=0; SlowCollisionSearches=0;
        StepBodyPhysics(deltaTime);
        // Reads contacts without padding; per-chain padding is added later in Contacts.
        for(int i=0;i<frameColliders.Length;i++) frameContacts[i]=ReadContact(frameColliders[i],0);
        foreach(Chain chain in chains) {
            // Resets the local pose captured in Initialize before reading targets, so last frame's
            // simulated rotations do not feed back into them.
            for(int i=0;i<chain.bones.Length;i++) { chain.bones[i].localPosition=chain.localPositions[i]; chain.bones[i].localRotation=chain.localRotations[i]; }
            Vector3[] target=chain.target; Quaternion[] rotations=chain.rotations;
            for(int i=0;i<chain.bones.Length;i++) { target[i]=chain.bones[i].position; rotations[i]=chain.bones[i].rotation; }
            // Without a tip, the last segment is extended once. At least two bones guarantee that
            // target[^3] exists.
            target[^1]=chain.tip?chain.tip.position:target[^2]+(target[^2]-target[^3]);
            // Only hair chains of at least 8 bones get the upright flow.
            bool blendFlow=chain.hair&&chain.bones.Length>=8;
            chain.flowTarget??=new Vector3[target.Length];
            Vector3[] flowTarget=chain.flowTarget;
            System.Array.Copy(target,flowTarget,target.Length);
            if(blendFlow) {
                Quaternion uprightDelta=Quaternion.FromToRotation(gazeFrame?gazeFrame.up:transform.up,Vector3.up);
                flowTarget[0]=target[0];
                for(int i=1;i<target.Length;i++) {
                    // Straightening grows along the chain. With 9 bones (10 targets), segment 1
                    // uses 0.3 and segment 9 uses 0.95 of the turn toward world up. Rebuilding
                    // from the previous point keeps the segment lengths.
                    float progress=Mathf.Lerp(0.3f,0.95f,(i-1f)/(target.Length-2));
                    Quaternion uprightInfluence=Quaternion.Slerp(Quaternion.identity,uprightDelta,progress);
                    flowTarget[i]=flowTarget[i-1]+uprightInfluence*(target[i]-target[i-1]);
                }
            }
            if(chain.dressDrape) {
                Quaternion blend=Quaternion.FromToRotation(
                    chain.bones[0].parent.TransformDirection(chain.attachmentUp),Vector3.up);
                for(int i=1;i<target.Length;i++) {
                    // The drape turns each segment by the rotation from the attachment's current
                    // up to world up: 50% for the first segment, 85% for the second, and fully
                    // after that.
                    float progress=i==1?0.5f:i==2?0.85f:1f;
                    Quaternion influence=Quaternion.Slerp(Quaternion.identity,blend,progress);
                    flowTarget[i]=flowTarget[i-1]+influence*(target[i]-target[i-1]);
                }
            }
            float avgLength=0;
            // Segment lengths come from the animated targets each frame, and their average scales
            // contact padding.
            for(int i=1;i<target.Length;i++) {avgLength+=(chain.lengths[i-1]=Vector3.Distance(target[i],target[i-1]));}
            avgLength/=target.Length-1;
            Contact[] contacts=Contacts(chain,avgLength);
            float reach=0;
            // reach accumulates from the root, so segment i considers contacts within the summed
            // length of segments 0 to i.
            for(int i=0;i<chain.guideBuffers.Length;i++) { reach+=chain.lengths[i]; chain.guideCounts[i]=GuideContacts(contacts,chain.guideBuffers[i],target[i],target[i+1],target[0],reach); }
            Vector3 attachmentRight=chain.dressDrape
                ?chain.bones[0].parent.TransformDirection(chain.attachmentRight)
                :Vector3.zero;
            // Solves the drape target against the guides first, so the rest shape that dress
            // chains steer toward is already clear.
            if(chain.dressDrape) {
                Vector3 previous=flowTarget[0];
                for(int i=1;i<flowTarget.Length;i++) {
                    Vector3 candidateTarget=flowTarget[i];
                    Vector3 desired=candidateTarget-previous;
                    previous=candidateTarget;
                    desired=SolveDress(flowTarget[i-1],chain.lengths[i-1],desired.normalized,
                        (target[i]-target[i-1]).normalized,attachmentRight,
                        chain.guideBuffers[i-1],chain.guideCounts[i-1]);
                    flowTarget[i]=flowTarget[i-1]+desired*chain.lengths[i-1];
                }
            }
            // A large jump of the chain's anchor resets the simulation to the animated pose.
            if(!chain.initialized||(target[0]-chain.previousAnchor).sqrMagnitude>
                0.36f) {
                System.Array.Copy(chain.dressDrape ? flowTarget : target,chain.points,target.Length);
                System.Array.Clear(chain.velocity,0,chain.velocity.Length); chain.initialized=true;
            }
            chain.previousAnchor=target[0];
            // Hair uses 8 ms steps, other chains 12 ms steps.
            int steps=Mathf.Max(1,Mathf.CeilToInt(deltaTime/(chain.hair?0.008f:0.012f)));
            // The damping factor is exp(−damping·dt) per substep, and chain.gravity scales
            // Physics.gravity.
            float dt=deltaTime/steps; float damping=Mathf.Exp(-chain.damping*dt); Vector3 gravity=Physics.gravity*chain.gravity;
            float velocityLimit=chain.hair?1.2f:0.8f;
            for(int step=0;step<steps;step++) {
                // The root point is pinned to the animated root every substep.
                chain.points[0]=target[0];
                for(int i=1;i<target.Length;i++) {
                    Vector3 oldPoint=chain.points[i]; Vector3 rest=target[i]-target[i-1];
                    float solveLength=chain.lengths[i-1];
                    // A zero-length segment just sits on its parent point.
                    if(solveLength<1e-7f) { chain.points[i]=chain.points[i-1]; continue; }
                    Vector3 restSolve=chain.hair||chain.dressDrape?flowTarget[i]-flowTarget[i-1]:rest; Vector3 desired;
                    // Inertia: the rest segment is turned by how far the simulated parent segment
                    // deviates from its own rest direction, and 35% of that is blended in.
                    if(chain.hair&&i>1) { Vector3 inertial=Quaternion.FromToRotation(chain.hair?flowTarget[i-1]-flowTarget[i-2]:target[i-1]-target[i-2],chain.points[i-1]-chain.points[i-2])*restSolve;
                        restSolve=Vector3.Slerp(restSolve,inertial,0.35f).normalized*solveLength; }
                    // For hair and dress chains, the spring aims 80% at the absolute flow target
                    // and 20% at the parent point plus the rest segment.
                    Vector3 pull=((chain.dressDrape||chain.hair?Vector3.Lerp(flowTarget[i],chain.points[i-1]+restSolve,0.2f):target[i])-oldPoint)*chain.spring+gravity;
                    chain.velocity[i]=(chain.velocity[i]+pull*dt)*damping;
                    Vector3 desiredPoint=oldPoint+chain.velocity[i]*dt; Vector3 direction=desiredPoint-chain.points[i-1];
                    if(direction.sqrMagnitude<1e-12f) direction=restSolve;
                    // Limits the requested direction to within cone radians of the rest direction;
                    // a maximum magnitude change of 0 keeps it unit length.
                    Vector3 requested=Vector3.RotateTowards(restSolve.normalized,direction.normalized,chain.cone,0).normalized;
                    Contact[] guides=chain.guideBuffers[i-1];
                    // The solvers return unit directions, so every segment keeps its animated
                    // length.
                    chain.points[i]=chain.points[i-1]+(chain.dressDrape
                        ?SolveDress(chain.points[i-1],solveLength,requested,restSolve.normalized,attachmentRight,guides,chain.guideCounts[i-1])
                        :Solve(chain.points[i-1],solveLength,requested,rest.normalized,guides,chain.guideCounts[i-1]))*solveLength;
                    // Velocity is rebuilt from the actual displacement after the collision
                    // response, and clamped to 1.2 for hair or 0.8 otherwise.
                    chain.velocity[i]=Vector3.ClampMagnitude((chain.points[i]-oldPoint)/dt,velocityLimit);
                }
            }
            for(int i=0;i<chain.bones.Length;i++) {
                // Root positions stay with the animation, and only the other bones are moved.
                if(i>0) chain.bones[i].position=chain.points[i];
                    // Each bone's rest rotation is turned by the rotation from its animated
                    // segment to its simulated segment.
                    chain.bones[i].rotation=Quaternion.FromToRotation(target[i+1]-target[i],chain.points[i+1]-chain.points[i])*rotations[i];
            }
        }
        // Mesh correction uses this frame's contact snapshot and the bone transforms just written.
        CorrectHairSurface();
    }
}
