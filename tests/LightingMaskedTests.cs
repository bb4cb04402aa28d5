// Issue 6: adaptive lighting for models, view models and corpses (job 15) and masked enemies that
// mimic a Florence player (job 16), run from the start, plus the rules they rest on.
using System;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;
using Xunit;

namespace FlorenceSuit
{
    // Own-namespace probes for MaskedCloneIsolation, which only touches components in the plugin's namespace.
    public class ProbeOutfitState : MonoBehaviour
    {
        public static bool Fail;
        public bool HasPlayerBinding = true, Corpse = true, AutomaticEars = true;
        public object SourceState = "source";
        public PlayerControllerB Player;
        public readonly PlayerControllerB Fixed;
        public int Rebinds;
        void Rebind() { if (Fail) throw new InvalidOperationException("probe rebind"); Rebinds++; }
    }
    public class ProbeFace : MonoBehaviour { }
}

namespace FlorenceSuit.Tests
{
    public class ForeignHolder : MonoBehaviour { public PlayerControllerB Player; }
    public class OtherSuit : BodyReplacementBase { protected override GameObject LoadAssetsAndReturnModel() => new GameObject("OtherModel"); }

    public class LightingMaskedTests
    {
        static readonly int Floor = Shader.PropertyToID("_GflAmbientFloor"), ZFloor = Shader.PropertyToID("_ZZZOutdoorAmbientFloor"), Ink = Shader.PropertyToID("_InkColor");
        static readonly Color InkColor = new Color(.2f, .4f, .6f, .5f);

        static string Node(string name, string extra = "") => "{\"name\":\"" + name + "\"" + extra + "}";
        static string Comp(string type, string members = "") => "{\"type\":\"" + type + "\"" + members + "}";

        // A face with blink and gaze shapes, a floor+ink slot and a ZZZ-floor slot; eye bones, a gaze frame, a camera and an outfit-state probe.
        static string Model() => Host.Bundle("Florence_Default", Node("Florence_Default", ",\"children\":[" + string.Join(",",
            Node("Florence_BodyFace", ",\"components\":[" + Comp("UnityEngine.SkinnedMeshRenderer",
                ",\"sharedMesh\":{\"name\":\"Face\",\"vertices\":[[0,0,0]],\"blendShapes\":[\"Body.blink\",\"eyes_look_left\",\"eyes_look_right\",\"eyes_look_up\",\"eyes_look_down\"]}" +
                ",\"sharedMaterials\":[{\"name\":\"Skin\",\"floats\":{\"_GflAmbientFloor\":0},\"colors\":{\"_InkColor\":[0.2,0.4,0.6,0.5]}},{\"name\":\"Hair\",\"floats\":{\"_ZZZOutdoorAmbientFloor\":0}}]") + "]"),
            Node("head.x", ",\"position\":[0,1.5,0],\"children\":[" + Node("Skn_L_Eye") + "," + Node("Skn_R_Eye") + "," + Node("FlorenceGazeFrame") + "]"),
            Node("Cam", ",\"components\":[" + Comp("UnityEngine.Camera") + "]"),
            Node("State", ",\"components\":[" + Comp("FlorenceSuit.ProbeOutfitState") + "]")) + "]"));

        static MaterialPropertyBlock Slot(GameObject model, int slot)
        {
            var block = new MaterialPropertyBlock();
            model.transform.Find("Florence_BodyFace").GetComponent<Renderer>().GetPropertyBlock(block, slot);
            return block;
        }

        // Floor of slot 0 and ZZZ floor of slot 1 both equal floor; slot 0's ink is the given colour.
        static void Lit(GameObject model, float floor, Color ink)
        {
            Assert.Equal(floor, Slot(model, 0).GetFloat(Floor), 4);
            Assert.Equal(floor, Slot(model, 1).GetFloat(ZFloor), 4);
            Assert.Equal(V(ink), Slot(model, 0).GetVector(Ink));
        }
        static Vector4 V(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        static void Outdoors(GameObject model) => Lit(model, .075f, InkColor);
        static void Indoors(GameObject model) => Lit(model, 0f, new Color(0, 0, 0, .5f));

        static (PlayerControllerB a, PlayerControllerB b) Round()
        {
            Host.Start(Model());
            var a = Host.Player("A", 0, Vector3.zero);
            var b = Host.Player("B", 1, new Vector3(0, 0, 4));
            Host.Round(a, b);
            EngineHost.RunFrame();
            Host.Wear(a, "Florence");
            Host.Wear(b, "Florence");
            return (a, b);
        }

        static BodyReplacementBase Body(PlayerControllerB p) { ModelReplacementAPI.GetPlayerModelReplacement(p, out var body); return body; }

        static GameObject Corpse(PlayerControllerB p) => p.deadBody.GetComponentInChildren<FlorenceAdaptiveLighting>().gameObject;

        // A masked enemy copying the player, with three LOD bodies and the two vanilla badges on its chest.
        static MaskedPlayerEnemy Enemy(PlayerControllerB mimic, Vector3 position, bool dead = false)
        {
            var go = new GameObject("MaskedPlayerEnemy");
            go.transform.position = position;
            var chest = go.transform;
            foreach (var n in "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003".Split('/')) { var c = new GameObject(n).transform; c.SetParent(chest, false); chest = c; }
            foreach (var n in new[] { "LevelSticker", "BetaBadge" }) { var c = new GameObject(n); c.transform.SetParent(chest, false); c.AddComponent<MeshRenderer>(); }
            var enemy = go.AddComponent<MaskedPlayerEnemy>();
            enemy.mimickingPlayer = mimic;
            enemy.isEnemyDead = dead;
            SkinnedMeshRenderer Lod(string n) { var c = new GameObject(n); c.transform.SetParent(go.transform, false); return c.AddComponent<SkinnedMeshRenderer>(); }
            enemy.rendererLOD0 = Lod("LOD0"); enemy.rendererLOD1 = Lod("LOD1"); enemy.rendererLOD2 = Lod("LOD2");
            return enemy;
        }

        static Renderer Badge(MaskedPlayerEnemy e, string n) => e.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == n);
        static GameObject Masked(MaskedPlayerEnemy e) => e.GetComponent<MaskedReplacementBase>()?.replacementModel;
        static int LiveMaskedClones() => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.EndsWith(" (Masked)"));

        [Fact]
        public void FlorenceModelShadowViewModelAndCorpseFollowTheirPlaceIndoorsAndOutdoors()
        {
            var (a, b) = Round();
            var body = Body(a);
            var models = new[] { body.replacementModel, body.replacementModelShadow, body.replacementViewModel };
            foreach (var model in models) Outdoors(model);
            // The toon frame writes the face forward on the whole renderer; lighting carries it into each slot.
            var face = body.replacementModel.transform.Find("Florence_BodyFace").GetComponent<Renderer>();
            var whole = new MaterialPropertyBlock();
            face.GetPropertyBlock(whole);
            Assert.True(whole.HasVector("_GflFaceForward"));
            Assert.Equal(whole.GetVector("_GflFaceForward"), Slot(body.replacementModel, 0).GetVector("_GflFaceForward"));
            Assert.Equal(whole.GetVector("_GflFaceForward"), Slot(body.replacementModel, 1).GetVector("_GflFaceForward"));

            a.isInsideFactory = true;
            EngineHost.RunFrame();
            foreach (var model in models) Indoors(model);

            // The owner dies in the factory, then the spectator leaves it: the corpse keeps the place of death.
            a.KillPlayer(Vector3.zero);
            a.isInsideFactory = false;
            EngineHost.RunFrames(2);
            Indoors(Corpse(a));
            // B carries the body outside, then into the ship.
            var item = a.deadBody.grabBodyObject;
            item.isHeld = true; item.playerHeldBy = b;
            EngineHost.RunFrame();
            Outdoors(Corpse(a));
            b.isInHangarShipRoom = true;
            EngineHost.RunFrame();
            Indoors(Corpse(a));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void CorpseContextRules()
        {
            FlorenceLightingContext factory = new(true, false), ship = new(false, true), outside = default;
            var corpse = new FlorenceCorpseLightingContext(factory);
            // Before any holder the loose item's place is ignored; a body in the ship reads as ship.
            Assert.Equal(factory, corpse.Observe(false, false, outside, true, outside));
            Assert.Equal(ship, corpse.Observe(true, false, outside, true, outside));
            Assert.Equal(outside, corpse.Observe(false, true, outside, true, factory));
            // Once carried, a dropped body follows where it lies, and keeps that when it has no item.
            Assert.Equal(factory, corpse.Observe(false, false, outside, true, factory));
            Assert.Equal(factory, corpse.Observe(false, false, outside, false, outside));
            Assert.Equal(ship, corpse.Observe(true, true, outside, true, factory));

            var (a, b) = Round();
            // Another client's body appears through SpawnDeadBody alone; its place of death is kept too.
            a.isInsideFactory = b.isInsideFactory = true;
            a.KillPlayer(Vector3.zero);
            b.isPlayerDead = true;
            b.SpawnDeadBody(1, Vector3.zero, 0, b);
            a.isInsideFactory = b.isInsideFactory = false;
            EngineHost.RunFrames(2);
            Indoors(Corpse(a));
            Indoors(Corpse(b));
            // A revive forgets the stored deaths: a later body of the owner that no KillPlayer announced reads where it is.
            StartOfRound.Instance.ReviveDeadPlayers();
            EngineHost.RunFrame();
            a.SpawnDeadBody(0, Vector3.zero, 0, a);
            EngineHost.RunFrames(2);
            Outdoors(Corpse(a));
            // A live model whose player is handed to another client reads the default place.
            b.isInsideFactory = true;
            EngineHost.RunFrame();
            Indoors(Body(b).replacementModel);
            b.OwnerClientId = 5;
            EngineHost.RunFrame();
            Outdoors(Body(b).replacementModel);
        }

        [Fact]
        public void IndoorsInkGoesBlackKeepingAlphaAndSlotsKeepTheirOwnAndFrameValues()
        {
            EngineHost.Reset();
            Material Mat(string n, Action<Material> set) { var m = new Material(Shader.Find("Standard")) { name = n }; set(m); return m; }
            var go = new GameObject("Lit");
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterials = new[] {
                Mat("Skin", m => { m.SetFloat(Floor, 0); m.SetColor(Ink, InkColor); }),
                Mat("Hair", m => m.SetFloat(ZFloor, 0)),
                Mat("Plain", m => m.SetFloat("_Other", 1)) };
            var whole = new MaterialPropertyBlock();
            whole.SetVector("_ZZZFaceCenter", new Vector4(1, 2, 3, 0));
            whole.SetFloat("_ZZZFaceHalfWidth", .3f);
            whole.SetFloat("_Unrelated", 9);
            renderer.SetPropertyBlock(whole);
            var own = new MaterialPropertyBlock();
            own.SetFloat("_FlorencePinkGlow", .7f);
            renderer.SetPropertyBlock(own, 0);
            var lighting = go.AddComponent<FlorenceAdaptiveLighting>();
            Assert.Equal((2, 1), (lighting.FloorSlots, lighting.InkSlots));
            MaterialPropertyBlock Block(int slot) { var b = new MaterialPropertyBlock(); renderer.GetPropertyBlock(b, slot); return b; }

            foreach (var indoors in new FlorenceLightingContext[] { new(true, false), new(false, true) })
            {
                lighting.Apply(indoors);
                Assert.Equal(new Vector4(0, 0, 0, .5f), Block(0).GetVector(Ink));
                Assert.Equal(0f, Block(0).GetFloat(Floor));
            }
            lighting.Apply(default);
            var skin = Block(0);
            Assert.Equal(V(InkColor), skin.GetVector(Ink));
            Assert.Equal(.075f, skin.GetFloat(Floor), 4);
            Assert.Equal(.7f, skin.GetFloat("_FlorencePinkGlow"), 4);
            // The face frame values of the whole renderer are carried into each lit slot, nothing else.
            Assert.Equal(new Vector4(1, 2, 3, 0), skin.GetVector("_ZZZFaceCenter"));
            Assert.Equal(.3f, skin.GetFloat("_ZZZFaceHalfWidth"), 4);
            Assert.False(skin.HasFloat("_Unrelated"));
            // A material with the ZZZ floor gets that name, not the GFL one; a slot with neither is left alone.
            var hair = Block(1);
            Assert.Equal(.075f, hair.GetFloat(ZFloor), 4);
            Assert.False(hair.HasFloat("_GflAmbientFloor") || hair.HasVector("_InkColor"));
            Assert.Equal(new Vector4(1, 2, 3, 0), hair.GetVector("_ZZZFaceCenter"));
            Assert.False(Block(2).HasVector("_ZZZFaceCenter"));
        }
    }
}
