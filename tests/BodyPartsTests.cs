// Secondary motion, pelvis and chest correctives, rigid accessories and the
// badge, foot alignment after the avatar pose, ink outlines and the toon frame; each run from the
// start through the plugin's own joins, then the rules they rest on.
using System;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FlorenceSuit.Tests
{
    public class BodyPartsTests
    {
        // Bundle nodes, written with ' for ".
        static string N(string name, string more = "", params string[] kids) =>
            "{'name':'" + name + "'" + more + (kids.Length > 0 ? ",'children':[" + string.Join(",", kids) + "]" : "") + "}";
        static string P(float x, float y, float z) => FormattableString.Invariant($",'position':[{x},{y},{z}]");
        static string C(params string[] components) => ",'components':[" + string.Join(",", components) + "]";
        static string Smr(string bones, string mesh) => "{'type':'UnityEngine.SkinnedMeshRenderer','bones':[" + bones + "],'sharedMesh':{" + mesh + "}}";
        static string Mf(string mesh) => "{'type':'UnityEngine.MeshFilter','sharedMesh':{" + mesh + "}}";
        static string Human(string map) => "{'type':'UnityEngine.Animator','human':{" + map + "}}";
        static string T(float x, float y, float z) => FormattableString.Invariant($"[1,0,0,{x},0,1,0,{y},0,0,1,{z},0,0,0,1]");
        static string W(int bone) => "[" + bone + ",1,0,0,0,0,0,0]";

        // Plugin with the model at the cache path; the player's body renderer has the named bones,
        // whose rotations the avatar updater copies onto same-named model bones.
        static (GameObject model, PlayerControllerB player, Transform[] rig) Wear(string prefab, string node, params string[] playerBones)
        {
            Host.Start(Host.Bundle(prefab, node.Replace('\'', '"')));
            var player = Host.Player("A", 0, Vector3.zero);
            var body = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            body.transform.SetParent(player.transform, false);
            var rig = playerBones.Select(n => { var t = new GameObject(n).transform; t.SetParent(player.transform, false); return t; }).ToArray();
            body.bones = rig;
            player.thisPlayerModel = body;
            Host.Round(player);
            EngineHost.RunFrame();
            Host.Wear(player, prefab == "Florence_Default" ? "Florence" : "Florence Marvelous RalnoVio");
            Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(player, out var replacement));
            return (replacement.replacementModel, player, rig);
        }

        static Transform Bone(GameObject model, string name) => model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
        static void Near(Vector3 expected, Vector3 actual, float tolerance = 1e-4f) =>
            Assert.True((expected - actual).magnitude < tolerance, $"expected {expected}, got {actual}");

        [Fact]
        public void SecondaryMotionLagsWithinItsLimitSettlesAndSnapsOnTeleport()
        {
            // A 2 m tall skinned renderer makes the limit 2 * 1.2% = 0.024.
            var (model, player, _) = Wear("Florence_Default", N("Florence_Default", "",
                N("Mesh", C(Smr("", "'vertices':[[0,0,0],[0,2,0]]"))),
                N("spine", P(0, 1, 0), N("DEF-breast.L", P(0.1f, 0.3f, 0.1f)), N("DEF-ass.L", P(0.1f, -0.1f, -0.1f)))));
            Transform breast = Bone(model, "DEF-breast.L"), ass = Bone(model, "DEF-ass.L");
            Vector3 breastRest = breast.localPosition, assRest = ass.localPosition;

            player.transform.position += Vector3.right;
            EngineHost.RunFrame();
            Near(new Vector3(-0.024f, 0, 0), breast.localPosition - breastRest);
            Near(new Vector3(-0.024f * 0.85f, 0, 0), ass.localPosition - assRest);
            EngineHost.RunFrames(120);
            Near(Vector3.zero, breast.localPosition - breastRest, 1e-5f);
            // A jump beyond 1.5 m snaps to rest instead of swinging.
            player.transform.position += Vector3.right * 5;
            EngineHost.RunFrame();
            Near(Vector3.zero, breast.localPosition - breastRest, 1e-5f);
            player.transform.position += Vector3.right;
            EngineHost.RunFrame();
            Assert.True((breast.localPosition - breastRest).magnitude > 0.02f);
            model.GetComponent<FlorenceSecondaryMotion>().enabled = false;
            Near(new Vector3(0.1f, 0.3f, 0.1f), breast.localPosition, 1e-6f);
            Assert.Empty(EngineHost.Exceptions);
        }

        static readonly string Shapes = "'PelvisSmoothSpread'," + string.Join(",",
            from s in new[] { 0, 1 } from a in new[] { 0, 1, 2 } from g in new[] { 0, 1 } select "'" + FlorenceChestCorrectives.ShapeName(s, a, g) + "'");

        // Thighs and knees for the pelvis, breasts with a calibration mesh (rest L, R; travel 0.02 L, 0.04 R).
        static string Ralno() => N("Florence_RalnoVio",
            C(Human("'Hips':'hips','LeftUpperLeg':'hips/thigh.L','RightUpperLeg':'hips/thigh.R','LeftLowerLeg':'hips/thigh.L/shin.L','RightLowerLeg':'hips/thigh.R/shin.R'")),
            N("hips", P(0, 1, 0),
                N("thigh.L", P(0.1f, 0, 0), N("shin.L", P(0, -0.45f, 0))),
                N("thigh.R", P(-0.1f, 0, 0), N("shin.R", P(0, -0.45f, 0))),
                N("spine", P(0, 0.3f, 0), N("DEF-breast.L", P(0.1f, 0.2f, 0.1f)), N("DEF-breast.R", P(-0.1f, 0.2f, 0.1f)))),
            N("FlorenceChestCalibration", C(Mf("'vertices':[[0.1,0.2,0.1],[-0.1,0.2,0.1],[0.02,0.02,0.02],[0.04,0.04,0.04]]"))),
            N("RalnoVio_Body_00", C(Smr("", "'vertices':[[0,0,0],[0,1.6,0]],'blendShapes':[" + Shapes + "]"))));

        static Func<string, float> Weights(GameObject model)
        {
            var body = Bone(model, "RalnoVio_Body_00").GetComponent<SkinnedMeshRenderer>();
            return shape => body.GetBlendShapeWeight(body.sharedMesh.GetBlendShapeIndex(shape));
        }

        [Fact]
        public void PelvisAndChestCorrectivesDriveBlendShapesFromTheBones()
        {
            var (model, player, rig) = Wear("Florence_RalnoVio", Ralno(), "thigh.L", "thigh.R");
            var weight = Weights(model);
            EngineHost.RunFrames(3);
            Assert.Equal(0f, weight("PelvisSmoothSpread"));
            // The player's thighs spread 77.5 degrees; the pose copies them onto the model.
            rig[0].rotation = Quaternion.Euler(0, 0, 38.75f);
            rig[1].rotation = Quaternion.Euler(0, 0, -38.75f);
            EngineHost.RunFrame();
            Assert.Equal(50f, weight("PelvisSmoothSpread"), 2);

            // The player moves: the breasts lag behind (secondary motion) and the chest shapes show it.
            player.transform.position += Vector3.right;
            EngineHost.RunFrame();
            float lagL = Bone(model, "DEF-breast.L").localPosition.x - 0.1f, lagR = Bone(model, "DEF-breast.R").localPosition.x + 0.1f;
            Assert.True(lagL < -0.01f);
            Assert.Equal(-lagL / 0.02f * 100f, weight("FlorenceChest_L_X_Neg"), 3);
            Assert.Equal(-lagR / 0.04f * 100f, weight("FlorenceChest_R_X_Neg"), 3);
            Assert.Equal(0f, weight("FlorenceChest_L_X_Pos"));
            EngineHost.RunFrames(120);
            Assert.Equal(0f, weight("FlorenceChest_L_X_Neg"));
            Assert.Equal(50f, weight("PelvisSmoothSpread"), 2);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void CorrectiveCurves()
        {
            var (model, _, _) = Wear("Florence_RalnoVio", Ralno());
            var weight = Weights(model);
            var pelvis = model.GetComponent<FlorencePelvisCorrective>();
            var chest = model.GetComponent<FlorenceChestCorrectives>();
            // Spread: nothing up to 45 degrees, eased to 100 at 110 and held beyond.
            foreach (var (angle, expected) in new[] { (0f, 0f), (45f, 0f), (61.25f, 15.625f), (77.5f, 50f), (110f, 100f), (160f, 100f) })
            {
                Bone(model, "thigh.L").localRotation = Quaternion.Euler(0, 0, angle / 2);
                Bone(model, "thigh.R").localRotation = Quaternion.Euler(0, 0, -angle / 2);
                pelvis.Apply();
                Assert.Equal(angle, pelvis.SpreadAngle, 1);
                Assert.Equal(expected, weight("PelvisSmoothSpread"), 2);
            }
            // Chest: displacement over that side's travel, split by sign, clamped to 100, tiny values cut to 0.
            Bone(model, "DEF-breast.L").localPosition = new Vector3(0.11f, 0.17f, 0.1000001f);
            Bone(model, "DEF-breast.R").localPosition = new Vector3(-0.1f, 0.2f, 0.09f);
            chest.Apply();
            Assert.Equal(50f, weight("FlorenceChest_L_X_Pos"), 2);
            Assert.Equal(0f, weight("FlorenceChest_L_X_Neg"));
            Assert.Equal(100f, weight("FlorenceChest_L_Y_Neg"));
            Assert.Equal(0f, weight("FlorenceChest_L_Z_Pos"));
            Assert.Equal(25f, weight("FlorenceChest_R_Z_Neg"), 2);
            Assert.Equal(0f, weight("FlorenceChest_R_X_Pos"));
            // Disabling clears what each drove.
            chest.enabled = false;
            pelvis.enabled = false;
            Assert.Equal(0f, weight("FlorenceChest_L_Y_Neg"));
            Assert.Equal(0f, weight("FlorenceChest_R_Z_Neg"));
            Assert.Equal(0f, weight("PelvisSmoothSpread"));
        }

        // Lapel triangle (origin, across +x, toward +y) skinned to spine (the pin's toward point half
        // to spine/cloth); the rigid anchor's last bind pose is the pin's offset from that frame. The
        // clearance sample sits 0.025 in front of the badge's card, skinned to spine/cloth.
        static readonly string Tri = "'vertices':[[0,1.2,0.1],[0.1,1.2,0.1],[0,1.3,0.1]],'boneWeights':[" + W(0) + "," + W(0) + ",";
        static string Rigid() => N("Florence_Default", "",
            N("spine", P(0, 1, 0), N("cloth")),
            N("Pin"),
            N("BadgeMount", "", N("FlorenceBadgeRigid", P(0, 0, 0.01f))),
            N("Default_Clothes_02", C(Smr("'spine','spine/cloth'", "'vertices':[[0,0,0]]"))),
            N("Default_Jacket", C(Smr("'spine','spine/cloth'", "'vertices':[[0,0,0]]"))),
            N("FlorenceRigidAnchor_Pin", C(Mf(Tri + "[0,0.5,1,0.5,0,0,0,0]],'bindposes':[" + T(0, -1, 0) + "," + T(0, -1, 0) + "," + T(0, 0, 0.02f) + "]"))),
            N("FlorenceBadgeAnchors", C(Mf(Tri + W(0) + "],'bindposes':[" + T(0, -1, 0) + "," + T(0, -1, 0) + "]"))),
            N("FlorenceBadgeClearance", C(Mf("'vertices':[[-0.05,1.15,0.135],[0.05,1.15,0.135],[0,1.25,0.135]],'normals':[[0,0,0],[0,0,0],[0,0,0]]," +
                "'uv':[[0.3,0.3],[0,0],[0,0]],'boneWeights':[" + W(1) + "," + W(1) + "," + W(1) + "],'bindposes':[" + T(0, -1, 0) + "," + T(0, -1, 0) + "]"))));

        [Fact]
        public void RigidPinAndBadgeFollowTheirSkinnedTrianglesAndTheBadgeClearsTheCloth()
        {
            var (model, _, rig) = Wear("Florence_Default", Rigid(), "spine");
            var q = Quaternion.Euler(30, 20, 0);
            rig[0].rotation = q;
            EngineHost.RunFrame();
            var origin = new Vector3(0, 1, 0) + q * new Vector3(0, 0.2f, 0.1f);
            Transform pin = Bone(model, "Pin"), badge = Bone(model, "FlorenceBadgeRigid");
            Near(origin + q * new Vector3(0, 0, 0.02f), pin.position);
            Assert.True(Quaternion.Angle(q, pin.rotation) < 0.01f);
            // The card starts 0.025 behind the cloth sample and is pushed to 0.0015 in front of it.
            var badgeRigid = model.GetComponent<FlorenceRigidBadge>();
            Assert.Equal(0.0265f, badgeRigid.ClearancePush, 4);
            Assert.Equal(0.0015f, badgeRigid.MinimumCardClearance, 5);
            Near(origin + q * new Vector3(0, 0, 0.0365f), badge.position);
            Assert.True(Quaternion.Angle(q, badge.rotation) < 0.01f);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void TriangleFrame()
        {
            var (model, _, _) = Wear("Florence_Default", Rigid());
            var accessories = model.GetComponent<FlorenceRigidAccessories>();
            Transform pin = Bone(model, "Pin"), spine = Bone(model, "spine"), cloth = Bone(model, "cloth");
            // Blended weights: the toward point goes half of cloth's 0.2 forward, tilting the frame 45 degrees.
            cloth.localPosition = new Vector3(0, 0, 0.2f);
            accessories.Apply();
            Near(new Vector3(0, 0.7071f, 0.7071f), pin.up);
            Near(new Vector3(0, -0.7071f, 0.7071f), pin.forward);
            Near(new Vector3(0, 1.2f - 0.01414f, 0.11414f), pin.position);
            cloth.localPosition = Vector3.zero;
            // Mirrored across edge: forward is the triangle normal, so it turns round; up stays the toward edge.
            spine.localScale = new Vector3(-1, 1, 1);
            accessories.Apply();
            Near(new Vector3(0, 1.2f, 0.08f), pin.position);
            Near(Vector3.forward * -1, pin.forward);
            Near(Vector3.up, pin.up);
            // A model scaled 2 scales the offset but not the rotation.
            spine.localScale = Vector3.one;
            model.transform.localScale = Vector3.one * 2;
            accessories.Apply();
            Near(new Vector3(0, 2.4f, 0.24f), pin.position);
            Near(Vector3.forward, pin.forward);
            // A collapsed triangle leaves the last placement.
            spine.localScale = Vector3.zero;
            accessories.Apply();
            Near(new Vector3(0, 2.4f, 0.24f), pin.position);
            Near(Vector3.forward, pin.forward);
        }

        [Fact]
        public void BadgeClearance()
        {
            var (model, _, _) = Wear("Florence_Default", Rigid());
            var rigid = model.GetComponent<FlorenceRigidBadge>();
            Transform badge = Bone(model, "FlorenceBadgeRigid"), spine = Bone(model, "spine"), cloth = Bone(model, "cloth");
            // Cloth 0.025 behind the card: no push, the clearance reported as found.
            cloth.localPosition = new Vector3(0, 0, -0.05f);
            rigid.Apply();
            Assert.Equal(0f, rigid.ClearancePush);
            Assert.Equal(0.025f, rigid.MinimumCardClearance, 5);
            Near(new Vector3(0, 1.2f, 0.11f), badge.position);
            // Mirrored lapel: its normal points back, but clearance is measured toward the model's
            // front, so the card is pushed out the front to 0.0015 before the cloth at z 0.135.
            cloth.localPosition = Vector3.zero;
            spine.localScale = new Vector3(-1, 1, 1);
            rigid.Apply();
            Near(new Vector3(0, 1.2f, 0.1365f), badge.position);
            // At model scale 2 the required clearance is 0.003 (cloth now at z 0.27).
            spine.localScale = Vector3.one;
            model.transform.localScale = Vector3.one * 2;
            rigid.Apply();
            Assert.Equal(0.003f, rigid.MinimumCardClearance, 5);
            Near(new Vector3(0, 2.4f, 0.273f), badge.position);
            // There the badge's own offset doubles too: clear of the cloth it sits 0.02 out.
            cloth.localPosition = new Vector3(0, 0, -0.05f);
            rigid.Apply();
            Assert.Equal(0f, rigid.ClearancePush);
            Near(new Vector3(0, 2.4f, 0.22f), badge.position);
        }

        // Hips with soles 0.95 m below them; the player's sole references are 0.1 m below each foot;
        // a body region under the hips shows when the body step runs; an OffsetBuilder on the root.
        static string Feet() => N("Florence_Default",
            C(Human("'Hips':'hips'"), "{'type':'ModelReplacement.AvatarBodyUpdater+OffsetBuilder'}"),
            N("hips", P(0, 1, 0),
                N("leg.L", P(0.1f, -0.5f, 0), N("FlorenceSole.L", P(0, -0.45f, 0))),
                N("leg.R", P(-0.1f, -0.5f, 0), N("FlorenceSole.R", P(0, -0.45f, 0))),
                N("phys_breast.L", P(0, 0.4f, 0.1f), N("phys_body_tip_L", P(0, 0, 0.1f)))),
            N("EmployeeSoleReference.L", P(0, -0.1f, 0)), N("EmployeeSoleReference.R", P(0, -0.1f, 0)));

        [Fact]
        public void FootAlignmentSetsTheHipsAfterThePoseThenTheBodyStepsFromThePostfix()
        {
            var (model, _, rig) = Wear("Florence_Default", Feet(), "foot.L", "foot.R");
            rig[0].localPosition = new Vector3(0.1f, 0.1f, 0);
            rig[1].localPosition = new Vector3(-0.1f, 0.3f, 0);
            EngineHost.RunFrames(60);
            Transform hips = Bone(model, "hips"), region = Bone(model, "phys_breast.L");
            // The lower player foot's sole is at 0: the model's soles meet it.
            Assert.Equal(0f, Bone(model, "FlorenceSole.L").position.y, 4);
            Assert.Equal(0.95f, hips.position.y, 4);
            Near(new Vector3(0, 0.4f, 0.1f), region.localPosition, 1e-5f);

            // Both feet drop 0.3 m: the hips follow, and the body step the postfix runs next (the
            // model has an OffsetBuilder) sees the lowered hips this frame: the region lags above rest.
            rig[0].localPosition += Vector3.down * 0.3f;
            rig[1].localPosition += Vector3.down * 0.3f;
            EngineHost.RunFrame();
            Assert.Equal(0.65f, hips.position.y, 4);
            var lag = region.localPosition - new Vector3(0, 0.4f, 0.1f);
            Assert.True(lag.y > 0.01f, "lag " + lag);
            // Once a frame: another call this frame does nothing.
            model.GetComponent<FlorenceNativeMotion>().StepFrame();
            Assert.Equal(lag, region.localPosition - new Vector3(0, 0.4f, 0.1f));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void FootAlignmentDirection()
        {
            var (model, player, rig) = Wear("Florence_Default", Feet(), "foot.L", "foot.R");
            var align = model.GetComponent<FlorenceFootAlignment>();
            Transform hips = Bone(model, "hips"), soleL = Bone(model, "FlorenceSole.L"), soleR = Bone(model, "FlorenceSole.R");
            rig[0].localPosition = new Vector3(0.1f, 0.1f, 0);
            rig[1].localPosition = new Vector3(-0.1f, 0.3f, 0);
            void Align(float hipsY, float correction)
            {
                hips.position = new Vector3(0, hipsY, 0);
                align.Align(player.thisPlayerModel);
                Assert.Equal(correction, align.LastCorrection, 4);
            }
            // Soles above the player's floor: the hips go down; below it: up.
            Align(1f, -0.05f);
            Assert.Equal(0f, soleL.position.y, 4);
            Align(0.8f, 0.15f);
            Assert.Equal(0f, soleR.position.y, 4);
            // The lower player foot is the floor: raising the other changes nothing.
            rig[1].localPosition += Vector3.up * 0.5f;
            Align(0.95f, 0f);
            // The lower sole meets it: a raised model leg stays raised.
            Bone(model, "leg.L").localPosition += Vector3.up * 0.2f;
            Align(0.95f, 0f);
            Assert.Equal(0.2f, soleL.position.y, 4);
            // A broken player pose leaves the hips where they are.
            rig[0].localPosition = rig[1].localPosition = new Vector3(float.NaN, float.NaN, float.NaN);
            hips.position = new Vector3(0, 0.9f, 0);
            align.Align(player.thisPlayerModel);
            Assert.Equal(0.9f, hips.position.y);
        }

        [Fact]
        public void InkOutlinesFollowTheirBodiesAndTheToonFrameWritesTheFaceForward()
        {
            var (model, _, rig) = Wear("Florence_Default", N("Florence_Default", "",
                N("head", P(0, 1.6f, 0), N("FlorenceGazeFrame", P(0, 0, 0.1f))),
                N("Default_Body", C(Smr("", "'vertices':[[0,0,0],[0,1,0]],'blendShapes':['a','b']")), N("GFL2 Thin Ink", C(Smr("", "'vertices':[[0,0,0]]")))),
                N("Default_BodyFace", C(Smr("", "'vertices':[[0,1.5,0],[0,1.7,0]]")))), "head");
            var body = Bone(model, "Default_Body").GetComponent<SkinnedMeshRenderer>();
            var ink = Bone(model, "GFL2 Thin Ink").GetComponent<SkinnedMeshRenderer>();
            rig[0].rotation = Quaternion.Euler(0, 40, 0);
            body.gameObject.layer = 5;
            body.localBounds = new Bounds(new Vector3(0, 0.5f, 0), Vector3.one * 2);
            body.SetBlendShapeWeight(1, 40);
            body.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            EngineHost.RunFrame();
            Assert.Same(body.sharedMesh, ink.sharedMesh);
            Assert.Equal(5, ink.gameObject.layer);
            Assert.Equal(body.localBounds, ink.localBounds);
            Assert.Equal(40f, ink.GetBlendShapeWeight(1));
            Assert.False(ink.enabled);
            body.shadowCastingMode = ShadowCastingMode.Off;
            EngineHost.RunFrame();
            Assert.True(ink.enabled);
            body.enabled = false;
            EngineHost.RunFrame();
            Assert.False(ink.enabled);

            var block = new MaterialPropertyBlock();
            Bone(model, "Default_BodyFace").GetComponent<SkinnedMeshRenderer>().GetPropertyBlock(block);
            Near(new Vector3(MathF.Sin(40 * Mathf.Deg2Rad), 0, MathF.Cos(40 * Mathf.Deg2Rad)), block.GetVector("_GflFaceForward"));
            Assert.Empty(EngineHost.Exceptions);
        }
    }
}
