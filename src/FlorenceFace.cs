/*
 * Loads the embedded Florence asset bundle, registers three suit model replacements and installs
 * the Harmony patches. It also runs a Netcode named message that shares each player's smile and
 * pink-eye toggles. Plugin.Update owns the network side: it re-registers the handler whenever the
 * NetworkManager changes, flips the local flags on key presses, and stores flags per client id in
 * the static Smiles and PinkEffects dictionaries. Each FlorenceFace, added to a replacement model
 * by FlorenceBody, reads those dictionaries and reflected voice amplitude in LateUpdate to drive
 * mouth, smile, gaze and blink blend shapes, with FlorenceExpression applying the grin and eye
 * glow. Clients send to the server, which relays to every client, and clients accept messages only
 * from the server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using Unity.Netcode;
using ModelReplacement;

namespace FlorenceSuit;

[BepInPlugin("local.florence.suits", "GFL2 Florence", "1.0.8")]
[BepInDependency("meow.ModelReplacementAPI")]
[BepInDependency("x753.More_Suits")]
public class Plugin : BaseUnityPlugin
{
    internal static AssetBundle Bundle;
    internal static BepInEx.Configuration.ConfigEntry<bool> Eyes, Mouth, Blink, HeadTracking;
    internal static BepInEx.Configuration.ConfigEntry<float> TalkingPlayersRange, EnemiesRange, ItemsRange, SpeechPauseHold, VoiceGain;
    internal static BepInEx.Configuration.ConfigEntry<Key> SmileKey, PinkKey;
    internal static BepInEx.Configuration.ConfigEntry<float> SmileStrength;
    /// <summary>
    /// Keyed by the owning client id, as FlorenceFace looks them up with Player.OwnerClientId; both
    /// are cleared whenever the session ends or the NetworkManager instance changes.
    /// </summary>
    internal static readonly Dictionary<ulong, bool> Smiles = new();
    internal static readonly Dictionary<ulong, bool> PinkEffects = new();
    /// <summary>
    /// The NetworkManager the handler is registered on; comparing it with the current singleton
    /// detects a new session.
    /// </summary>
    NetworkManager smileManager;
    float nextSmileBroadcast;
    bool smileOn, pinkOn;
    const string SmileMessage = "local.florence.suits/smile/v1";

    void Awake()
    {
        Eyes = Config.Bind("Face", "EyeTracking", true, "Eyes follow the nearby attention target.");
        HeadTracking = Config.Bind("Face", "HeadTracking", true, "Smoothly look toward nearby talking players, then visible enemies or items.");
        TalkingPlayersRange = Config.Bind("Attention", "TalkingPlayersRange", 8f,
            new BepInEx.Configuration.ConfigDescription("Maximum distance in metres for a talking player.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 30f)));
        EnemiesRange = Config.Bind("Attention", "EnemiesRange", 6f,
            new BepInEx.Configuration.ConfigDescription("Maximum distance in metres for a visible enemy.", new BepInEx.Configuration.AcceptableValueRange<float>(1f, 30f)));
        ItemsRange = Config.Bind("Attention", "ItemsRange", 3f,
            new BepInEx.Configuration.ConfigDescription("Maximum distance in metres for an unheld item.", new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 15f)));
        SpeechPauseHold = Config.Bind("Attention", "SpeechPauseHold", 1.2f,
            new BepInEx.Configuration.ConfigDescription("Seconds to retain a speaker through a pause.", new BepInEx.Configuration.AcceptableValueRange<float>(0f, 5f)));
        Mouth = Config.Bind("Face", "SpeechMouth", true, "Animate the mouth from transmitted voice amplitude.");
        Blink = Config.Bind("Face", "Blinking", true, "Periodically blink.");
        VoiceGain = Config.Bind("Face", "VoiceGain", 18f, "Mouth sensitivity; increase if movement is too small.");
        SmileKey = Config.Bind("Expression", "SmileToggleKey", Key.F8, "Toggle your Florence smile independently of speech.");
        PinkKey = Config.Bind("Expression", "PinkEyesGrinToggleKey", Key.F9, "Toggle glowing pink eyes and the toothy grin. Starts off.");
        SmileStrength = Config.Bind("Expression", "SmileStrength", 70f, "Smile expression strength, 0 to 100. Smiling starts off.");
        // Model loading runs as a coroutine because the bundle cache yields while loading.
        StartCoroutine(LoadModels());
    }

    System.Collections.IEnumerator LoadModels()
    {
        var stream = typeof(Plugin).Assembly
            .GetManifestResourceStream("FlorenceSuit.florencesuits");
        if (stream is null)
        {
            throw new InvalidOperationException("Missing embedded Florence model resource.");
        }
        var cache = new FlorenceBundleCache();
        // Waits for the cache to finish before Bundle is read; a folder under the BepInEx cache
        // path is passed to it.
        yield return cache.Load(stream,
            Path.Combine(Paths.CachePath, "GarneNex.FlorenceSuit"));
        Bundle = cache.Bundle;
        if (cache.UsedFallback && !string.IsNullOrEmpty(cache.Warning))
            Logger.LogWarning(cache.Warning);
        FlorenceAssets.SetLoadedBundle(Bundle, stream);
        if (!Bundle)
        {
            throw new Exception("Florence asset bundle is missing or incompatible.");
        }
        ModelReplacementAPI.RegisterSuitModelReplacement("Florence", typeof(DefaultSuit));
        ModelReplacementAPI.RegisterSuitModelReplacement("Florence Marvelous RalnoVio", typeof(MarvelousRalnoVioSuit));
        ModelReplacementAPI.RegisterSuitModelReplacement("Florence Alluring Larkspur", typeof(AlluringLarkspurSuit));
        // The instance is kept so OnDestroy can unpatch everything registered under this id.
        suitHarmony = new Harmony("local.florence.suits");
        MaskedAppearanceCompatibility.Install(suitHarmony);
        FlorenceSuitAvailability.Install(suitHarmony);
        FlorenceLightingControl.Install(suitHarmony);
        FlorenceFootAlignmentPatch.Install(suitHarmony);
        Logger.LogInfo("Registered all three Florence suits with hair/body physics and animated faces.");
    }

    Harmony suitHarmony;

    void OnDestroy()
    {
        // Null-conditional because LoadModels can throw before the Harmony instance is created.
        suitHarmony?.UnpatchSelf();
    }

    void Update()
    {
        var manager = NetworkManager.Singleton;
        // With no listening session, the handler is unregistered and every stored expression is
        // dropped, so flags from a previous session are not shown in the next one.
        if (!manager || !manager.IsListening)
        {
            if (smileManager) smileManager.CustomMessagingManager?.UnregisterNamedMessageHandler(SmileMessage);
            smileManager = null; Smiles.Clear(); PinkEffects.Clear(); smileOn = pinkOn = false;
            return;
        }
        // A new manager starts from empty state and needs its own handler registration.
        if (manager != smileManager)
        {
            smileManager = manager; Smiles.Clear(); PinkEffects.Clear();
            smileOn = pinkOn = false;
            manager.CustomMessagingManager.RegisterNamedMessageHandler(SmileMessage, ReceiveSmile);
        }
        var player = StartOfRound.Instance ? StartOfRound.Instance.localPlayerController : null;
        // Keys are read only while the local player is alive, controlled and outside the terminal,
        // so typing at the terminal does not toggle expressions.
        if (player && player.isPlayerControlled && !player.isPlayerDead && !player.inTerminalMenu &&
            Keyboard.current != null)
        {
            bool changed = false;
            if (SmileKey.Value != Key.None && Keyboard.current[SmileKey.Value].wasPressedThisFrame)
            { smileOn = !smileOn; changed = true; }
            if (PinkKey.Value != Key.None && Keyboard.current[PinkKey.Value].wasPressedThisFrame)
            { pinkOn = !pinkOn; changed = true; }
            if (changed)
            {
                // Writing the local entries directly lets the player's own face update without
                // waiting for a round trip through the server.
                Smiles[manager.LocalClientId] = smileOn;
                PinkEffects[manager.LocalClientId] = pinkOn;
                SendExpression(manager.LocalClientId, smileOn, pinkOn);
                // An immediate send pushes the periodic rebroadcast back by 3 seconds.
                nextSmileBroadcast = Time.unscaledTime + 3f;
            }
        }
        // Every 3 seconds the current state is resent while either flag is on, so peers that
        // missed the change still receive it; once both flags are off, the toggle message already
        // carried the off state.
        if (Time.unscaledTime >= nextSmileBroadcast)
        {
            nextSmileBroadcast = Time.unscaledTime + 3f;
            if (smileOn || pinkOn) SendExpression(manager.LocalClientId, smileOn, pinkOn);
        }
    }

    // payload: owner ulong, flags byte (1 smile, 2 pink), version byte
    void SendExpression(ulong owner, bool smile, bool pink)
    {
        if (!smileManager || !smileManager.IsListening) return;
        // 10 bytes hold an 8-byte ulong, the flags byte and the version byte. For example, smile
        // on with pink off gives flags 1, and both on gives 3.
        using var writer = new FastBufferWriter(10, Unity.Collections.Allocator.Temp);
        writer.WriteValueSafe(owner);
        byte flags = (byte)((smile ? 1 : 0) | (pink ? 2 : 0));
        writer.WriteValueSafe(flags);
        writer.WriteValueSafe((byte)2);
        // The server sends to every connected client except its own id. A client sends only to the
        // server, which relays the message.
        if (smileManager.IsServer)
        {
            var targets = smileManager.ConnectedClientsIds.Where(id => id != NetworkManager.ServerClientId).ToArray();
            // A server with no remote clients has nobody to send to.
            if (targets.Length == 0) return;
            smileManager.CustomMessagingManager.SendNamedMessage(SmileMessage, targets, writer, NetworkDelivery.ReliableSequenced);
        }
        else smileManager.CustomMessagingManager.SendNamedMessage(SmileMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
    }

    void ReceiveSmile(ulong sender, FastBufferReader reader)
    {
        // Drops payloads shorter than the 10-byte layout, and messages that arrive after the
        // session state was cleared.
        if (!reader.TryBeginRead(10) || !smileManager) return;
        reader.ReadValueSafe(out ulong owner);
        reader.ReadValueSafe(out byte flags);
        reader.ReadValueSafe(out byte version);
        // Flags above 3 would carry bits outside smile and pink, so such messages are rejected
        // with wrong versions.
        if (version != 2 || flags > 3) return;
        if (smileManager.IsServer)
        {
            // The server accepts a message only when its owner matches the sending client, so a
            // client can set only its own expression. It then records the flags and relays them to
            // every client, including the sender.
            if (sender == NetworkManager.ServerClientId || owner != sender) return;
            Smiles[owner] = (flags & 1) != 0; PinkEffects[owner] = (flags & 2) != 0;
            SendExpression(owner, (flags & 1) != 0, (flags & 2) != 0);
        }
        else if (sender == NetworkManager.ServerClientId)
        {
            Smiles[owner] = (flags & 1) != 0; PinkEffects[owner] = (flags & 2) != 0;
        }
    }
}

/// <summary>
/// Sets grin and pink-eye blend shapes and eye emission on a face renderer. amount drives the eye
/// shapes and glow, and grin drives the mouth; the one-value overload uses the same value for both.
/// </summary>
public static class FlorenceExpression
{
    public static void Apply(SkinnedMeshRenderer face, float amount) => Apply(face, amount, amount);
    public static void Apply(SkinnedMeshRenderer face, float amount, float grin)
    {
        amount = Mathf.Clamp01(amount); grin = Mathf.Clamp01(grin);
        Set(face, "mouth_teeth_smile", grin * 100f);
        // Negative weight on mouth_happy counteracts it as the grin grows. For example, grin 0.5
        // gives teeth smile 50 and mouth_happy -10.
        Set(face, "mouth_happy", grin * -20f);
        Set(face, "eyes_serious", amount * 35f);
        Set(face, "eyes_lower_lid_up", amount * 20f);
        var materials = face.sharedMaterials;
        var block = new MaterialPropertyBlock();
        // Eye slots are found by _FlorenceEyeMode above 0.5 or by "_Eyes_" in the material name.
        // Per-slot property blocks change only this renderer, never the shared materials.
        for (int i = 0; i < materials.Length; i++)
        {
            if (!materials[i]) continue;
            if ((materials[i].HasProperty("_FlorenceEyeMode") && materials[i].GetFloat("_FlorenceEyeMode") > 0.5f) ||
                materials[i].name.Contains("_Eyes_"))
            {
                // Reading the existing block first keeps other overrides on that slot; Clear lets
                // the same block be reused for the next slot.
                face.GetPropertyBlock(block, i);
                if (materials[i].HasProperty("_FlorencePinkGlow")) block.SetFloat(Glow, amount);
                else block.SetColor("_EmissiveColor", new Color(1.0f, 0.08f, 0.4f) * amount * 2f);
                face.SetPropertyBlock(block, i); block.Clear();
            }
        }
    }
    static readonly int Glow = Shader.PropertyToID("_FlorencePinkGlow");
    static void Set(SkinnedMeshRenderer face, string name, float amount)
    {
        // Looks up the exact blend shape name, unlike FlorenceFace.Key, which also accepts suffix
        // matches; a missing shape is skipped.
        var shape = face.sharedMesh.GetBlendShapeIndex(name);
        if (shape >= 0)
        {
            face.SetBlendShapeWeight(shape, amount);
        }
    }
}

/// <summary>
/// Base for the three suits: AssetName picks the prefab loaded from Plugin.Bundle, and
/// AddModelScripts attaches the face, motion and outline components to the replacement model.
/// </summary>
public abstract class FlorenceBody : BodyReplacementBase
{
    protected abstract string AssetName { get; }

    protected override GameObject LoadAssetsAndReturnModel()
    {
        return Plugin.Bundle.LoadAsset<GameObject>(AssetName);
    }

    protected override void AddModelScripts()
    {
        NaturalEyeSockets.Ensure(replacementModel);
        FlorenceNativePhysicsData.Ensure(replacementModel, AssetName);
        replacementModel.AddComponent<FlorenceHeadTracking>().Player = controller;
        // FlorenceFace finds FlorenceHeadTracking with GetComponent on the same object, so both
        // must stay on replacementModel.
        replacementModel.AddComponent<FlorenceFace>().Player = controller;
        replacementModel.AddComponent<FlorenceNativeMotion>();
        replacementModel.AddComponent<FlorenceToonFrame>();
        // Only the two non-default suits get the pelvis corrective.
        if (AssetName == "Florence_RalnoVio" || AssetName == "Florence_AlluringLarkspur") replacementModel.AddComponent<FlorencePelvisCorrective>();
        replacementModel.AddComponent<FlorenceInkOutline>();
    }
}

public class DefaultSuit : FlorenceBody
{
    protected override string AssetName
    {
        get
        {
            // Asset name inside the bundle; it is also passed to FlorenceNativePhysicsData.Ensure.
            return "Florence_Default";
        }
    }
}

public class AlluringLarkspurSuit : FlorenceBody
{
    protected override string AssetName
    {
        get
        {
            // Also compared by name in AddModelScripts to add the pelvis corrective.
            return "Florence_AlluringLarkspur";
        }
    }
}

public class MarvelousRalnoVioSuit : FlorenceBody
{
    protected override string AssetName
    {
        get
        {
            // Also compared by name in AddModelScripts to add the pelvis corrective.
            return "Florence_RalnoVio";
        }
    }
}

/// <summary>
/// Execution order 250 runs this LateUpdate after scripts at the default order 0, so these blend
/// shape weights are written after theirs.
/// </summary>
[DefaultExecutionOrder(250)]
public class FlorenceFace : MonoBehaviour
{
    const System.Reflection.BindingFlags Flags =
        System.Reflection.BindingFlags.Public |
        System.Reflection.BindingFlags.NonPublic |
        System.Reflection.BindingFlags.Instance;

    /// <summary>
    /// Reflection getter: it tries an instance field first, then a property of the same name. A
    /// field holding null also falls through to the property lookup, and a missing member yields
    /// null.
    /// </summary>
    internal static object Read(object o, string name)
    {
        if (o is null)
        {
            return null;
        }

        var type = o.GetType();
        var value = type.GetField(name, Flags)?.GetValue(o); if (value is not null) return value;
        var property = type.GetProperty(name, Flags); return property?.GetValue(o, null);
    }

    public GameNetcodeStuff.PlayerControllerB Player;
    SkinnedMeshRenderer face;
    Transform head;
    /// <summary>
    /// Blend shape indices resolved in Start; -1 means the shape is absent, and Weight skips it.
    /// </summary>
    int mouth = -1;
    int round = -1;
    int smile = -1;
    int up = -1;
    int down = -1;
    int left = -1;
    int right = -1;
    int blink = -1;
    /// <summary>
    /// Starting at -10 keeps blink time far past 0.18 s, so no blink plays before the first
    /// scheduled one.
    /// </summary>
    float blinkStarted = -10f;
    float openness;
    float x;
    float y;
    float nextBlink;
    float smileWeight;
    float pinkWeight;
    readonly FlorenceSpeechGrin speechGrin = new();
    object voice, comms;
    /// <summary>
    /// Voice lookup is retried at most once per second until it succeeds.
    /// </summary>
    float nextResolve;

    /// <summary>
    /// Returns the first shape whose name is exact or ends with "." or "_" plus the name; for
    /// example, both "Face.blink" and "eye_blink" match "blink".
    /// </summary>
    int Key(string name)
    {
        for (int i = 0; i < face.sharedMesh.blendShapeCount; i++)
        {
            var candidate = face.sharedMesh.GetBlendShapeName(i);
            if (candidate == name || candidate.EndsWith("." + name) ||
                candidate.EndsWith("_" + name))
            {
                return i;
            }
        }
        return -1;
    }

    void Start()
    {
        // Picks the first child renderer with blend shapes whose name marks it as a face.
        face = GetComponentsInChildren<SkinnedMeshRenderer>().FirstOrDefault(r => r.sharedMesh &&
            r.sharedMesh.blendShapeCount > 0 &&
            (r.name.StartsWith("Face") || r.name.Contains("_Face") || r.name.Contains("_BodyFace")));
        if (!face)
        {
            // Without a face renderer the component disables itself, and LateUpdate never runs.
            enabled = false;
            return;
        }
        head = GetComponent<Animator>()?.GetBoneTransform(HumanBodyBones.Head);
        // Falls back to known rig bone names when the Animator has no humanoid head bone.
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

    void OnDisable()
    {
        speechGrin.Reset();
        // Zeroes the mouth, smile and grin shapes so a disabled face does not stay frozen
        // mid-expression.
        if (face) { Weight(mouth, 0); Weight(round, 0); Weight(smile, 0); FlorenceExpression.Apply(face, 0f); }
    }

    void ResolveVoice()
    {
        // Uses the player's own voice state when present; otherwise it searches every loaded
        // assembly for the Dissonance comms type and asks it for the player by name.
        voice = Read(Player, "voicePlayerState");
        if (voice is not null)
        {
            return;
        }
        var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Dissonance.DissonanceComms", false)).FirstOrDefault(t => t is not null);
        if (type is null)
        {
            return;
        }
        // The comms object is found once and cached across retries.
        comms ??= FindObjectOfType(type); if (comms is null) return;
        var name = Read(Player, "voicePlayerName") as string;
        // The owning player is looked up under the comms' local player name instead.
        if (Player.IsOwner)
            name = Read(comms, "LocalPlayerName") as string;
        if (!string.IsNullOrEmpty(name))
        {
            voice = type.GetMethod("FindPlayer", new[] { typeof(string) })?.Invoke(comms, new object[] { name });
        }
    }

    void Weight(int key, float weight)
    {
        if (key >= 0)
        {
            face.SetBlendShapeWeight(key, Mathf.Clamp(weight, 0f, 100f));
        }
    }

    void LateUpdate()
    {
        if (!Player || !face)
        {
            return;
        }
        float target = 0f;
        bool speaking = false;
        if (Plugin.Mouth.Value && !Player.isPlayerDead)
        {
            if (Time.time >= nextResolve)
            {
                ResolveVoice();
                nextResolve = Time.time + 1f;
            }
            // IsSpeaking and Amplitude are read reflectively; any value that is not a bool or
            // float counts as silent.
            if (voice is not null &&
                Read(voice, "IsSpeaking") is bool amplitudeAvailable &&
                amplitudeAvailable)
            {
                speaking = true;
                if (Read(voice, "Amplitude") is float amplitude)
                {
                    // With the default gain of 18, an amplitude of 0.03 gives a target of 0.54,
                    // and 0.06 or more saturates at 1.
                    target = Mathf.Clamp01(amplitude * Plugin.VoiceGain.Value);
                }
            }
        }
        // Exponential smoothing that does not depend on frame rate, opening twice as fast as it
        // closes. At 60 fps, opening moves about 33% of the gap per frame.
        openness = Mathf.Lerp(openness, target, 1f - Mathf.Exp(-Time.deltaTime * (target > openness ? 24f : 12f)));
        // Openness at or below 0.15 gives only the round shape, and 0.75 or above only the open
        // shape; this local shadows the field, hence this.round below.
        float round = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.75f, openness));
        bool pink = Plugin.PinkEffects.TryGetValue(Player.OwnerClientId, out var p) && p && !Player.isPlayerDead;
        // The pink effect fades over about 0.17 s at 6 per second.
        pinkWeight = Mathf.MoveTowards(pinkWeight, pink ? 1f : 0f, Time.deltaTime * 6f);
        // The returned grin amount suppresses both speech shapes in proportion.
        float blocked = speechGrin.Update(speaking, Time.time, Time.deltaTime, pinkWeight);
        Weight(mouth, (1f - blocked) * openness * (1f - round) * 85f);
        Weight(this.round, (1f - blocked) * openness * round * 85f);
        bool smile = Plugin.Smiles.TryGetValue(Player.OwnerClientId, out var s) && s && !Player.isPlayerDead;
        smileWeight = Mathf.Lerp(smileWeight, smile ? Mathf.Clamp(Plugin.SmileStrength.Value, 0f, 100f) : 0f, 1f - Mathf.Exp(-Time.deltaTime * 10f));
        // Pink hides the smile, and an open mouth reduces it by up to 65%. For example, smile
        // weight 70 at full openness gives 24.5.
        Weight(this.smile, (1f - pinkWeight) * smileWeight * (1f - 0.65f * openness));
        FlorenceExpression.Apply(face, pinkWeight, blocked);

        float targetX = 0f, targetY = 0f;
        var motion = GetComponent<FlorenceHeadTracking>();
        // The eyes turn only toward an active attention target from head tracking; otherwise they
        // ease back to centre.
        if (Plugin.Eyes.Value && head && motion && motion.HasAttentionTarget && !Player.isPlayerDead)
        {
            var gaze = NaturalEyeMath.Target(motion.AttentionDirection, motion.LookForward, motion.LookUp);
            targetX = gaze.x; targetY = gaze.y;
        }
        var smoothed = NaturalEyeMath.Smooth(new Vector2(x, y), new Vector2(targetX, targetY), Time.deltaTime);
        x = smoothed.x; y = smoothed.y;
        // x of -12 gives left 20, y of -7 gives up 15 and y of 9 gives down 15; larger values are
        // clamped to 100 in Weight. For example, x of 6 gives right 10.
        Weight(left, Mathf.Max(0f, -x / 12f) * 20f);
        Weight(right, Mathf.Max(0f, x / 12f) * 20f);
        Weight(up, Mathf.Max(0f, -y / 7f) * 15f);
        Weight(down, Mathf.Max(0f, y / 9f) * 15f);

        // Blinks keep being scheduled even when blinking is off; only the weight below is gated.
        if (Time.time >= nextBlink)
        {
            blinkStarted = Time.time;
            nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6f);
        }
        var t = Time.time - blinkStarted;
        // A half-sine over 0.18 s peaks at 100 at 0.09 s and returns to 0.
        Weight(blink, Plugin.Blink.Value && t < .18f ? Mathf.Sin(t / .18f * Mathf.PI) * 100f : 0f);
    }
}
