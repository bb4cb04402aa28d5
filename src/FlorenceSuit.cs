/*
 * Drives two shader inputs on the Florence models, an ambient floor value and an ink colour, from
 * where the wearer is. FlorenceLightingControl installs Harmony patches that attach
 * FlorenceAdaptiveLighting to the model, shadow, view model and ragdoll this plugin creates. Each
 * is bound to a reader of the player's factory and ship flags. Corpses instead start from a
 * context captured at death and then follow whoever carries the body. FlorenceAdaptiveLighting
 * finds the material slots exposing those properties and rewrites their per-slot property blocks
 * every LateUpdate, while FlorenceAssets loads and caches the embedded asset bundle.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.Rendering;

namespace FlorenceSuit
{
    [Serializable]
    public struct FlorenceLightingContext
    {
        public bool InsideFactory;
        public bool InsideShip;

        public FlorenceLightingContext(bool factory, bool ship)
        {
            InsideFactory = factory;
            InsideShip = ship;
        }
        /// <summary>
        /// Indoors is true when either flag is set. Floor is 0 indoors and 0.075 outdoors, so
        /// default(FlorenceLightingContext) reads as outdoors.
        /// </summary>
        public bool Indoors { get { return InsideFactory || InsideShip; } }
        public float Floor { get { return Indoors ? 0f : 0.075f; } }
    }

    /// <summary>
    /// Decides which location a ragdoll's lighting follows over its lifetime. The instance keeps
    /// state, so one is made per corpse.
    /// </summary>
    public sealed class FlorenceCorpseLightingContext
    {
        private FlorenceLightingContext context;
        private bool trackedItem;
        public FlorenceCorpseLightingContext(FlorenceLightingContext death)
        { context = death; }
        public FlorenceLightingContext Observe(bool bodyInShip, bool hasHolder,
            FlorenceLightingContext holder, bool hasItem, FlorenceLightingContext item)
        {
            // Once anyone has carried the body, later frames follow the grab item's own location
            // after it is dropped; before that, an uncarried body keeps its death context. Being
            // in the ship overrides both.
            if (hasHolder) { context = holder; trackedItem = true; }
            else if (hasItem && trackedItem) { context = item; }
            return bodyInShip ? new FlorenceLightingContext(false, true) : context;
        }
    }

    /// <summary>
    /// Order 1100 makes this LateUpdate run after scripts at the default order.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class FlorenceAdaptiveLighting : MonoBehaviour
    {
        public Renderer[] receivers;
        /// <summary>
        /// block holds one slot's overrides; globalBlock is a scratch copy of the renderer-wide
        /// block.
        /// </summary>
        private MaterialPropertyBlock block;
        private MaterialPropertyBlock globalBlock;
        private static readonly int FloorId = Shader.PropertyToID("_GflAmbientFloor");
        private static readonly int InkId = Shader.PropertyToID("_InkColor");
        /// <summary>
        /// These face-frame values are copied from the renderer-wide block into each per-slot block
        /// written by Apply, so they reach the slot block too.
        /// </summary>
        private static readonly string[] FrameVectors =
        { "_GflFaceForward", "_ZZZFaceCenter", "_ZZZFaceRight",
          "_ZZZFaceUp", "_ZZZFaceForward" };
        private static readonly string[] FrameFloats =
        { "_ZZZFaceHalfWidth", "_ZZZFaceFrameValid" };
        private struct Draw
        {
            public Renderer Renderer;
            public int Slot;
            /// <summary>
            /// InkColor is the shared material's ink colour captured at Rebind, and it is written
            /// back whenever the context is outdoors.
            /// </summary>
            public bool Floor, Ink, ZZZFloor;
            public Color InkColor;
        }
        private readonly List<Draw> draws = new List<Draw>();
        private Func<FlorenceLightingContext> contextReader;
        private bool initialized;
        public FlorenceLightingContext Context { get; private set; }
        public float CurrentFloor { get { return Context.Floor; } }
        public int FloorSlots { get; private set; }
        public int InkSlots { get; private set; }

        void Awake() { Rebind(); Refresh(); }
        /// <summary>
        /// Awake has already rebound on first enable, so later re-enables only need the current
        /// context applied.
        /// </summary>
        void OnEnable() { if (initialized) { Refresh(); } }

        /// <summary>
        /// Rebuilds the slot list from every child renderer, inactive ones included, so it must be
        /// called again when renderers or materials change. Slots with neither property are
        /// skipped, and the stored Context is reapplied at once.
        /// </summary>
        public void Rebind()
        {
            if (block == null) { block = new MaterialPropertyBlock(); }
            if (globalBlock == null) { globalBlock = new MaterialPropertyBlock(); }
            draws.Clear();
            InkSlots = FloorSlots = 0;
            receivers = GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in receivers)
            {
                Material[] materials = renderer.sharedMaterials;
                for (int slot = 0; slot < materials.Length; slot++)
                {
                    Material material = materials[slot];
                    if (!material) { continue; }
                    bool floor = material.HasProperty(FloorId) ||
                        material.HasProperty("_ZZZOutdoorAmbientFloor");
                    bool ink = material.HasProperty(InkId);
                    if (!floor && !ink) { continue; }
                    draws.Add(new Draw
                    {
                        Renderer = renderer, Slot = slot, Floor = floor,
                        ZZZFloor = material.HasProperty("_ZZZOutdoorAmbientFloor"),
                        Ink = ink,
                        InkColor = ink ? material.GetColor(InkId) : Color.black,
                    });
                    if (floor) { FloorSlots++; }
                    if (ink) { InkSlots++; }
                }
            }
            initialized = true;
            Apply(Context);
        }
        /// <summary>
        /// A bound reader is polled on every Refresh. Without one, ReadContext returns the last
        /// applied Context, so a direct Apply call pins it.
        /// </summary>
        public void BindContext(Func<FlorenceLightingContext> reader)
        { contextReader = reader; Refresh(); }
        public FlorenceLightingContext ReadContext()
        { return contextReader == null ? Context : contextReader(); }
        /// <summary>
        /// Calls into the source's reader, or reads its current Context, on each read, so later
        /// changes on the source carry over.
        /// </summary>
        public void InheritContext(FlorenceAdaptiveLighting source)
        { if (source) { BindContext(source.ReadContext); } }
        public void Refresh() { Apply(ReadContext()); }
        public void Apply(FlorenceLightingContext context)
        {
            if (!initialized) { Rebind(); }
            Context = context;
            foreach (Draw draw in draws)
            {
                if (!draw.Renderer) { continue; }
                // The slot's existing block is read back first so properties set elsewhere
                // survive; only the frame, floor and ink values are overwritten.
                block.Clear();
                draw.Renderer.GetPropertyBlock(block, draw.Slot);
                draw.Renderer.GetPropertyBlock(globalBlock);
                foreach (string name in FrameVectors)
                { if (globalBlock.HasVector(name)) { block.SetVector(name, globalBlock.GetVector(name)); } }
                foreach (string name in FrameFloats)
                { if (globalBlock.HasFloat(name)) { block.SetFloat(name, globalBlock.GetFloat(name)); } }
                if (draw.Floor)
                {
                    // A material exposing _ZZZOutdoorAmbientFloor gets the value there only, even
                    // if it also has _GflAmbientFloor.
                    block.SetFloat(draw.ZZZFloor ? Shader.PropertyToID("_ZZZOutdoorAmbientFloor") : FloorId,
                        context.Floor);
                }
                if (draw.Ink)
                {
                    Color color = draw.InkColor;
                    // Indoors the ink turns black while keeping the material's alpha.
                    if (context.Indoors) { color = new Color(0f, 0f, 0f, color.a); }
                    block.SetColor(InkId, color);
                }
                draw.Renderer.SetPropertyBlock(block, draw.Slot);
            }
        }
        void LateUpdate() { Refresh(); }
    }

    internal static class FlorenceLightingControl
    {
        /// <summary>
        /// Owner is the client ID at death, so a stored record is used only while the controller
        /// still belongs to that client.
        /// </summary>
        private sealed class Death { internal ulong Owner; internal FlorenceLightingContext Context; }
        private static readonly Dictionary<PlayerControllerB, Death> deaths =
            new Dictionary<PlayerControllerB, Death>();
        /// <summary>
        /// Created reads these with ?., so a missing field simply binds nothing.
        /// </summary>
        private static readonly FieldInfo sourceField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModel");
        private static readonly FieldInfo shadowField = AccessTools.Field(typeof(BodyReplacementBase), "replacementModelShadow");
        private static readonly FieldInfo viewField = AccessTools.Field(typeof(BodyReplacementBase), "replacementViewModel");
        private static FlorenceLightingContext Native(PlayerControllerB player)
        {
            return !player ? default(FlorenceLightingContext) :
                new FlorenceLightingContext(player.isInsideFactory, player.isInHangarShipRoom);
        }
        /// <summary>
        /// The view-model and ragdoll hooks are patched only when those methods are found. The two
        /// death hooks are prefixes, so the player's flags are read before the original method
        /// runs, and revival wipes every record.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(BodyReplacementBase), "Awake"),
                postfix: new HarmonyMethod(typeof(FlorenceLightingControl).GetMethod(
                    "Created", BindingFlags.Static | BindingFlags.NonPublic)));
            MethodInfo attach = AccessTools.Method(typeof(BodyReplacementBase).Assembly.GetType(
                "ModelReplacement.Scripts.Player.ViewModelUpdater"), "AssignViewModelReplacement",
                new Type[] { typeof(GameObject), typeof(GameObject) });
            if (attach != null)
            {
                harmony.Patch(attach, postfix: new HarmonyMethod(typeof(FlorenceLightingControl)
                    .GetMethod("ViewAssigned", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            MethodInfo ragdoll = AccessTools.Method(typeof(BodyReplacementBase), "LoadRagdollReplacement");
            if (ragdoll != null)
            {
                harmony.Patch(ragdoll, postfix: new HarmonyMethod(typeof(FlorenceLightingControl).GetMethod(
                    "Ragdoll", BindingFlags.Static | BindingFlags.NonPublic)));
            }
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "KillPlayer"),
                new HarmonyMethod(typeof(FlorenceLightingControl).GetMethod("CaptureDeath",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(AccessTools.Method(typeof(PlayerControllerB), "SpawnDeadBody"),
                new HarmonyMethod(typeof(FlorenceLightingControl).GetMethod("CaptureRemoteDeath",
                    BindingFlags.Static | BindingFlags.NonPublic)));
            harmony.Patch(AccessTools.Method(typeof(StartOfRound), "ReviveDeadPlayers"),
                postfix: new HarmonyMethod(typeof(FlorenceLightingControl).GetMethod(
                    "Clear", BindingFlags.Static | BindingFlags.NonPublic)));
        }
        /// <summary>
        /// Harmony passes the patched method's first two arguments positionally. Only view objects
        /// whose name starts with Florence_ are bound, to the player found on the first argument.
        /// </summary>
        private static void ViewAssigned(GameObject __0, GameObject __1)
        { if (__0 && __1 && __1.name.StartsWith("Florence_", StringComparison.Ordinal))
            { Bind(__1, __0.GetComponent<PlayerControllerB>()); } }
        /// <summary>
        /// Skips players already flagged dead, so a repeated call doesn't overwrite the first
        /// capture.
        /// </summary>
        private static void CaptureDeath(PlayerControllerB __instance)
        { if (__instance && !__instance.isPlayerDead)
            { deaths[__instance] = new Death { Owner = __instance.OwnerClientId, Context = Native(__instance) }; } }
        /// <summary>
        /// Covers clients on which the dead player isn't locally owned.
        /// </summary>
        private static void CaptureRemoteDeath(PlayerControllerB deadPlayerController)
        { if (deadPlayerController && !deadPlayerController.IsOwner)
            { deaths[deadPlayerController] = new Death { Owner = deadPlayerController.OwnerClientId,
                Context = Native(deadPlayerController) }; } }
        private static void Created(BodyReplacementBase __instance)
        {
            // Only body replacements defined in this plugin's assembly and attached to a
            // controller are handled.
            if (__instance.GetType().Assembly != typeof(Plugin).Assembly || !__instance.controller) { return; }
            BodyReplacementBase body = __instance;
            foreach (FieldInfo field in new[] { sourceField, shadowField, viewField })
            { Bind(field?.GetValue(body) as GameObject, body.controller); }
        }
        /// <summary>
        /// Rebinds only a view that already carries the lighting component, to the player on
        /// playerObject.
        /// </summary>
        internal static void AttachView(GameObject playerObject, GameObject view)
        { if (playerObject && view && view.GetComponent<FlorenceAdaptiveLighting>())
            { Bind(view, playerObject.GetComponent<PlayerControllerB>()); } }
        private static void Ragdoll(BodyReplacementBase __instance, GameObject __result)
        { if (__instance.GetType().Assembly == typeof(Plugin).Assembly && __instance.controller)
            { Bind(__result, __instance.controller, true); } }
        private static void Bind(GameObject model, PlayerControllerB player, bool corpse = false)
        {
            if (!model || !player) { return; }
            // Reuses an existing lighting component when one is present; Rebind then picks up the
            // renderers present now.
            FlorenceAdaptiveLighting behaviour = model.GetComponent<FlorenceAdaptiveLighting>() ??
                model.AddComponent<FlorenceAdaptiveLighting>();
            behaviour.Rebind();
            ulong owner = player.OwnerClientId;
            if (!corpse)
            {
                // The live reader returns the player's current flags only while the controller
                // keeps the client ID it had at bind time, and the outdoor default otherwise.
                behaviour.BindContext(() => player && player.OwnerClientId == owner ?
                    Native(player) : default(FlorenceLightingContext));
                return;
            }
            // A stored death context is used only for the same owner; otherwise the player's
            // current flags are used.
            FlorenceLightingContext death = deaths.TryGetValue(player, out Death stored) &&
                stored.Owner == owner ? stored.Context : Native(player);
            FlorenceCorpseLightingContext corpseContext = new FlorenceCorpseLightingContext(death);
            // The game's dead body is captured once, here; if it is missing or later destroyed,
            // the corpse keeps its last context.
            DeadBodyInfo nativeBody = player.deadBody;
            behaviour.BindContext(() =>
            {
                if (!nativeBody) { return corpseContext.Observe(false, false,
                    default(FlorenceLightingContext), false, default(FlorenceLightingContext)); }
                GrabbableObject item = nativeBody.grabBodyObject;
                PlayerControllerB holder = item && item.isHeld ? item.playerHeldBy : null;
                // Unity objects convert to bool here, so holder and item mean "exists".
                // Native(null) just yields a default that Observe ignores when there is no holder.
                return corpseContext.Observe(nativeBody.isInShip || nativeBody.parentedToShip,
                    holder, Native(holder), item, item ?
                    new FlorenceLightingContext(item.isInFactory, item.isInShipRoom) :
                    default(FlorenceLightingContext));
            });
        }
        internal static void Clear() { deaths.Clear(); }
    }

    public static class FlorenceAssets
    {
        public const string ResourceName = "FlorenceSuit.florencesuits";
        private static AssetBundle bundle;
        private static Stream resourceStream;

        /// <summary>
        /// Lets another loader register its bundle and stream, so Load returns that bundle instead
        /// of reading the resource again.
        /// </summary>
        internal static void SetLoadedBundle(AssetBundle loaded, Stream stream)
        { resourceStream = stream; bundle = loaded; }

        public static AssetBundle Load()
        {
            if (bundle) { return bundle; }
            Stream stream = typeof(FlorenceAssets).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                throw new InvalidOperationException("The Florence model resource is missing from FlorenceSuit.dll.");
            }
            try
            {
                if (!stream.CanRead || !stream.CanSeek)
                {
                    throw new InvalidOperationException("The Florence model resource must be readable and seekable.");
                }
                AssetBundle loaded = AssetBundle.LoadFromStream(stream);
                if (!loaded)
                {
                    throw new InvalidOperationException("The embedded Florence model bundle could not be loaded.");
                }
                // After a successful load the stream is kept in a static field rather than
                // disposed; on any failure it is disposed and the exception rethrown.
                resourceStream = stream;
                bundle = loaded;
                return bundle;
            }
            catch
            {
                stream.Dispose();
                throw;
            }
        }
    }
}
