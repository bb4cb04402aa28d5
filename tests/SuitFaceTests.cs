// The suit list, wearing a suit and the face, and the face budget, through the
// program's own joins, plus the rules they rest on.
using System.Linq;
using GameNetcodeStuff;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace FlorenceSuit.Tests
{
    public class SuitFaceTests
    {
        /// <summary>
        /// Builds one JSON node as text: the quoted name, then the optional body fragment spliced
        /// in as raw members, then a children array only when at least one child is given, so
        /// N("A") gives {"name":"A"}.
        /// </summary>
        static string N(string name, string body = null, params string[] children) =>
            "{\"name\":\"" + name + "\"" + (body == null ? "" : "," + body) +
            (children.Length == 0 ? "" : ",\"children\":[" + string.Join(",", children) + "]") + "}";

        /// <summary>
        /// Makes one suit entry; a null tint leaves it with no material, so tests can build suits
        /// that cannot serve as a template.
        /// </summary>
        static UnlockableItem Suit(string name, int type = 0, bool unlocked = true, float? tint = 0f) =>
            new UnlockableItem { unlockableName = name, unlockableType = type, alreadyUnlocked = unlocked, suitMaterial = tint is float t ? Tinted(t) : null };

        /// <summary>
        /// Gives each suit its own material with a readable _Tint value, so tests can check which
        /// suit's material settings were carried onto the added suits.
        /// </summary>
        static Material Tinted(float tint)
        {
            var material = new Material(Shader.Find("Standard"));
            material.SetFloat("_Tint", tint);
            return material;
        }

        /// <summary>
        /// Reads the suit names in list order, for comparing against whole expected lists.
        /// </summary>
        static string[] Names(StartOfRound round) => round.unlockablesList.unlockables.Select(s => s.unlockableName).ToArray();

        [Fact]
        public void RoundStartFillsThe753EntryThenAppendsAndASecondRoundAddsNone()
        {
            // Every test starts from a fresh host, so log lines and exceptions from earlier tests
            // cannot satisfy these asserts.
            Host.Start();
            var player = Host.Player("A", 0, Vector3.zero);
            var round = Host.Round(player);
            var list = round.unlockablesList.unlockables;
            // The tint is changed after the round is built but before the first frame runs, so a
            // tint of 3 on the new suits shows their materials were taken from the template at
            // that frame.
            list[0].suitMaterial.SetFloat("_Tint", 3f);
            // The type-753 entry at index 1 is expected to be renamed in place to "Florence"
            // rather than kept, while the two missing variants are appended after "Green suit".
            list.Add(Suit("More_Suits leftover", 753));
            list.Add(Suit("Green suit"));
            EngineHost.RunFrame();
            Assert.Equal(new[] { "Orange suit", "Florence", "Green suit", "Florence Marvelous RalnoVio", "Florence Alluring Larkspur" }, Names(round));
            Assert.True(Host.Logged("added 3 missing variants"));
            var template = list[0];
            var added = new[] { list[1], list[3], list[4] };
            foreach (var suit in added)
            {
                Assert.Equal(0, suit.unlockableType);
                Assert.True(suit.alreadyUnlocked && suit.hasBeenUnlockedByPlayer);
                // Each added suit must hold its own material, never the template's instance, and
                // the three materials must also differ from one another, as the Distinct count
                // below checks.
                Assert.NotSame(template.suitMaterial, suit.suitMaterial);
                Assert.Equal(suit.unlockableName + " suit material", suit.suitMaterial.name);
                Assert.Equal(3f, suit.suitMaterial.GetFloat("_Tint"));
                var texture = Assert.IsType<Texture2D>(suit.suitMaterial.mainTexture);
                Assert.Equal((2, 2), (texture.width, texture.height));
            }
            Assert.Equal(3, added.Select(s => s.suitMaterial).Distinct().Count());
            // The 2x2 textures go only onto the copies; the template's own material keeps a null
            // main texture.
            Assert.Null(template.suitMaterial.mainTexture);

            // The game keeps its suit list; the next round's Start meets the suits already there.
            var next = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            // Sharing the same list object stands for the game keeping its suits across rounds;
            // the second Start must find all three variants present and add nothing.
            next.unlockablesList = round.unlockablesList;
            next.allPlayerScripts = new[] { player };
            EngineHost.RunFrame();
            Assert.Equal(5, list.Count);
            // Same instance at index 1 shows the existing entry was left alone, not replaced by an
            // equal new one.
            Assert.Same(added[0], list[1]);
            Assert.True(Host.Logged("added 0 missing variants"));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void WithoutAUsableTemplateTheErrorIsLoggedAndTheRoundStillStarts()
        {
            Host.Start();
            var player = Host.Player("A", 0, Vector3.zero);
            // Suit id 7 is out of range for the three-entry list below, so resetting it to 0 shows
            // the game's own Start still ran after the suit step failed.
            player.currentSuitID = 7;
            var round = Host.Round(player);
            // Cleared so that finding the local player again can be checked after the failed suit
            // step.
            round.localPlayerController = null;
            var list = round.unlockablesList.unlockables;
            list.Clear();
            // None of the three can be the template: one is locked, one has no material, one is
            // type 753.
            list.AddRange(new[] { Suit("Locked", unlocked: false), Suit("Bare", tint: null), Suit("Leftover", 753) });
            EngineHost.RunFrame();
            Assert.True(Host.Logged("Could not add suits to the game list"));
            // On failure nothing is renamed or added, and the type-753 entry keeps its name.
            Assert.Equal(new[] { "Locked", "Bare", "Leftover" }, Names(round));
            // The game's own Start still ran: local player found, out-of-range suit id reset.
            Assert.Same(player, round.localPlayerController);
            Assert.Equal(0, player.currentSuitID);
        }

        [Fact]
        public void TemplateIsFirstUnlockedNon753SuitWithMaterialAnd753EntriesFillInOrder()
        {
            // Trace of the template choice: "Bare" has no material, "Locked" is not unlocked,
            // "Leftover A" is type 753, so "Green" (tint 3) is picked; the two type-753 entries
            // then take the first two variant names in order and the third variant is appended.
            var list = new[] { Suit("Bare", tint: null), Suit("Locked", unlocked: false, tint: 1f), Suit("Leftover A", 753, tint: 2f), Suit("Green", tint: 3f), Suit("Leftover B", 753, tint: 4f) }.ToList();
            Assert.Equal(3, FlorenceSuitAvailability.Ensure(list));
            Assert.Equal(new[] { "Bare", "Locked", "Florence", "Green", "Florence Marvelous RalnoVio", "Florence Alluring Larkspur" }, list.Select(s => s.unlockableName));
            // Indexes 2, 4 and 5 are the two renamed entries and the appended one; all carry
            // Green's tint of 3 and type 0.
            foreach (var i in new[] { 2, 4, 5 })
            {
                Assert.Equal(3f, list[i].suitMaterial.GetFloat("_Tint"));
                Assert.Equal(0, list[i].unlockableType);
            }
            // Green's material still has its shader's name, so only the copies are renamed.
            Assert.Equal("Standard", list[3].suitMaterial.name);
            // A second call on the finished list returns 0 and leaves six entries.
            Assert.Equal(0, FlorenceSuitAvailability.Ensure(list));
            Assert.Equal(6, list.Count);
            // Names match without case.
            var other = new[] { Suit("Green"), Suit("FLORENCE alluring larkspur") }.ToList();
            // "FLORENCE alluring larkspur" counts as present, so only the other two variants are
            // added: 2 entries become 4.
            Assert.Equal(2, FlorenceSuitAvailability.Ensure(other));
            Assert.Equal(4, other.Count);
        }

        /// <summary>
        /// Builds the physics profile JSON: one outfit per id, each with a single chain whose root
        /// is the id followed by "Chain", so each outfit's chain can be told apart.
        /// </summary>
        static string Profiles(params string[] ids) =>
            "{\"outfits\":[" + string.Join(",", ids.Select(id => "{\"id\":\"" + id + "\",\"chains\":[{\"root\":\"" + id + "Chain\",\"spring\":0.5}]}")) + "]}";

        [Fact]
        public void WearingASuitBuildsTheBodyWithEveryScriptAndProfileAndChangingSuitRemovesIt()
        {
            Host.Start(Host.Bundle("Florence_RalnoVio", N("Florence_RalnoVio", null, N("Marker")), Profiles("Default", "RalnoVio", "AlluringLarkspur")));
            // Three players at different positions, so each model must be placed at its own
            // player's position.
            var players = new[] { Host.Player("A", 0, Vector3.zero), Host.Player("B", 1, new Vector3(3, 0, 1)), Host.Player("C", 2, Vector3.right * -3) };
            Host.Round(players);
            EngineHost.RunFrame();
            var suits = new[] { ("Florence", typeof(DefaultSuit), "Default"), ("Florence Marvelous RalnoVio", typeof(MarvelousRalnoVioSuit), "RalnoVio"), ("Florence Alluring Larkspur", typeof(AlluringLarkspurSuit), "AlluringLarkspur") };
            for (var i = 0; i < 3; i++) Host.Wear(players[i], suits[i].Item1);
            // Components every suit's model must carry; the pelvis corrective is checked apart
            // because only the non-default suits get it.
            var always = new[] { typeof(GarneNexLod), typeof(NaturalEyeSockets), typeof(FlorenceNativePhysicsData), typeof(FlorenceHeadTracking), typeof(FlorenceFace), typeof(FlorenceNativeMotion), typeof(FlorenceSecondaryMotion), typeof(FlorenceChestCorrectives), typeof(FlorenceRigidAccessories), typeof(FlorenceRigidBadge), typeof(FlorenceToonFrame), typeof(FlorenceInkOutline) };
            for (var i = 0; i < 3; i++)
            {
                Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(players[i], out var body));
                Assert.IsType(suits[i].Item2, body);
                Assert.Same(players[i], body.controller);
                Assert.NotNull(body.viewState);
                var model = body.replacementModel;
                Assert.Equal("Florence_" + suits[i].Item3 + "(Clone)", model.name);
                Assert.Equal(players[i].transform.position, model.transform.position);
                foreach (var type in always) Assert.True(model.GetComponent(type), type.Name + " on " + suits[i].Item1);
                // Player 0 wears the default suit, so the pelvis corrective is expected exactly
                // when i is not 0.
                Assert.Equal(i != 0, (bool)model.GetComponent<FlorencePelvisCorrective>());
                Assert.Same(players[i], model.GetComponent<GarneNexLod>().Player);
                Assert.Same(players[i], model.GetComponent<FlorenceHeadTracking>().Player);
                Assert.Same(players[i], model.GetComponent<FlorenceFace>().Player);
                // The physics data must hold only the chain from the profile whose id matches the
                // suit, which shows each suit reads its own profile.
                Assert.Equal(suits[i].Item3 + "Chain", model.GetComponent<FlorenceNativePhysicsData>().chains.Single().root);
            }
            ModelReplacementAPI.GetPlayerModelReplacement(players[1], out var ralnoVio);
            var ralnoVioModel = ralnoVio.replacementModel;
            // The Marker child shows the RalnoVio model was built from the bundle's
            // Florence_RalnoVio node.
            Assert.NotNull(ralnoVioModel.transform.Find("Marker"));

            // Changing to a plain suit must remove the replacement and destroy the model, while
            // another player's replacement stays.
            Host.Wear(players[1], "Orange suit");
            Assert.False(ModelReplacementAPI.GetPlayerModelReplacement(players[1], out _));
            // Unity's bool test on a destroyed object gives false, so this checks the model was
            // destroyed.
            Assert.False(ralnoVioModel);
            Assert.True(ModelReplacementAPI.GetPlayerModelReplacement(players[0], out _));
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void AnOutfitWithoutAPhysicsProfileFailsLoudly()
        {
            // The profiles cover Default and RalnoVio only, so wearing Alluring Larkspur must
            // throw.
            Host.Start(Host.Bundle("Florence_Default", N("Florence_Default"), Profiles("Default", "RalnoVio")));
            var player = Host.Player("A", 0, Vector3.zero);
            Host.Round(player);
            EngineHost.RunFrame();
            Host.Wear(player, "Florence Alluring Larkspur");
            Assert.Contains(EngineHost.Exceptions, e => e.Message == "Missing Florence native physics profile: AlluringLarkspur");
            ModelReplacementAPI.GetPlayerModelReplacement(player, out var body);
            // The body still exists but has no face, so model setup stops at the missing profile,
            // before the face is added.
            Assert.False(body.replacementModel.GetComponent<FlorenceFace>());
        }

        /// <summary>
        /// The blend shape names the face mesh offers; W looks each one up by name, so their order
        /// here does not matter.
        /// </summary>
        static readonly string[] Shapes = { "speech_open", "speech_round", "mouth_smile", "eyes_look_up", "eyes_look_down", "eyes_look_left", "eyes_look_right", "blink", "mouth_teeth_smile", "mouth_happy", "eyes_serious", "eyes_lower_lid_up" };

        static string FaceModel()
        {
            var head = "Armature/Neck/Head";
            // Humanoid map for the neck, head and eyes, which the head tracking and eye look tests
            // rely on.
            var animator = "{\"type\":\"UnityEngine.Animator\",\"human\":{\"Neck\":\"Armature/Neck\",\"Head\":\"" + head + "\",\"LeftEye\":\"" + head + "/Eye_L\",\"RightEye\":\"" + head + "/Eye_R\"}}";
            // Three material slots: skin, iris with the eye mode and pink glow floats, and right
            // eye, so the pink test can check each slot's property block apart.
            var renderer = "{\"type\":\"UnityEngine.SkinnedMeshRenderer\",\"sharedMesh\":{\"name\":\"FaceMesh\",\"vertices\":[[0,1.5,0]],\"blendShapes\":[\"" + string.Join("\",\"", Shapes) + "\"]}," +
                "\"sharedMaterials\":[{\"name\":\"M_Skin\"},{\"name\":\"M_Iris\",\"floats\":{\"_FlorenceEyeMode\":1,\"_FlorencePinkGlow\":0}},{\"name\":\"M_Eyes_R\"}]}";
            return N("Florence_Default", "\"components\":[" + animator + "]",
                N("Armature", "\"position\":[0,1.4,0]", N("Neck", null, N("Head", "\"position\":[0,0.2,0]", N("Eye_L", "\"position\":[-0.03,0.05,0.08]"), N("Eye_R", "\"position\":[0.03,0.05,0.08]")))),
                N("Face", "\"components\":[" + renderer + "]"));
        }

        /// <summary>
        /// A listening host keeps the expression flags (without one the plugin clears them every
        /// frame); local player A 60 degrees to the right of B, who wears the face.
        /// </summary>
        static (PlayerControllerB a, PlayerControllerB b, SkinnedMeshRenderer face) FaceScene()
        {
            Host.Start(Host.Bundle("Florence_Default", FaceModel()));
            // A fixed random seed makes the blink timing repeatable from run to run.
            UnityEngine.Random.InitState(7);
            Assert.True(new GameObject("Network").AddComponent<NetworkManager>().StartHost());
            var a = Host.Player("A", 0, new Vector3(3.4641f, 0, 2));
            var b = Host.Player("B", 1, Vector3.zero);
            // B's voice state is set directly here; the face test later clears it to check the
            // lookup through the voice chat module.
            b.voicePlayerState = new VoicePlayerState();
            Host.Round(a, b);
            EngineHost.RunFrame();
            Host.Wear(b, "Florence");
            ModelReplacementAPI.GetPlayerModelReplacement(b, out var body);
            return (a, b, body.replacementModel.transform.Find("Face").GetComponent<SkinnedMeshRenderer>());
        }

        /// <summary>
        /// Looks up the shape index by name each call, so a missing name would give an index the
        /// renderer rejects.
        /// </summary>
        static float W(SkinnedMeshRenderer face, string shape) => face.GetBlendShapeWeight(face.sharedMesh.GetBlendShapeIndex(shape));
        /// <summary>
        /// Mouth openness is the sum of both speech shapes, since the mix between round and open
        /// shifts with how wide the mouth is.
        /// </summary>
        static float Mouth(SkinnedMeshRenderer face) => W(face, "speech_open") + W(face, "speech_round");
        /// <summary>
        /// Reads one material slot's property block, so per-slot values set on the renderer can be
        /// checked.
        /// </summary>
        static MaterialPropertyBlock Slot(SkinnedMeshRenderer face, int slot)
        {
            var block = new MaterialPropertyBlock();
            face.GetPropertyBlock(block, slot);
            return block;
        }

        [Fact]
        public void FaceFollowsVoiceSmilePinkBlinksAndAttention()
        {
            var (a, b, face) = FaceScene();
            b.voicePlayerState.IsSpeaking = true;
            b.voicePlayerState.Amplitude = 0.02f;
            // Thirty frames let the mouth settle on its target before it is measured.
            EngineHost.RunFrames(30);
            // Amplitude x gain 18 = 0.36 open; a small opening is mostly the round shape.
            Assert.Equal(0.36f * 85, Mouth(face), 0.5f);
            Assert.True(W(face, "speech_round") > W(face, "speech_open"));
            // No other player is speaking yet, so the eyes stay centred.
            Assert.Equal(0f, W(face, "eyes_look_right") + W(face, "eyes_look_left"));

            // Voice found through the voice chat module by name; the configured gain counts.
            b.voicePlayerState = null;
            b.voicePlayerName = "B";
            var voice = StartOfRound.Instance.voiceChatModule.Players["B"] = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.05f };
            // With the gain set to 10, 0.05 x 10 = 0.5, so the mouth settles at 42.5.
            Plugin.VoiceGain.Value = 10f;
            EngineHost.RunFrames(80);
            Assert.Equal(0.5f * 85, Mouth(face), 0.5f);

            voice.IsSpeaking = false;
            Plugin.Smiles[b.OwnerClientId] = true;
            EngineHost.RunFrames(60);
            Assert.Equal(0f, Mouth(face), 0.2f);
            // Once speech stops, the smile flag drives mouth_smile to 70 and the mouth closes.
            Assert.Equal(70f, W(face, "mouth_smile"), 0.5f);

            // Pink while speaking: eyes and glow, but no grin over the talking mouth.
            voice.IsSpeaking = true;
            Plugin.PinkEffects[b.OwnerClientId] = true;
            EngineHost.RunFrames(3);
            // Eases in at 6 a second: 0.3 after three frames.
            Assert.Equal(0.3f, Slot(face, 1).GetFloat("_FlorencePinkGlow"), 1e-4f);
            // After three frames at 6 a second the pink amount is 0.3, and eyes_serious is 0.3 x
            // 35 = 10.5.
            Assert.Equal(10.5f, W(face, "eyes_serious"), 1e-3f);
            EngineHost.RunFrames(27);
            Assert.Equal(0.5f * 85, Mouth(face), 0.5f);
            // While speaking, both grins stay at 0 so they do not cover the talking mouth.
            Assert.Equal(0f, W(face, "mouth_teeth_smile"));
            Assert.Equal(0f, W(face, "mouth_smile"));
            Assert.Equal((35f, 20f), (W(face, "eyes_serious"), W(face, "eyes_lower_lid_up")));
            // Slot 0, the skin, gets neither the glow nor an emissive color; only slots 1 and 2
            // do.
            Assert.False(Slot(face, 0).HasFloat("_FlorencePinkGlow") || Slot(face, 0).HasVector("_EmissiveColor"));
            Assert.Equal(1f, Slot(face, 1).GetFloat("_FlorencePinkGlow"));
            Assert.Equal(new Color(2f, .16f, .8f, 2f), Slot(face, 2).GetColor("_EmissiveColor"));
            voice.IsSpeaking = false;
            EngineHost.RunFrames(60);
            // Once speech stops the held grin comes in: teeth smile 100, mouth_happy -20, mouth
            // closed.
            Assert.Equal((100f, -20f, 0f), (W(face, "mouth_teeth_smile"), W(face, "mouth_happy"), Mouth(face)));

            // A talks from B's right: the head turns its 50 degrees, the eyes take the rest.
            a.voicePlayerState = new VoicePlayerState { IsSpeaking = true, Amplitude = 0.1f };
            EngineHost.RunFrames(90);
            Assert.Equal(10f / 12 * 20, W(face, "eyes_look_right"), 1f);
            Assert.Equal(0f, W(face, "eyes_look_left") + W(face, "eyes_look_up") + W(face, "eyes_look_down"), 0.5f);

            var starts = new System.Collections.Generic.List<float>();
            var previous = W(face, "blink");
            var peak = 0f;
            // At 60 frames a second, 1500 frames is 25 seconds, enough for at least four blinks
            // with gaps of 2.5 to 6 seconds.
            for (var frame = 0; frame < 1500; frame++)
            {
                EngineHost.RunFrame();
                var blink = W(face, "blink");
                // A blink starts when the weight leaves zero; the gap bounds allow 0.02 seconds,
                // about one frame, either way.
                if (blink > 0 && previous == 0) starts.Add(Time.time);
                previous = blink;
                peak = Mathf.Max(peak, blink);
            }
            Assert.True(starts.Count >= 4, "blinks: " + starts.Count);
            foreach (var gap in starts.Zip(starts.Skip(1), (x, y) => y - x)) Assert.InRange(gap, 2.5f - 0.02f, 6f + 0.02f);
            // A peak above 95 shows blinks close nearly fully rather than only starting.
            Assert.True(peak > 95f);
            Assert.Empty(EngineHost.Exceptions);
        }

        [Fact]
        public void HiddenFaceRestsAndAFarFaceUpdatesAtTheReducedRateWithTheSkippedTime()
        {
            var (a, b, face) = FaceScene();
            Plugin.PinkEffects[b.OwnerClientId] = true;
            EngineHost.RunFrames(60);
            // The face is the model's only renderer: disabled, the model is hidden.
            foreach (var on in new[] { false, true })
            {
                face.enabled = on;
                // Hidden, the face rests at zero weights and glow; shown again, eyes_serious and
                // the glow are back at full, and only the grin restarts, at 0.3 x 100 = 30.
                EngineHost.RunFrames(3);
                // Shown again, the grin eases in anew: 0.3 after three frames.
                Assert.Equal(on ? (30f, 35f, 1f) : (0f, 0f, 0f), (System.MathF.Round(W(face, "mouth_teeth_smile")), W(face, "eyes_serious"), Slot(face, 1).GetFloat("_FlorencePinkGlow")));
            }
            Plugin.PinkEffects[b.OwnerClientId] = false;
            Plugin.Smiles[b.OwnerClientId] = true;
            EngineHost.RunFrames(60);
            Assert.Equal(70f, W(face, "mouth_smile"), 0.5f);

            // 40 m from the local player, beyond the 20 m default: 15 updates a second.
            a.transform.position = new Vector3(0, 0, -40);
            Plugin.Smiles[b.OwnerClientId] = false;
            var updates = 0;
            var last = W(face, "mouth_smile");
            for (var frame = 0; frame < 30; frame++)
            {
                EngineHost.RunFrame();
                if (W(face, "mouth_smile") != last) updates++;
                last = W(face, "mouth_smile");
            }
            Assert.InRange(updates, 6, 8);
            // Eased over the whole half second (70 e^-5), not only over the frames it ran.
            Assert.InRange(last, 0.2f, 1f);
        }

        [Fact]
        public void FaceBudgetSkipsHiddenModelsAndHandsOnSkippedTime()
        {
            Host.Start();
            var local = Host.Player("A", 0, Vector3.zero);
            Host.Round(local);
            var model = new GameObject("Model");
            var renderer = new GameObject("Body").AddComponent<MeshRenderer>();
            renderer.transform.SetParent(model.transform, false);
            // A budget used before GarneNexLod is added runs every call and leaves dt as it is.
            var budget = new GarneNexFaceBudget();
            var dt = 0.03f;
            Assert.True(budget.Begin(model.transform, ref dt, out var hidden) && !hidden && dt == 0.03f);

            // Model at 25 m from the local player at the origin, beyond 20 m, so the budget starts
            // skipping frames.
            GarneNexLod.Ensure(model, local);
            model.transform.position = new Vector3(0, 0, 25);
            dt = 0.03f;
            // A skipped frame reports false but not hidden; its 0.03 is kept toward the next
            // update.
            Assert.False(budget.Begin(model.transform, ref dt, out hidden) || hidden);
            // A renderer drawn only as a shadow leaves the model hidden; the skipped time is dropped.
            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            dt = 0.03f;
            // A shadow-only renderer counts as hidden: the call returns false and drops the time
            // kept so far.
            Assert.False(budget.Begin(model.transform, ref dt, out hidden));
            Assert.True(hidden);
            renderer.shadowCastingMode = ShadowCastingMode.On;
            var ran = new bool[3];
            for (var i = 0; i < 3; i++)
            {
                dt = 0.03f;
                ran[i] = budget.Begin(model.transform, ref dt, out hidden);
                Assert.False(hidden);
            }
            // The third call runs and gets 0.09, the three calls' time only; 0.12 would mean the
            // 0.03 from before the hidden call had been kept.
            Assert.Equal(new[] { false, false, true }, ran);
            Assert.Equal(0.09f, dt, 1e-5f);

            // At 15 m, inside the 20 m default, every call runs with its own dt.
            model.transform.position = new Vector3(0, 0, 15);
            dt = 0.01f;
            Assert.True(budget.Begin(model.transform, ref dt, out _) && dt == 0.01f);
        }

        [Fact]
        public void SpeechGrinIsHeldBackWhileSpeakingAndFor012SecondsAfter()
        {
            var grin = new FlorenceSpeechGrin();
            // Not speaking, the grin eases toward the target at 6 a second: 6 x 0.5/6 = 0.5.
            Assert.Equal(0.5f, grin.Update(false, 1f, 0.5f / 6, 1f), 1e-5f);
            // Speaking sets the grin straight to 0.
            Assert.Equal(0f, grin.Update(true, 2f, 0.01f, 1f));
            Assert.Equal(0f, grin.Update(false, 2.05f, 0.05f, 1f));
            // 0.115 seconds after speech ended at 2 is still within the 0.12 hold, so the grin
            // stays 0.
            Assert.Equal(0f, grin.Update(false, 2.115f, 0.065f, 1f));
            // Past the hold it eases again from 0: 6 x 0.01 = 0.06.
            Assert.Equal(0.06f, grin.Update(false, 2.125f, 0.01f, 1f), 1e-5f);
            // A target of 2 still gives 1, so the grin never goes above 1.
            Assert.Equal(1f, grin.Update(false, 3f, 1f, 2f));
            // With the target at 0 it falls at the same rate: 1 - 0.06 = 0.94.
            Assert.Equal(0.94f, grin.Update(false, 3.01f, 0.01f, 0f), 1e-5f);
            grin.Update(true, 4f, 0.01f, 1f);
            // Reset clears the hold, so 0.01 seconds after speaking the grin already rises to 0.06
            // instead of waiting 0.12 seconds.
            grin.Reset();
            Assert.Equal(0.06f, grin.Update(false, 4.01f, 0.01f, 1f), 1e-5f);
        }
    }
}
