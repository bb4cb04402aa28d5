/*
 * Swaps the player model for one of three Florence outfits, then drives the face and body from
 * game state each frame. The plugin loads an embedded asset bundle in a coroutine, registers the
 * suits and installs patches. Each frame it reads the smile and pink-grin hotkeys and shares them
 * over a named Netcode message. Received flags go into the static Smiles and PinkEffects
 * dictionaries, keyed by client id. FlorenceFace reads those dictionaries next to voice amplitude
 * and the head-tracking target, and writes blend-shape weights plus eye glow through
 * FlorenceExpression. FlorenceSecondaryMotion springs four body bones toward their animated rest
 * pose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using Unity.Netcode;
using UnityEngine;
using Key = UnityEngine.InputSystem.Key;
using UnityEngine.InputSystem;

namespace FlorenceSuit
{
    [DefaultExecutionOrder(300)]
    public class FlorenceSecondaryMotion : MonoBehaviour
    {
        /// <summary>
        /// Filled once by Initialize; a null array marks the component as not yet set up, so Step
        /// and OnDisable do nothing before then.
        /// </summary>
        Transform[] bones;
        /// <summary>
        /// rest holds each bone's animated local offset from its parent; positions and velocities
        /// are the simulated world-space state, index-aligned with bones.
        /// </summary>
        Vector3[] rest, positions, velocities;
        /// <summary>
        /// Greatest allowed distance between a simulated bone and its rest point, set to 1.2% of
        /// the model height.
        /// </summary>
        float limit;
        public float PeakDisplacement { get; private set; }
        void Start() => Initialize();
        /// <summary>
        /// Runs only once: later calls return early because bones is already set.
        /// </summary>
        public void Initialize()
        {
            if (bones is object) return;
            bones = GetComponentsInChildren<Transform>().Where(t => t.name == "DEF-breast.L" || t.name == "DEF-breast.R" || t.name == "DEF-ass.L" || t.name == "DEF-ass.R").ToArray();
            rest = bones.Select(t => t.localPosition).ToArray();
            positions = bones.Select(t => t.position).ToArray();
            velocities = new Vector3[bones.Length];
            var renderers = GetComponentsInChildren<SkinnedMeshRenderer>();
            // Height is the vertical span of all skinned renderer bounds, or 1.33 when there are
            // none. For example, a height of 1.6 gives a limit of about 0.019.
            var height = renderers.Length == 0 ? 1.33f : renderers.Max(r => r.bounds.max.y) - renderers.Min(r => r.bounds.min.y);
            limit = height * 0.012f;
        }
        void LateUpdate() => Step(Time.deltaTime);

        public void Step(float elapsed)
        {
            if (bones is null) return;
            // The time step is capped at 0.033 s, so a long frame hitch cannot inject a huge step;
            // a zero or negative step skips the frame.
            var dt = Mathf.Min(elapsed, 0.033f);
            if (dt <= 0f) return;
            for (var i = 0; i < bones.Length; i++)
            {
                var bone = bones[i];
                if (!bone || !bone.parent) continue;
                // Turns the rest offset into world space through the current parent, so the target
                // follows the animation.
                var target = bone.parent.TransformPoint(rest[i]);
                // A jump of more than 1.5 m, such as a teleport, snaps the bone to its target with
                // no velocity instead of swinging it across the gap.
                if (Vector3.Distance(target, positions[i]) > 1.5f)
                {
                    positions[i] = target;
                    velocities[i] = Vector3.zero;
                }

                var backward = bone.name.StartsWith("DEF-ass.");
                // Splits the frame into sub-steps of at most 0.008 s to keep the explicit
                // integration stable. For example, dt = 0.033 gives ceil(4.125) = 5 steps of
                // 0.0066 s.
                var steps = Mathf.Max(1, Mathf.CeilToInt(dt / 0.008f));
                var stepTime = dt / steps;
                for (var step = 0; step < steps; step++)
                {
                    // Damped spring with stiffness 144 and damping 14.88; 14.88 / (2·√144) ≈ 0.62
                    // is below 1, so the bone overshoots and settles.
                    var acceleration = (target - positions[i]) * 144f - 14.88f * velocities[i];
                    velocities[i] += acceleration * stepTime;
                    positions[i] += velocities[i] * stepTime;
                }
                // The clamp is written back into the simulated position as well, so a stored state
                // never drifts past the limit.
                var displacement = Vector3.ClampMagnitude(positions[i] - target, limit);
                positions[i] = target + displacement;
                // Bones whose names start with DEF-ass. show only 85% of the simulated offset.
                var visible = displacement * (backward ? 0.85f : 1f);
                // Only ever grows; nothing in the class resets it.
                PeakDisplacement = Mathf.Max(PeakDisplacement, visible.magnitude);
                bone.position = target + visible;
            }
        }
        /// <summary>
        /// Puts every live bone back at its rest offset so a disabled component leaves no offset
        /// behind.
        /// </summary>
        void OnDisable()
        {
            if (bones is null) return;
            for (var i = 0; i < bones.Length; i++)
                if (bones[i]) bones[i].localPosition = rest[i];
        }
    }

    /// <summary>
    /// Fades a grin in after speech stops and cuts it to zero while speaking, so the grin never
    /// fights the talking mouth.
    /// </summary>
    public sealed class FlorenceSpeechGrin
    {
        float holdUntil = float.NegativeInfinity;
        float grin;

        /// <summary>
        /// While speaking, grin is 0 and the hold runs 0.12 s past now. After the hold, grin moves
        /// toward effectWeight, clamped to 0..1, at 6 per second. For example, with weight 1 it
        /// reaches full 0.12 + 0.167 s after speech ends.
        /// </summary>
        public float Update(bool speaking, float now, float deltaTime, float effectWeight)
        {
            if (speaking)
            {
                holdUntil = now + .12f;
                grin = 0f;
            }
            else grin = Mathf.MoveTowards(grin, now < holdUntil ? 0f : Mathf.Clamp01(effectWeight), Mathf.Max(0f, deltaTime) * 6f);
            return grin;
        }

        public void Reset()
        {
            grin = 0f;
            holdUntil = float.NegativeInfinity;
        }
    }

    [BepInPlugin("local.florence.suits", "GFL2 Florence", "1.1.2")]
    [BepInDependency("meow.ModelReplacementAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("x753.More_Suits", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        internal static AssetBundle Bundle;
        /// <summary>
        /// Per-client expression flags, written by the local hotkeys and by received messages, and
        /// read by FlorenceFace through OwnerClientId.
        /// </summary>
        internal static readonly Dictionary<ulong, bool> Smiles = new Dictionary<ulong, bool>();
        internal static readonly Dictionary<ulong, bool> PinkEffects = new Dictionary<ulong, bool>();
        internal static ConfigEntry<bool> Eyes, Mouth, Blink, HeadTracking;
        internal static ConfigEntry<float> TalkingPlayersRange, EnemiesRange, ItemsRange, SpeechPauseHold, VoiceGain;
        internal static ConfigEntry<Key> SmileKey;
        internal static ConfigEntry<Key> PinkKey;
        internal static ConfigEntry<float> SmileStrength;
        NetworkManager smileManager;
        float nextSmileBroadcast;
        bool smileOn;
        bool pinkOn;
        /// <summary>
        /// Named-message channel shared by every client running this plugin.
        /// </summary>
        const string SmileMessage = "local.florence.suits/smile/v1";
        Harmony suitHarmony;

        void Awake()
        {
            // Called before any config is bound.
            GarneNexPerformance.Install(Config, Logger);
            Eyes = Config.Bind("Face", "EyeTracking", true, "Eyes follow the nearby attention target.");
            HeadTracking = Config.Bind("Face", "HeadTracking", true, "Smoothly look toward nearby talking players, then visible enemies or items.");
            TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f, new ConfigDescription("Maximum distance in metres for a talking player.", new AcceptableValueRange<float>(1f, 30f)));
            EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f, new ConfigDescription("Maximum distance in metres for a visible enemy.", new AcceptableValueRange<float>(1f, 30f)));
            ItemsRange = Config.Bind("Attention", "ItemsRange", 3f, new ConfigDescription("Maximum distance in metres for an unheld item.", new AcceptableValueRange<float>(.5f, 15f)));
            SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f, new ConfigDescription("Seconds to retain a speaker through a pause.", new AcceptableValueRange<float>(0f, 5f)));
            Mouth = Config.Bind("Face", "SpeechMouth", true, "Animate the mouth from transmitted voice amplitude.");
            Blink = Config.Bind("Face", "Blinking", true, "Periodically blink.");
            VoiceGain = Config.Bind("Face", "VoiceGain", 18f, "Mouth sensitivity; increase if movement is too small.");
            SmileKey = Config.Bind("Expression", "SmileToggleKey", Key.F8, "Toggle your Florence smile independently of speech.");
            PinkKey = Config.Bind("Expression", "PinkEyesGrinToggleKey", Key.F9, "Toggle glowing pink eyes and the toothy grin. Starts off.");
            SmileStrength = Config.Bind("Expression", "SmileStrength", 70f, "Smile expression strength, 0 to 100. Smiling starts off.");
            StartCoroutine(LoadModels());
        }

        IEnumerator LoadModels()
        {
            var bundleStream = typeof(Plugin).Assembly.GetManifestResourceStream(FlorenceAssets.ResourceName);
            if (bundleStream is null) throw new InvalidOperationException("Missing embedded Florence model resource.");
            var modelsCache = new FlorenceBundleCache();
            // Waits for the bundle cache to finish loading, using a folder under BepInEx's cache
            // path.
            yield return modelsCache.Load(bundleStream, System.IO.Path.Combine(BepInEx.Paths.CachePath, "GarneNex.FlorenceSuit"));
            Bundle = modelsCache.Bundle;
            if (modelsCache.UsedFallback && !string.IsNullOrEmpty(modelsCache.Warning)) Logger.LogWarning(modelsCache.Warning);
            // Receives the bundle and stream even when the bundle is null; the null check only
            // comes after this call.
            FlorenceAssets.SetLoadedBundle(Bundle, bundleStream);
            if (!Bundle) throw new Exception("Florence asset bundle is missing or incompatible.");
            // Suits are registered only after the bundle exists, because FlorenceBody loads its
            // model from Plugin.Bundle.
            ModelReplacementAPI.RegisterSuitModelReplacement("Florence", typeof(DefaultSuit));
            ModelReplacementAPI.RegisterSuitModelReplacement("Florence Marvelous RalnoVio", typeof(MarvelousRalnoVioSuit));
            ModelReplacementAPI.RegisterSuitModelReplacement("Florence Alluring Larkspur", typeof(AlluringLarkspurSuit));
            suitHarmony = new Harmony("local.florence.suits");
            MaskedAppearanceCompatibility.Install(suitHarmony);
            FlorenceSuitAvailability.Install(suitHarmony);
            FlorenceLightingControl.Install(suitHarmony);
            FlorenceFootAlignmentPatch.Install(suitHarmony);
            Logger.LogInfo("Registered all three Florence suits with hair/body physics and animated faces.");
        }

        void OnDestroy() => GarneNexPerformance.Shutdown();

        void Update()
        {
            var manager = NetworkManager.Singleton;
            // Without a listening network manager, the handler is unregistered and all flags and
            // toggles cleared, so no stale expressions survive leaving a session.
            if (!manager || !manager.IsListening)
            {
                if (smileManager) smileManager.CustomMessagingManager?.UnregisterNamedMessageHandler(SmileMessage);
                smileManager = null;
                Smiles.Clear();
                PinkEffects.Clear();
                smileOn = pinkOn = false;
                return;
            }
            // A new network manager means a new session: flags are reset and the message handler
            // is registered on it once.
            if (manager != smileManager)
            {
                smileManager = manager;
                Smiles.Clear();
                PinkEffects.Clear();
                smileOn = pinkOn = false;
                manager.CustomMessagingManager.RegisterNamedMessageHandler(SmileMessage, ReceiveSmile);
            }
            var player = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
            // Hotkeys are read only while the local player is alive, controlled, outside the
            // terminal and has a keyboard.
            if (player && player.isPlayerControlled && !player.isPlayerDead && !player.inTerminalMenu && Keyboard.current != null)
            {
                var changed = false;
                if (SmileKey.Value != Key.None && Keyboard.current[SmileKey.Value].wasPressedThisFrame)
                {
                    smileOn = !smileOn;
                    changed = true;
                }
                if (PinkKey.Value != Key.None && Keyboard.current[PinkKey.Value].wasPressedThisFrame)
                {
                    pinkOn = !pinkOn;
                    changed = true;
                }
                if (changed)
                {
                    // Local flags are stored directly, since the sender never receives its own
                    // message first.
                    Smiles[manager.LocalClientId] = smileOn;
                    PinkEffects[manager.LocalClientId] = pinkOn;
                    SendExpression(manager.LocalClientId, smileOn, pinkOn);
                    // A change is sent at once and delays the periodic resend by 3 s.
                    nextSmileBroadcast = Time.unscaledTime + 3f;
                }
            }
            // Every 3 s an active expression is sent again so that clients joining later still
            // learn it; the off state is sent only at the moment of change.
            if (Time.unscaledTime >= nextSmileBroadcast)
            {
                nextSmileBroadcast = Time.unscaledTime + 3f;
                if (smileOn || pinkOn) SendExpression(manager.LocalClientId, smileOn, pinkOn);
            }
        }

        void SendExpression(ulong owner, bool smile, bool pink)
        {
            if (!smileManager || !smileManager.IsListening) return;
            // Packet is 10 bytes: the 8-byte owner id, a flags byte where bit 1 is smile and bit 2
            // is pink, and a version byte of 2.
            using var writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp);
            writer.WriteValueSafe(owner);
            byte flags = (byte)((smile ? 1 : 0) | (pink ? 2 : 0));
            writer.WriteValueSafe(flags);
            writer.WriteValueSafe((byte)2);
            // The server relays to every connected client except itself; a client sends only to
            // the server.
            if (smileManager.IsServer)
            {
                var clients = smileManager.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
                if (clients.Length != 0) smileManager.CustomMessagingManager.SendNamedMessage(SmileMessage, clients, writer, NetworkDelivery.ReliableSequenced);
            }
            else smileManager.CustomMessagingManager.SendNamedMessage(SmileMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }

        void ReceiveSmile(ulong sender, FastBufferReader reader)
        {
            // Ignores short packets, wrong versions and flag values above 3.
            if (!reader.TryBeginRead(10) || !smileManager) return;
            reader.ReadValueSafe(out ulong owner);
            reader.ReadValueSafe(out byte flags);
            reader.ReadValueSafe(out byte version);
            if (version != 2 || flags > 3) return;
            if (smileManager.IsServer)
            {
                // The server accepts a client's flags only for that client's own id, stores them
                // and relays them to all clients. Clients accept only packets that come from the
                // server.
                if (sender == NetworkManager.ServerClientId || owner != sender) return;
                Smiles[owner] = (flags & 1) != 0;
                PinkEffects[owner] = (flags & 2) != 0;
                SendExpression(owner, (flags & 1) != 0, (flags & 2) != 0);
            }
            else if (sender == NetworkManager.ServerClientId) { Smiles[owner] = (flags & 1) != 0; PinkEffects[owner] = (flags & 2) != 0; }
        }
    }

    public static class FlorenceExpression
    {
        static readonly int Glow = Shader.PropertyToID("_FlorencePinkGlow");
        /// <summary>
        /// Caches materials and blend-shape indices per renderer, held weakly, so the lookups
        /// happen once per face.
        /// </summary>
        static readonly ConditionalWeakTable<SkinnedMeshRenderer, ExpressionCache> Caches = new ConditionalWeakTable<SkinnedMeshRenderer, ExpressionCache>();
        sealed class ExpressionCache
        {
            internal readonly Material[] Materials;
            internal readonly int[] Shapes;
            internal readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();
            internal ExpressionCache(SkinnedMeshRenderer face)
            {
                Materials = face.sharedMaterials;
                // Order matters: Apply uses indices 0–3 in this order, and a missing shape gives
                // -1, which Set skips.
                Shapes = new[] { face.sharedMesh.GetBlendShapeIndex("mouth_teeth_smile"), face.sharedMesh.GetBlendShapeIndex("mouth_happy"), face.sharedMesh.GetBlendShapeIndex("eyes_serious"), face.sharedMesh.GetBlendShapeIndex("eyes_lower_lid_up") };
            }
        }

        public static void Apply(SkinnedMeshRenderer face, float amount) => Apply(face, amount, amount);

        /// <summary>
        /// grin drives the toothy smile at 100 and mouth_happy at -20. amount drives the serious
        /// eyes at 35, the raised lower lid at 20 and the eye glow. Both are clamped to 0..1.
        /// </summary>
        public static void Apply(SkinnedMeshRenderer face, float amount, float grin)
        {
            amount = Mathf.Clamp01(amount);
            grin = Mathf.Clamp01(grin);
            var cache = Caches.GetValue(face, f => new ExpressionCache(f));
            Set(face, cache.Shapes[0], grin * 100f);
            Set(face, cache.Shapes[1], grin * -20f);
            Set(face, cache.Shapes[2], amount * 35f);
            Set(face, cache.Shapes[3], amount * 20f);
            var materials = cache.Materials;
            var block = cache.Block;
            for (var i = 0; i < materials.Length; i++)
                if (materials[i] && ((materials[i].HasProperty("_FlorenceEyeMode") && materials[i].GetFloat("_FlorenceEyeMode") > .5f) || materials[i].name.Contains("_Eyes_")))
                {
                    face.GetPropertyBlock(block, i);
                    if (materials[i].HasProperty("_FlorencePinkGlow")) block.SetFloat(Glow, amount);
                    else block.SetColor("_EmissiveColor", new Color(1f, .08f, .4f) * amount * 2f);
                    face.SetPropertyBlock(block, i);
                    // Clearing the shared block stops one slot's values from leaking into the next
                    // slot.
                    block.Clear();
                }
        }

        static void Set(SkinnedMeshRenderer face, int i, float amount)
        {
            // Writes only on change, which skips redundant renderer updates.
            if (i >= 0 && face.GetBlendShapeWeight(i) != amount) face.SetBlendShapeWeight(i, amount);
        }
    }

    public abstract class FlorenceBody : BodyReplacementBase
    {
        protected abstract string AssetName { get; }

        protected override GameObject LoadAssetsAndReturnModel()
        {
            return Plugin.Bundle.LoadAsset<GameObject>(AssetName);
        }

        protected override void AddModelScripts()
        {
            // Helper components are added in a fixed order; head tracking comes before the face,
            // and both get the controller so they can read player state.
            GarneNexLod.Ensure(replacementModel, controller);
            NaturalEyeSockets.Ensure(replacementModel);
            FlorenceNativePhysicsData.Ensure(replacementModel, AssetName);
            var head = replacementModel.AddComponent<FlorenceHeadTracking>(); head.Player = controller;
            var face = replacementModel.AddComponent<FlorenceFace>(); face.Player = controller;
            replacementModel.AddComponent<FlorenceNativeMotion>();
            replacementModel.AddComponent<FlorenceSecondaryMotion>();
            replacementModel.AddComponent<FlorenceChestCorrectives>();
            replacementModel.AddComponent<FlorenceRigidAccessories>();
            replacementModel.AddComponent<FlorenceRigidBadge>();
            FlorenceGarmentMotion.Attach(replacementModel);
            replacementModel.AddComponent<FlorenceToonFrame>();
            // The pelvis corrective is added only to the RalnoVio and Alluring Larkspur models.
            if (AssetName == "Florence_RalnoVio" || AssetName == "Florence_AlluringLarkspur") replacementModel.AddComponent<FlorencePelvisCorrective>();
            replacementModel.AddComponent<FlorenceInkOutline>();
        }
    }

    public class DefaultSuit : FlorenceBody { protected override string AssetName => "Florence_Default"; }
    public class AlluringLarkspurSuit : FlorenceBody { protected override string AssetName => "Florence_AlluringLarkspur"; }
    public class MarvelousRalnoVioSuit : FlorenceBody { protected override string AssetName => "Florence_RalnoVio"; }

    [DefaultExecutionOrder(250)]
    public class FlorenceFace : MonoBehaviour
    {
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static object Read(object o, string name) => FlorenceRuntimeMembers.Read(o, name);

        public PlayerControllerB Player;
        SkinnedMeshRenderer face;
        Transform head;
        FlorenceHeadTracking tracking;
        GarneNexFaceBudget faceBudget;
        /// <summary>
        /// Blend-shape indices, all -1 until Start finds them; Weight ignores -1, so a mesh lacking
        /// a shape still works.
        /// </summary>
        int mouth = -1, round = -1, smile = -1, up = -1, down = -1, left = -1, right = -1, blink = -1;
        float openness, x, y, nextBlink, blinkStarted = -10f;
        float nextVoiceSample, cachedVoiceLevel;
        bool cachedSpeaking;
        readonly FlorenceSpeechGrin speechGrin = new FlorenceSpeechGrin();
        float smileWeight;
        float pinkWeight;
        object voice, comms;
        float nextResolve;
        /// <summary>
        /// Matches a blend shape by its exact name or by a suffix after "." or "_", returning the
        /// first match or -1.
        /// </summary>
        int Key(string name)
        {
            for (var i = 0; i < face.sharedMesh.blendShapeCount; i++)
            {
                var n = face.sharedMesh.GetBlendShapeName(i);
                if (n == name || n.EndsWith("." + name) || n.EndsWith("_" + name)) return i;
            }
            return -1;
        }
        void Start()
        {
            // Picks the first skinned renderer that has blend shapes and a face-like name; with
            // none the component disables itself.
            face = GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.sharedMesh && r.sharedMesh.blendShapeCount > 0 && (r.name.StartsWith("Face") || r.name.Contains("_Face") || r.name.Contains("_BodyFace")));
            if (!face) { enabled = false; return; }
            tracking = GetComponent<FlorenceHeadTracking>();
            head = GetComponent<Animator>()?.GetBoneTransform(HumanBodyBones.Head);
            // Falls back to named spine bones when the Animator has no humanoid head.
            if (!head) head = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "spine.004" || t.name == "DEF-spine.006");
            mouth = Key("speech_open");
            round = Key("speech_round");
            smile = Key("mouth_smile");
            up = Key("eyes_look_up");
            down = Key("eyes_look_down");
            left = Key("eyes_look_left");
            right = Key("eyes_look_right");
            blink = Key("blink");
            nextBlink = Time.time + UnityEngine.Random.Range(2f, 5f);
        }

        /// <summary>
        /// Also called from LateUpdate when the face budget reports the model hidden, so mouth,
        /// smile and glow go back to rest.
        /// </summary>
        void OnDisable()
        {
            speechGrin.Reset();
            if (!face) return;
            Weight(mouth, 0);
            Weight(round, 0);
            Weight(smile, 0);
            FlorenceExpression.Apply(face, 0f);
        }

        /// <summary>
        /// Tries two reflected routes to the voice state first, then asks the voice chat module to
        /// find the player by name; any failure leaves voice null.
        /// </summary>
        void ResolveVoice()
        {
            voice = Read(Player, "voicePlayerState") ?? Read(Read(Player, "currentVoiceChatIngameSettings"), "_playerState");
            if (voice != null) return;
            comms = Read(StartOfRound.Instance, "voiceChatModule");
            if (comms == null) return;
            var name = Player.IsOwner ? Read(comms, "LocalPlayerName") as string : Read(Player, "voicePlayerName") as string;
            if (!string.IsNullOrEmpty(name)) try { voice = FlorenceRuntimeMembers.CallString(comms, "FindPlayer", name); } catch { voice = null; }
        }

        void Weight(int key, float weight) { if (key >= 0) face.SetBlendShapeWeight(key, Mathf.Clamp(weight, 0, 100)); }

        void LateUpdate()
        {
            if (!Player || !face) return;
            var dt = Time.deltaTime;
            // The budget may change dt and may skip the frame entirely.
            if (!faceBudget.Begin(this, ref dt, out var hidden))
            {
                if (hidden) OnDisable();
                return;
            }
            var target = 0f;
            var speaking = false;
            if (Plugin.Mouth.Value && !Player.isPlayerDead)
            {
                // Voice is sampled at 15 Hz on unscaled time and the result is reused in between,
                // keeping reflection off every frame.
                if (Time.unscaledTime >= nextVoiceSample)
                {
                    nextVoiceSample = Time.unscaledTime + 1f / 15f;
                    // A missing voice state is looked up again at most once a second.
                    if (Time.time >= nextResolve) { ResolveVoice(); nextResolve = Time.time + 1f; }
                    speaking = FlorenceRuntimeMembers.TryRead(voice, "IsSpeaking", out bool isSpeaking) & isSpeaking;
                    if (speaking && FlorenceRuntimeMembers.TryRead(voice, "Amplitude", out float amplitude) && !float.IsNaN(amplitude) && !float.IsInfinity(amplitude))
                        target = Mathf.Clamp01(amplitude * Plugin.VoiceGain.Value);
                    cachedSpeaking = speaking;
                    cachedVoiceLevel = target;
                }
                target = cachedVoiceLevel;
                speaking = cachedSpeaking;
            }
            // Frame-rate independent easing that opens at rate 24 and closes at 12. For example,
            // at dt = 1/60 opening covers 1 − e^-0.4 ≈ 33% of the gap per frame.
            openness = Mathf.Lerp(openness, target, 1 - Mathf.Exp(-dt * (target > openness ? 24 : 12)));
            // Small openings use the round shape and wide ones the open shape: 1 at or below 0.15,
            // 0 at or above 0.75. At openness 0.45, round01 = 0.5, so each shape gets 0.45 × 0.5 ×
            // 85 ≈ 19.
            var round01 = 1f - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.15f, .75f, openness));
            var pink = Plugin.PinkEffects.TryGetValue(Player.OwnerClientId, out var pinkOn) && pinkOn && !Player.isPlayerDead;
            pinkWeight = Mathf.MoveTowards(pinkWeight, pink ? 1f : 0f, dt * 6f);
            // Speech has priority over the player-controlled pink/toothy grin.
            var grin = speechGrin.Update(speaking, Time.time, dt, pinkWeight);
            Weight(mouth, (1f - grin) * openness * (1 - round01) * 85);
            Weight(round, (1f - grin) * openness * round01 * 85);
            var smiling = Plugin.Smiles.TryGetValue(Player.OwnerClientId, out var on) && on && !Player.isPlayerDead;
            // Eases toward the configured strength, clamped to 0..100, at rate 10. The applied
            // smile fades out as pinkWeight rises and loses up to 65% at full openness.
            smileWeight = Mathf.Lerp(smileWeight, smiling ? Mathf.Clamp(Plugin.SmileStrength.Value, 0f, 100f) : 0f, 1f - Mathf.Exp(-dt * 10f));
            Weight(smile, (1f - pinkWeight) * smileWeight * (1f - .65f * openness));
            FlorenceExpression.Apply(face, pinkWeight, grin);
            var targetX = 0f;
            var targetY = 0f;
            if (Plugin.Eyes.Value && head && tracking && tracking.HasAttentionTarget && !Player.isPlayerDead)
            {
                // Eye offsets come from the head-tracking attention direction in look space;
                // without a target they drift back to centre.
                var look = NaturalEyeMath.Target(tracking.AttentionDirection, tracking.LookForward, tracking.LookUp);
                targetX = look.x;
                targetY = look.y;
            }
            var eye = NaturalEyeMath.Smooth(new Vector2(x, y), new Vector2(targetX, targetY), dt);
            x = eye.x;
            y = eye.y;
            // Negative x looks left and negative y looks up. Each side uses its own divisor, and
            // Weight clamps the result at 100.
            Weight(left, Mathf.Max(0, -x / NaturalEyeMath.YawLimit) * NaturalEyeMath.MorphHorizontal);
            Weight(right, Mathf.Max(0, x / NaturalEyeMath.YawLimit) * NaturalEyeMath.MorphHorizontal);
            Weight(up, Mathf.Max(0, -y / NaturalEyeMath.UpLimit) * NaturalEyeMath.MorphVertical);
            Weight(down, Mathf.Max(0, y / NaturalEyeMath.DownLimit) * NaturalEyeMath.MorphVertical);
            // The blink timer keeps running when blinking is off in config; that setting only
            // zeroes the weight.
            if (Time.time >= nextBlink) { blinkStarted = Time.time; nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6f); }
            var age = Time.time - blinkStarted;
            // A blink is a half sine lasting 0.18 s, closing fully at 0.09 s, with the next one
            // 2.5–6 s later.
            Weight(blink, Plugin.Blink.Value && age < .18f ? Mathf.Sin(age / .18f * Mathf.PI) * 100 : 0);
        }
    }
}
