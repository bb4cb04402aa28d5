// Adaptive lighting for models, view models and corpses, and masked enemies that mimic a
// Florence player, run from the start, plus the rules they rest on.
using System;
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FlorenceSuit
{
    // Probes in the plugin's namespace, the only one MaskedCloneIsolation touches.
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

        // Bundle JSON written with ' for ".
        static string Node(string name, string extra = "") => "{'name':'" + name + "'" + extra + "}";
        static string Comp(string type, string members = "") => ",'components':[{'type':'" + type + "'" + members + "}]";

        // A face with blink and gaze shapes, a floor+ink slot and a ZZZ-floor slot; eye bones, a gaze frame, a camera and an outfit-state probe.
        static string Model() => Host.Bundle("Florence_Default", Node("Florence_Default", ",'children':[" + string.Join(",",
            Node("Florence_BodyFace", Comp("UnityEngine.SkinnedMeshRenderer", ",'sharedMesh':{'name':'Face','vertices':[[0,0,0]],'blendShapes':['Body.blink','eyes_look_left','eyes_look_right','eyes_look_up','eyes_look_down']}" +
                ",'sharedMaterials':[{'name':'Skin','floats':{'_GflAmbientFloor':0},'colors':{'_InkColor':[0.2,0.4,0.6,0.5]}},{'name':'Hair','floats':{'_ZZZOutdoorAmbientFloor':0}}]")),
            Node("head.x", ",'position':[0,1.5,0],'children':[" + Node("Skn_L_Eye") + "," + Node("Skn_R_Eye") + "," + Node("FlorenceGazeFrame") + "]"),
            Node("Cam", Comp("UnityEngine.Camera")), Node("State", Comp("FlorenceSuit.ProbeOutfitState"))) + "]").Replace('\'', '"'));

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
            var whole = new MaterialPropertyBlock();
            body.replacementModel.GetComponentInChildren<Renderer>().GetPropertyBlock(whole);
            Assert.True(whole.HasVector("_GflFaceForward"));
            for (var i = 0; i < 2; i++) Assert.Equal(whole.GetVector("_GflFaceForward"), Slot(body.replacementModel, i).GetVector("_GflFaceForward"));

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
            Assert.False(Block(2).HasVector("_ZZZFaceCenter"));
        }

        [Fact]
        public void MaskedEnemyMimickingFlorenceShowsAnIsolatedCloneWithItsOwnFaceAndHidesBadgesWhileItLives()
        {
            var (a, b) = Round();
            // It copies the local player, whose own model is on the layer hidden from that player.
            var enemy = Enemy(a, new Vector3(0, 0, 10));
            enemy.targetPlayer = b;
            b.transform.position = new Vector3(-3, 0, 13);
            EngineHost.RunFrames(3);
            Assert.True(enemy.GetComponent<MaskedAppearanceRetry>());
            var clone = Masked(enemy);
            Assert.Equal("Florence_Default(Clone) (Masked)", clone.name);
            Assert.Equal(a, clone.GetComponent<MaskedModelFaceDriver>().SourcePlayer);
            Assert.False(clone.GetComponent<FlorenceFace>().enabled);
            var head = clone.GetComponent<FlorenceHeadTracking>();
            Assert.False(head.enabled || head.Player);
            Assert.False(clone.GetComponentInChildren<Camera>(true).enabled);
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
                Assert.True(r.enabled && r.gameObject.layer == 0 && r.shadowCastingMode == ShadowCastingMode.On);
            Assert.All(new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 }, r => Assert.False(r.enabled));
            Assert.Equal(enemy.transform.position, clone.transform.position);
            // Lighting follows the enemy, not the player it copies.
            Outdoors(clone);
            enemy.isOutside = false;
            EngineHost.RunFrame();
            Indoors(clone);
            Outdoors(Body(a).replacementModel);
            // Badges stay hidden even when the game shows them again.
            var sticker = Badge(enemy, "LevelSticker");
            Assert.False(sticker.enabled || Badge(enemy, "BetaBadge").enabled);
            sticker.enabled = true;
            EngineHost.RunFrame();
            Assert.False(sticker.enabled);
            // Eyes turn toward the enemy's target (to its left) and the clone blinks within a few seconds.
            var face = clone.transform.Find("Florence_BodyFace").GetComponent<SkinnedMeshRenderer>();
            float blink = 0;
            for (var i = 0; i < 330; i++) { EngineHost.RunFrame(); blink = Math.Max(blink, face.GetBlendShapeWeight(0)); }
            Assert.True(blink > 50);
            Assert.True(face.GetBlendShapeWeight(1) > 5 && face.GetBlendShapeWeight(2) == 0);
            // The badges come back when the clone goes.
            UnityEngine.Object.Destroy(enemy.GetComponent<MaskedReplacementBase>());
            EngineHost.RunFrame();
            Assert.False(clone);
            Assert.True(sticker.enabled && Badge(enemy, "BetaBadge").enabled);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void MaskedRetryWaitsForTheModelStopsWhenDeadFallsBackOnErrorAndLeavesOtherSuitsToTheLibrary()
        {
            var (a, b) = Round();
            StartOfRound.Instance.unlockablesList.unlockables.Add(new UnlockableItem { unlockableName = "i6 other suit" });
            ModelReplacementAPI.RegisterSuitModelReplacement("i6 other suit", typeof(OtherSuit));
            Host.Wear(a, "i6 other suit");
            var other = Enemy(a, Vector3.zero);
            // B's model is not built yet.
            var body = Body(b);
            var model = body.replacementModel;
            body.replacementModel = null;
            var waiting = Enemy(b, Vector3.right);
            var dead = Enemy(b, -Vector3.right, dead: true);
            EngineHost.RunFrames(30);
            Assert.Equal("OtherModel(Clone)(Clone)", Masked(other).name);
            Assert.Equal(0, LiveMaskedClones());
            Assert.False(dead.GetComponent<MaskedAppearanceRetry>().enabled);
            body.replacementModel = model;
            EngineHost.RunFrames(20);
            Assert.Null(Masked(waiting));
            EngineHost.RunFrames(45);
            Assert.EndsWith(" (Masked)", Masked(waiting).name);
            Assert.Null(Masked(dead));
            // An error while cloning removes the half-built clone and lets the library build its own.
            ProbeOutfitState.Fail = true;
            try
            {
                var broken = Enemy(b, Vector3.up);
                EngineHost.RunFrames(3);
                Assert.Equal("Florence_Default(Clone)(Clone)", Masked(broken).name);
                Assert.False(Masked(broken).GetComponent<MaskedModelFaceDriver>());
                Assert.Equal(1, LiveMaskedClones());
                Assert.True(Host.Logged("retaining MRAPI fallback"));
            }
            finally { ProbeOutfitState.Fail = false; }
        }

        [Fact]
        public void CloneIsolationTouchesOnlyOwnComponentsClearingPlayerLinksAndRebuildingOutfitState()
        {
            EngineHost.Reset();
            var player = new GameObject("P").AddComponent<PlayerControllerB>();
            var clone = new GameObject("Clone");
            var child = new GameObject("Inactive");
            child.transform.SetParent(clone.transform, false);
            child.SetActive(false);
            var state = clone.AddComponent<ProbeOutfitState>();
            state.Player = player;
            typeof(ProbeOutfitState).GetField("Fixed").SetValue(state, player);
            var head = child.AddComponent<FlorenceHeadTracking>();
            head.Player = player;
            var face = child.AddComponent<ProbeFace>();
            var lighting = clone.AddComponent<FlorenceAdaptiveLighting>();
            var foreign = clone.AddComponent<ForeignHolder>();
            foreign.Player = player;
            MaskedModelFaceDriver.DetachPlayerControllers(clone);
            Assert.False(state.Player || state.enabled || head.Player || head.enabled || face.enabled);
            Assert.Equal(player, state.Fixed);
            Assert.False(state.HasPlayerBinding || state.Corpse || state.AutomaticEars);
            Assert.Null(state.SourceState);
            Assert.Equal(1, state.Rebinds);
            Assert.True(lighting.enabled && foreign.enabled && foreign.Player == player);
        }

        [Fact]
        public void BadgesBelongToTheirLatestOwnerAndReturnToTheirFirstState()
        {
            EngineHost.Reset();
            var enemy = Enemy(null, Vector3.zero);
            var sticker = Badge(enemy, "LevelSticker");
            var beta = Badge(enemy, "BetaBadge");
            beta.enabled = false;
            GameObject first = new GameObject("first"), second = new GameObject("second");
            var one = MaskedVanillaBadges.Bind(enemy.gameObject, first);
            Assert.False(sticker.enabled);
            // A rebind takes the entry over without recording the badges as hidden.
            var two = MaskedVanillaBadges.Bind(enemy.gameObject, second);
            MaskedVanillaBadges.Release(one, first);
            Assert.False(sticker.enabled);
            MaskedVanillaBadges.Release(two, first);
            Assert.False(sticker.enabled);
            MaskedVanillaBadges.Release(two, second);
            Assert.True(sticker.enabled);
            Assert.False(beta.enabled);
            // Released for good: a later bind starts from the restored state.
            var three = MaskedVanillaBadges.Bind(enemy.gameObject, first);
            Assert.False(sticker.enabled);
            MaskedVanillaBadges.Release(three, first);
            Assert.True(sticker.enabled);
        }
    }
}
