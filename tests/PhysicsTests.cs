// Hair, cloth chains and body regions (FlorenceNativeMotion),
// the RalnoVio garment panels (FlorenceGarmentMotion) and the physics LOD (RaidNightPhysicsBudget).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using JigglePhysics;
using UnityEngine;
using Xunit;

namespace FlorenceSuit.Tests;
/// <summary>
/// Each test builds a synthetic suit model from JSON text, loads it through Host, and drives Unity
/// frames with EngineHost. The tests then read bone transforms and skinned vertex positions
/// directly to check the physics components' results.
/// </summary>
public class PhysicsTests
{
    [Fact]
    public void HairSwingsWithinItsProfileConeAndSettlesWhileBodyRegionsSpringBack()
    {
        // Worn without the OffsetBuilder component, so only the chains, the body regions and the
        // scarf contact are under test here.
        var (p, m) = Wear(false);
        // Every JiggleRigBuilder in the worn model, including any on inactive objects, must be
        // left disabled once the suit is on.
        Assert.All(m.GetComponentsInChildren<JiggleRigBuilder>(true), r => Assert.False(r.enabled));
        Transform hair = Find(m, "phys_hair_back_00"), breast = Find(m, "phys_breast.L");
        Quaternion rest = hair.localRotation; Vector3 breastRest = breast.localPosition;
        float swing = 0, sway = 0;
        // The player moves 0.05 m per frame along x for 20 frames. The callback records the peak
        // hair angle from rest and the peak breast offset.
        Walk(p, Vector3.right * 0.05f, 20, () => { swing = Mathf.Max(swing, Quaternion.Angle(hair.localRotation, rest)); sway = Mathf.Max(sway, Offset(breast, breastRest)); });
        // The profile's 2 degree cone bounds the swing (the unprofiled hair cone is 18).
        Assert.InRange(swing, 1.5f, 2.001f);
        Assert.True(sway > 0.02f);
        // After 120 frames standing still, the hair must be within 0.05 degrees of rest and the
        // breast within 1 mm.
        EngineHost.RunFrames(120);
        Assert.True(Quaternion.Angle(hair.localRotation, rest) < 0.05f);
        Assert.True(Offset(breast, breastRest) < 1e-3f);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void HairClearsItsScaledSphereAndTheScarfSurfaceIsPushedOutOfItsCapsule()
    {
        var (p, m) = Wear(false);
        Transform contact = Find(m, "HairBackContact");
        // The three hair links plus the tip give three segments to test against the sphere.
        var hair = Enumerable.Range(0, 3).Select(i => "phys_hair_back_0" + i).Append("phys_tip_hair").Select(n => Find(m, n)).ToArray();
        float closest = 1, forward = 0;
        Walk(p, P(0, 0, 0.05f), 25, () => { Vector3 c = contact.position;
            forward = Mathf.Max(forward, hair[1].position.z - hair[0].position.z);
            // This is the closest point on segment a→ab to the sphere centre: c−a is projected
            // onto ab and the parameter is clamped to [0,1]. At rest the sphere centre is 0.06
            // behind the chain at the height of the first segment's midpoint, so the distance is
            // exactly 0.06.
            for (var i = 0; i < 3; i++) { Vector3 a = hair[i].position, ab = hair[i + 1].position - a; closest = Mathf.Min(closest, Vector3.Distance(c, a + ab * Mathf.Clamp01(Vector3.Dot(c - a, ab) / ab.sqrMagnitude))); } });
        // The hair leans toward the sphere (0.03 at scale 2), 0.06 from its centre at rest, never inside.
        Assert.True(forward > 0.002f);
        Assert.InRange(closest, 0.0599f, 0.0601f);
        var scarf = Renderer(m, "Scarf_Clothes"); var source = Renderer(Prefab, scarf.name).sharedMesh;
        // The vertex lies 0.10 from the capsule axis (0.08 at scale 1.5); the renderer's copy holds it at 0.12.
        Vector3 axis = Find(m, "ScarfChestContact").position;
        // The worn renderer must hold its own mesh rather than the prefab's, so the pushed-out
        // vertex does not alter the shared asset.
        Assert.NotSame(source, scarf.sharedMesh);
        // Chest sits at y 1.3 (Hips 1 plus 0.3) with the capsule on its origin and its axis along
        // y. The z difference is therefore the vertex's radial distance from the axis.
        Assert.InRange(Skinned(scarf, source, 0).z - axis.z, 0.09f, 0.11f);
        Assert.InRange(Skinned(scarf, scarf.sharedMesh, 0).z - axis.z, 0.1199f, 0.1202f);
    }

    [Fact]
    public void RegionsStayInLimitsDisablingRestoresTheAnimatedPoseDestroyingTheSharedMesh()
    {
        var (p, m) = Wear(false);
        var motion = m.GetComponent<FlorenceNativeMotion>();
        // These are the hair and scarf chain links, whose poses are compared with the prefab once
        // the motion component is disabled.
        var chains = m.GetComponentsInChildren<Transform>().Where(t => t.name.StartsWith("phys_hair_back_") || t.name.StartsWith("phys_scarf_front_")).ToArray();
        var prefab = Prefab;
        // The prefab's local poses serve as the animated pose, because nothing animates the model
        // in these tests.
        var animated = chains.Select(t => (Find(prefab, t.name).localPosition, Find(prefab, t.name).localRotation)).ToArray();
        Transform breast = Find(m, "phys_breast.L"), butt = Find(m, "phys_butt.L");
        Vector3 breastRest = Find(prefab, breast.name).localPosition, buttRest = Find(prefab, butt.name).localPosition;
        float breastPeak = 0, buttPeak = 0;
        // Limits: 30% (breast) and 22% (butt) of the 0.1 bone-to-tip distance.
        Walk(p, P(0.08f, 0, 0.08f), 15, () => { breastPeak = Mathf.Max(breastPeak, Offset(breast, breastRest)); buttPeak = Mathf.Max(buttPeak, Offset(butt, buttRest)); });
        // The upper bounds sit 1e-5 above each cap to allow for float rounding.
        Assert.InRange(breastPeak, 0.027f, 0.03001f);
        Assert.InRange(buttPeak, 0.02f, 0.02201f);
        var scarf = Renderer(m, "Scarf_Clothes"); var copy = scarf.sharedMesh; var source = Renderer(prefab, scarf.name).sharedMesh;
        // With the component disabled, two more frames of movement must leave every chain, region
        // and mesh vertex exactly as in the prefab.
        motion.enabled = false;
        Walk(p, P(0.08f, 0, 0.08f), 2);
        Assert.Equal(animated, chains.Select(t => (t.localPosition, t.localRotation)).ToArray());
        Assert.Equal(breastRest, breast.localPosition);
        Assert.Equal(buttRest, butt.localPosition);
        Assert.Equal(source.vertices, copy.vertices);
        // Destroying the component must hand the renderer back the prefab's mesh. Unity's bool
        // conversion on copy then reports that the per-renderer mesh was destroyed.
        UnityEngine.Object.Destroy(motion);
        EngineHost.RunFrame();
        Assert.Same(source, scarf.sharedMesh);
        Assert.True(!copy);
    }

    [Fact]
    public void BodyRegionsOfAModelWithoutChainsAreBuiltOnceAndSwayBesideRigsThatBuildNone()
    {
        // A scarf rig too short to simulate owns a collider and skins a cloth vertex; another rig has no root.
        Host.Start(Host.Bundle("Florence_Default", N("Florence_Default", default, null, N("phys_breast.L", P(0, 1.3f, 0.1f), null, N("phys_body_tip_breast.L", P(0, 0, 0.1f), null)),
            N("ShortRig", default, "{'type':'JigglePhysics.JiggleRigBuilder','rootTransform':'phys_scarf_side_00','colliders':['SideContact']}"),
            N("LooseRig", default, "{'type':'JigglePhysics.JiggleRigBuilder'}"),
            N("SideContact", P(0.2f, 1.2f, 0), "{'type':'UnityEngine.SphereCollider','radius':0.05}"),
            N("phys_scarf_side_00", P(0.2f, 1.3f, 0), null, N("phys_tip_scarf", Down, null)),
            N("Side_Clothes", default, Skin(new[] { "phys_scarf_side_00" }, new[] { P(0.2f, 1.3f, 0) }, new[] { P(0.2f, 1.25f, 0) }, new[] { 0 }))).Replace('\'', '"')));
        // The bundle holds only Florence_Default, so the plain "Florence" suit is worn. Its body
        // region must still sway while both rigs are present.
        var p = Host.Player("A", 0, Vector3.zero);
        Host.Round(p);
        EngineHost.RunFrame();
        Host.Wear(p, "Florence");
        Transform breast = Find(p.GetComponent<ModelReplacement.BodyReplacementBase>().replacementModel, "phys_breast.L");
        Vector3 rest = breast.localPosition; float sway = 0;
        Walk(p, Vector3.right * 0.05f, 20, () => sway = Mathf.Max(sway, Offset(breast, rest)));
        Assert.True(sway > 0.02f);
        Assert.Empty(EngineHost.Exceptions);
    }

    [Fact]
    public void GarmentFitsThighSpheresLiftsTheHemOutAndPullsPanelsRoundTheRing()
    {
        // Wear(true) adds the OffsetBuilder component to the root, which this garment test needs.
        var (p, m) = Wear(true);
        var g = m.GetComponent<FlorenceGarmentMotion>();
        // Ordering by name puts the left-thigh sphere before the right, which matches the x order
        // used below.
        var spheres = m.GetComponentsInChildren<SphereCollider>(true).Where(s => s.name.StartsWith("ShirtCollision_Thigh_")).OrderBy(s => s.name).ToArray();
        // Fitted to the skin rings: 0.48 of their 0.16 width, centred on each leg 20% down to the knee.
        for (var i = 0; i < 2; i++)
            Assert.True(!spheres[i].enabled && spheres[i].isTrigger && Mathf.Abs(spheres[i].radius - 0.0768f) < 1e-4f && Vector3.Distance(spheres[i].transform.position, P(i * 0.3f - 0.15f, 0.81f, 0)) < 1e-4f);
        var clothes = Renderer(m, "RalnoVio_Clothes_05"); var mesh = clothes.sharedMesh;
        // Panel 2's inner vertex starts well inside the right sphere.
        Assert.True(Vector3.Distance(Skinned(Renderer(Prefab, clothes.name), mesh, 4), spheres[1].transform.position) < 0.06f);
        var rest = Pose(Prefab);
        EngineHost.RunFrames(60);
        var pose = Pose(m);
        float worst = -1;
        // This covers all 16 garment vertices (8 panels × 2) against both spheres. Radius minus
        // distance is positive only for a vertex inside, so worst < 0 means none penetrate.
        for (var i = 0; i < 16; i++) foreach (var s in spheres) worst = Mathf.Max(worst, s.radius - Vector3.Distance(Skinned(clothes, mesh, i), s.transform.position));
        Assert.True(worst < 0);
        // The component reports penetration clamped at zero, compared here to four decimals.
        Assert.Equal(Mathf.Max(0, worst), g.CurrentMaxThighPenetration, 4);
        Assert.InRange(g.MaximumStrain, 0, 0.01f);
        // Panels 0 and 4 touch nothing but are pulled by their neighbours round the ring.
        Assert.True(Quaternion.Angle(pose[0], rest[0]) > 2 && Quaternion.Angle(pose[12], rest[12]) > 2);
    }

    [Fact]
    public void TeleportSnapsChainsBodyRegionsAndGarmentToRest()
    {
        var (p, m) = Wear(true);
        // The garment has taken its first step, from rest.
        var first = Pose(m);
        Transform hair = Find(m, "phys_hair_back_00"), breast = Find(m, "phys_breast.L");
        Quaternion hairRest = hair.localRotation; Vector3 breastRest = breast.localPosition;
        Walk(p, P(0, 0, 0.08f), 10);
        Assert.True(Quaternion.Angle(hair.localRotation, hairRest) > 1 && Offset(breast, breastRest) > 0.02f && Apart(Pose(m), first) > 10);
        // A 10 m jump in one frame must put the hair within 0.01 degrees, the breast within 1e-4
        // and the garment within 0.1 degrees of rest.
        Walk(p, P(0, 0, 10), 1);
        Assert.True(Quaternion.Angle(hair.localRotation, hairRest) < 0.01f);
        Assert.True(Offset(breast, breastRest) < 1e-4f);
        Assert.True(Apart(Pose(m), first) < 0.1f);
    }

    [Fact]
    public void FarGarmentStepsAtReducedRateHoldsItsPoseAndRestartsFromRestAfterHiding()
    {
        // The wearer is player B, 30 m from local player A at the origin, which puts it in the
        // reduced-rate range.
        var (p, m) = Wear(false, P(30, 0, 0));
        var bones = Enumerable.Range(0, 24).Select(i => Find(m, Cloth(i / 3, i % 3))).ToArray();
        var identity = Pose(m).Select(_ => Quaternion.identity).ToArray();
        // Each frame the animator writes the rest pose before the garment runs.
        Quaternion[] Frame(Vector3 step) { foreach (var b in bones) b.localRotation = Quaternion.identity; p.transform.position += step; EngineHost.RunFrame(0.02f); return Pose(m); }
        // Forty still frames let the garment settle before its pose is recorded.
        for (var i = 0; i < 40; i++) Frame(Vector3.zero);
        var still = Pose(m);
        // Walking 30 m off: one frame in four is simulated; skipped ones hold the last simulated pose.
        var last = Frame(Vector3.zero); int changes = 0;
        for (var i = 0; i < 16; i++)
        {
            var pose = Frame(P(0, 0, 0.03f));
            // Every frame the pose stays more than 5 degrees from the identity the animator wrote,
            // so skipped frames also restore the held pose.
            Assert.True(Apart(pose, identity) > 5);
            if (Apart(pose, last) > 0.01f) changes++;
            last = pose;
        }
        Assert.Equal(4, changes);
        // Hidden, it rests on the animated pose while the player walks 1 m; shown, it restarts from rest.
        var renderers = m.GetComponentsInChildren<Renderer>(true);
        foreach (var r in renderers) r.enabled = false;
        // While hidden, each frame must return exactly the identity written by Frame, meaning
        // nothing is written back.
        for (var i = 0; i < 5; i++) Assert.Equal(identity, Frame(P(0, 0, 0.2f)));
        foreach (var r in renderers) r.enabled = true;
        // Once shown again, the first frame lands within 10 degrees of the settled pose rather
        // than carrying over stale motion.
        Assert.True(Apart(Frame(Vector3.zero), still) < 10);
    }

    [Fact]
    public void BudgetSkipsAccumulatesWritesTheCaptureBackAndResetsAfterHiding()
    {
        Host.Start();
        Host.Round(Host.Player("A", 0, Vector3.zero));
        var model = new GameObject("M"); model.transform.position = P(30, 0, 0);
        var shown = new GameObject("R").AddComponent<MeshRenderer>(); shown.transform.SetParent(model.transform, false);
        var bone = new GameObject("B").transform; int resets = 0;
        // The budget is given the model's GarneNexLod, one bone, and a callback that counts
        // resets.
        var budget = new RaidNightPhysicsBudget(GarneNexLod.Ensure(model, null), new[] { bone }, () => resets++, true);
        // Begin takes the frame's elapsed time by ref and returns whether to simulate. When it
        // runs, elapsed is replaced with the accumulated time.
        bool Begin(out float elapsed) { elapsed = 0.02f; return budget.Begin(ref elapsed); }
        // 1/15 s interval beyond 20 m: three 0.02 s frames are skipped, the fourth runs with 0.08 s.
        for (var i = 0; i < 3; i++) Assert.False(Begin(out _));
        Assert.True(Begin(out var ran)); Assert.Equal(0.08f, ran, 4);
        var turned = Quaternion.Euler(0, 30, 0);
        // Capture stores the bone's current local pose. The next skipped frame must write it back
        // over the zeroed values set below.
        bone.localPosition = Vector3.up; bone.localRotation = turned; budget.Capture();
        bone.localPosition = Vector3.zero; bone.localRotation = Quaternion.identity;
        Assert.False(Begin(out _));
        Assert.True(bone.localPosition == Vector3.up && Quaternion.Angle(bone.localRotation, turned) < 0.01f);
        // Hidden: skipped without writing back; the first visible frame resets and runs.
        shown.enabled = false; bone.localRotation = Quaternion.identity;
        for (var i = 0; i < 5; i++) Assert.False(Begin(out _));
        Assert.Equal(Quaternion.identity, bone.localRotation); Assert.Equal(0, resets);
        shown.enabled = true;
        Assert.True(Begin(out ran)); Assert.Equal(0.02f, ran); Assert.Equal(1, resets);
        // Right after the reset run the budget is skipping again, and no second reset occurs.
        Assert.False(Begin(out _)); Assert.Equal(1, resets);
        // Within the distance every frame runs, the skipped 0.02 s handed back first.
        model.transform.position = P(5, 0, 0);
        // The skipped 0.02 s from the previous Begin is added to this frame's 0.02 s, giving 0.04.
        Assert.True(Begin(out ran)); Assert.Equal(0.04f, ran, 4);
        Assert.True(Begin(out ran)); Assert.Equal(0.02f, ran, 4);
    }

    static Vector3 P(float x, float y, float z) => new Vector3(x, y, z);
    /// <summary>
    /// This is the unworn asset, used as the source of rest poses and source meshes for comparison.
    /// </summary>
    static GameObject Prefab => Plugin.Bundle.LoadAsset<GameObject>("Florence_RalnoVio");
    /// <summary>
    /// The invariant culture keeps '.' as the decimal point in the JSON, with at most five
    /// decimals.
    /// </summary>
    static string F(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
    static string V(Vector3 v) => $"[{F(v.x)},{F(v.y)},{F(v.z)}]";
    /// <summary>
    /// Single quotes are used throughout and swapped for double quotes later. The components and
    /// children keys are omitted when empty.
    /// </summary>
    static string N(string name, Vector3 p, string comps, params string[] kids) => "{'name':'" + name + "','position':" + V(p)
        + (comps == null ? "" : ",'components':[" + comps + "]") + (kids.Length == 0 ? "" : ",'children':[" + string.Join(",", kids) + "]") + "}";
    /// <summary>
    /// This inserts a scale key by replacing the node's opening brace; for example "{'name':…"
    /// becomes "{'scale':[2,2,2],'name':…".
    /// </summary>
    static string Scaled(string scale, string node) => "{'scale':" + scale + "," + node.Substring(1);
    static string Q(IEnumerable<string> s) => "[" + string.Join(",", s.Select(x => "'" + x + "'")) + "]";
    // Vertex i bound wholly to bone vb[i]; bones unrotated at pos (model space).
    static string Skin(IEnumerable<string> bones, IEnumerable<Vector3> pos, IEnumerable<Vector3> verts, IEnumerable<int> vb) =>
        "{'type':'UnityEngine.SkinnedMeshRenderer','bones':" + Q(bones) + ",'sharedMesh':{'vertices':[" + string.Join(",", verts.Select(V))
        + "],'boneWeights':[" + string.Join(",", vb.Select(b => $"[{b},1,0,0,0,0,0,0]")) + "],'bindposes':["
        + string.Join(",", pos.Select(p => $"[1,0,0,{F(-p.x)},0,1,0,{F(-p.y)},0,0,1,{F(-p.z)},0,0,0,1]")) + "]}}";
    /// <summary>
    /// Recursion counts links down from 3, naming them _00, _01 and _02. The first is placed at
    /// `at`, each later one 0.1 below its parent, and the tip 0.1 below _02.
    /// </summary>
    static string Chain(string stem, string tip, Vector3 at, int links) =>
        N(stem + "_0" + (3 - links), links == 3 ? at : Down, null, links == 1 ? N(tip, Down, null) : Chain(stem, tip, at, links - 1));
    /// <summary>
    /// Down is the hair and scarf link step, Link the cloth link step, and Hips the hip bone's
    /// height.
    /// </summary>
    static readonly Vector3 Down = P(0, -0.1f, 0), Link = P(0, -0.15f, 0), Hips = Vector3.up;
    /// <summary>
    /// The eight panels lie 45 degrees apart on a 0.24 m circle at hip height, with panel 0 at +z
    /// and panel 2 at +x.
    /// </summary>
    static Vector3 Panel(int p) => P(0.24f * MathF.Sin(p * MathF.PI / 4), 1, 0.24f * MathF.Cos(p * MathF.PI / 4));
    static string Cloth(int p, int l) => $"DEF-florence.cloth.{p:00}.{l:00}";
    /// <summary>
    /// For example, ClothPath(1, 2) gives
    /// "Hips/DEF-florence.cloth.01.00/DEF-florence.cloth.01.01/DEF-florence.cloth.01.02".
    /// </summary>
    static string ClothPath(int p, int l) => "Hips/" + string.Join("/", Enumerable.Range(0, l + 1).Select(k => Cloth(p, k)));
    const string Chest = "Hips/Chest/", Head = Chest + "Head/", Scarf = Chest + "phys_scarf_front_00/phys_scarf_front_01";

    // RalnoVio: a skin ring round each thigh, eight cloth panels round the hips (an inner vertex on
    // link 01 and a hem vertex each), a profiled hair chain behind a scaled sphere, a scarf chain
    // before a scaled chest capsule with one vertex inside it, a breast and a butt region.
    static string Model(bool offsetBuilder)
    {
        // This gives 12 points, 30 degrees apart, on a 0.08 m circle around each thigh at y 0.81.
        var ring = new[] { -0.15f, 0.15f }.SelectMany(x => Enumerable.Range(0, 12).Select(i => P(x + 0.08f * MathF.Cos(i * MathF.PI / 6), 0.81f, 0.08f * MathF.Sin(i * MathF.PI / 6))));
        var panels = Enumerable.Range(0, 8);
        // The inner vertex is one link below the panel top, pulled 15% toward the hip axis and
        // dropped 0.05. The hem vertex is 0.4 below the panel top.
        var clothVerts = panels.SelectMany(p => new[] { Panel(p) + Link + Vector3.Scale(Panel(p), P(-0.15f, 0, -0.15f)) + Vector3.down * 0.05f, Panel(p) + Vector3.down * 0.4f });
        var legs = new[] { "L", "R" }.Select(s => N("Thigh." + s, P(s == "L" ? -0.15f : 0.15f, -0.1f, 0), null, N("Shin." + s, P(0, -0.45f, 0), null)));
        // This maps the Animator's humanoid hips and leg bones to the Hips/Thigh/Shin paths built
        // in legs.
        var human = "'human':{'Hips':'Hips'" + string.Concat(new[] { "Left", "Right" }.Select(s => $",'{s}UpperLeg':'Hips/Thigh.{s[0]}','{s}LowerLeg':'Hips/Thigh.{s[0]}/Shin.{s[0]}'")) + "}";
        var root = N("Florence_RalnoVio", default, "{'type':'UnityEngine.Animator'," + human + "}" + (offsetBuilder ? ",{'type':'ModelReplacement.AvatarBodyUpdater+OffsetBuilder'}" : ""),
            N("HairRig", default, "{'type':'JigglePhysics.JiggleRigBuilder','rootTransform':'" + Head + "phys_hair_back_00'}"),
            N("ScarfRig", default, "{'type':'JigglePhysics.JiggleRigBuilder','rootTransform':'" + Chest + "phys_scarf_front_00','colliders':['" + Chest + "ScarfChestContact']}"),
            N("RalnoVio_Body_00", default, Skin(new[] { "" }, new[] { Vector3.zero }, ring, ring.Select(_ => 0))),
            N("RalnoVio_Clothes_05", default, Skin(panels.SelectMany(p => Enumerable.Range(0, 3).Select(l => ClothPath(p, l))),
                panels.SelectMany(p => Enumerable.Range(0, 3).Select(l => Panel(p) + Link * l)), clothVerts, panels.SelectMany(p => new[] { p * 3 + 1, p * 3 + 2 }))),
            N("Scarf_Clothes", default, Skin(new[] { Chest + "phys_scarf_front_00", Scarf }, new[] { P(0, 1.4f, 0.15f), P(0, 1.3f, 0.15f) }, new[] { P(0, 1.3f, 0.1f) }, new[] { 1 })),
            N("Hips", Hips, null, legs.Concat(panels.Select(p => N(Cloth(p, 0), Panel(p) - Hips, null, N(Cloth(p, 1), Link, null, N(Cloth(p, 2), Link, null))))).Concat(new[] {
                N("phys_butt.L", P(-0.08f, -0.05f, -0.12f), null, N("phys_body_tip_butt.L", P(0, 0, -0.1f), null)),
                N("Chest", P(0, 0.3f, 0), null,
                    Scaled("[1.5,1,1.5]", N("ScarfChestContact", default, "{'type':'UnityEngine.CapsuleCollider','radius':0.08,'height':0.5,'direction':1}")),
                    N("phys_breast.L", P(-0.08f, 0, 0.1f), null, N("phys_body_tip_breast.L", P(0, 0, 0.1f), null)),
                    Chain("phys_scarf_front", "phys_tip_scarf", P(0, 0.1f, 0.15f), 3),
                    N("Head", P(0, 0.3f, 0), null,
                        Scaled("[2,2,2]", N("HairBackContact", P(0, -0.15f, -0.09f), "{'type':'UnityEngine.SphereCollider','radius':0.03}")),
                        Chain("phys_hair_back", "phys_tip_hair", P(0, 0, -0.15f), 3))) }).ToArray()));
        // All single quotes become double quotes so the text is valid JSON.
        return root.Replace('\'', '"');
    }
    /// <summary>
    /// Only RalnoVio has a chain profile: the hair root with a 2 degree cone and no gravity.
    /// Default and AlluringLarkspur have empty lists.
    /// </summary>
    static readonly string Profiles = "{'outfits':[{'id':'Default','chains':[]},{'id':'AlluringLarkspur','chains':[]},{'id':'RalnoVio','chains':[{'root':'phys_hair_back_00','spring':120,'damping':12,'cone':2,'gravity':0}]}]}".Replace('\'', '"');

    // The plugin with the model cached; local player A at the origin (B at wearerAt if given) wears RalnoVio.
    static (PlayerControllerB, GameObject) Wear(bool offsetBuilder, Vector3? wearerAt = null)
    {
        Host.Start(Host.Bundle("Florence_RalnoVio", Model(offsetBuilder), Profiles));
        var players = new[] { Host.Player("A", 0, Vector3.zero) };
        // When wearerAt is given, player B is appended and becomes the wearer, while A stays the
        // local player at index 0.
        if (wearerAt != null) players = players.Append(Host.Player("B", 1, wearerAt.Value)).ToArray();
        Host.Round(players);
        // One frame runs after the round starts and before the suit is worn.
        EngineHost.RunFrame();
        Host.Wear(players[^1], "Florence Marvelous RalnoVio");
        return (players[^1], players[^1].GetComponent<ModelReplacement.BodyReplacementBase>().replacementModel);
    }
    /// <summary>
    /// Inactive children are searched too. First throws if no transform has the name.
    /// </summary>
    static Transform Find(GameObject m, string name) => m.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    static SkinnedMeshRenderer Renderer(GameObject m, string name) => Find(m, name).GetComponent<SkinnedMeshRenderer>();
    /// <summary>
    /// Only boneIndex0 is used, which is enough because every test vertex is bound wholly to one
    /// bone. The world position is bone localToWorld times bindpose times vertex.
    /// </summary>
    static Vector3 Skinned(SkinnedMeshRenderer r, Mesh mesh, int i) { var b = mesh.boneWeights[i].boneIndex0; return (r.bones[b].localToWorldMatrix * mesh.bindposes[b]).MultiplyPoint3x4(mesh.vertices[i]); }
    /// <summary>
    /// This is the world distance between the region and where its rest local position falls under
    /// the parent's current transform.
    /// </summary>
    static float Offset(Transform region, Vector3 rest) => Vector3.Distance(region.position, region.parent.TransformPoint(rest));
    static Quaternion[] Pose(GameObject m) => Enumerable.Range(0, 24).Select(i => Find(m, Cloth(i / 3, i % 3)).localRotation).ToArray();
    static float Apart(Quaternion[] a, Quaternion[] b) => a.Zip(b, Quaternion.Angle).Max();
    static void Walk(PlayerControllerB p, Vector3 step, int frames, Action each = null)
    {
        // The move comes before the frame, so each callback sees the result of that frame's step.
        for (var i = 0; i < frames; i++) { p.transform.position += step; EngineHost.RunFrame(); each?.Invoke(); }
    }
}
