/*
 * Hooks the model replacement library's masked-enemy host. A masked enemy that mimics a player
 * whose body replacement is declared in this plugin's assembly gets its own clone of that player's
 * model, not the library's default. Install prefixes the host's SetReplacement with Assign and
 * postfixes the masked enemy's Start. The Start postfix adds MaskedAppearanceRetry, which keeps
 * calling Retry until a model is assigned. Assign builds the clone, strips its links to the source
 * player through MaskedCloneIsolation, and attaches MaskedModelFaceDriver for gaze and blinking.
 * MaskedVanillaBadges hides the enemy's chest badge renderers while a driver owns them.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Enemies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace FlorenceSuit
{
    public static class MaskedAppearanceCompatibility
    {
        /// <summary>
        /// The host type is found by name; if it is absent, every member below is null and Install
        /// only logs.
        /// </summary>
        private static readonly Type HostType = typeof(BodyReplacementBase).Assembly.GetType("ModelReplacement.Monobehaviors.Enemies.MaskedReplacementBase");
        private static readonly FieldInfo ModelField = HostType == null ? null : AccessTools.Field(HostType, "replacementModel");
        private static readonly FieldInfo ActiveField = HostType == null ? null : AccessTools.Field(HostType, "IsActive");
        private static readonly PropertyInfo AvatarProperty = HostType == null ? null : AccessTools.Property(HostType, "avatar");
        private static readonly MethodInfo Replace = HostType == null ? null : AccessTools.Method(HostType, "SetReplacement", new[] { typeof(PlayerControllerB) });
        private static readonly BepInEx.Logging.ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Florence masked compatibility");

        public static void Install(Harmony harmony)
        {
            // ActiveField is optional, because Assign writes it only when it exists.
            if (Replace == null || ModelField == null || AvatarProperty == null)
            {
                Log.LogWarning("Masked API entry points unavailable; player replacements remain enabled.");
                return;
            }
            harmony.Patch(Replace, prefix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Assign)));
            harmony.Patch(AccessTools.Method(typeof(MaskedPlayerEnemy), "Start"), postfix: new HarmonyMethod(typeof(MaskedAppearanceCompatibility), nameof(Spawned)));
        }

        /// <summary>
        /// True only when the library reports a replacement for the player and that replacement's
        /// type is declared in this plugin's assembly, so other bodies keep the library's normal
        /// path.
        /// </summary>
        private static bool Owns(PlayerControllerB player, out BodyReplacementBase body)
        {
            return ModelReplacementAPI.GetPlayerModelReplacement(player, out body) && body && body.GetType().Assembly == typeof(Plugin).Assembly;
        }

        private static void Spawned(MaskedPlayerEnemy __instance)
        {
            // At most one retry component is added per enemy.
            if (__instance && !__instance.GetComponent<MaskedAppearanceRetry>()) __instance.gameObject.AddComponent<MaskedAppearanceRetry>().Enemy = __instance;
        }

        /// <summary>
        /// Returns early until the enemy mimics a player whose replacement from this plugin has a
        /// model and view state. It then adds the host component if it is missing. If the host
        /// exists but holds no model GameObject, it invokes SetReplacement, which goes through the
        /// Assign prefix.
        /// </summary>
        internal static void Retry(MaskedPlayerEnemy enemy)
        {
            if (!enemy || !enemy.mimickingPlayer || !Owns(enemy.mimickingPlayer, out var body) || !body.replacementModel || body.viewState == null) return;
            var holder = enemy.GetComponent(HostType);
            if (!holder) enemy.gameObject.AddComponent(HostType);
            else if (!(ModelField.GetValue(holder) as GameObject)) Replace.Invoke(holder, new object[] { enemy.mimickingPlayer });
        }

        /// <summary>
        /// Harmony prefix: returning true runs the library's SetReplacement, and false skips it. It
        /// returns true for players this plugin does not own, for hosts not on a masked enemy, and
        /// on failure. It returns false when the body is not ready, when the current clone already
        /// matches, and after installing a new clone.
        /// </summary>
        private static bool Assign(object __instance, PlayerControllerB __0)
        {
            if (!Owns(__0, out var body)) return true;
            // Skipping leaves the host without a model, so the retry component invokes
            // SetReplacement again on a later tick.
            if (!body.replacementModel || body.viewState == null) return false;
            MaskedPlayerEnemy enemy = (__instance as Component)?.GetComponent<MaskedPlayerEnemy>();
            if (!enemy) return true;
            GameObject clone = null;
            GameObject current = ModelField.GetValue(__instance) as GameObject;
            try
            {
                var owner = current ? current.GetComponent<MaskedModelFaceDriver>() : null;
                // Same source player and same source model means the existing clone is kept and
                // nothing is rebuilt.
                if (owner && owner.SourcePlayer == __0 && owner.SourceModel == body.replacementModel) return false;
                // Cloned under an inactive holder, so the copies neither wake nor enable before
                // they are detached.
                var holder = new GameObject("Florence masked clone holder"); holder.SetActive(false);
                clone = UnityEngine.Object.Instantiate(body.replacementModel, holder.transform);
                // Deactivated before unparenting, so leaving the inactive holder does not switch
                // the clone on.
                clone.SetActive(false); clone.transform.SetParent(null); UnityEngine.Object.Destroy(holder);
                clone.name = body.replacementModel.name + " (Masked)";
                // With no parent, this puts the clone at the world origin.
                clone.transform.localPosition = Vector3.zero;
                // Runs while the clone is still inactive, clearing the copied components'
                // references to the source player's controller or body.
                MaskedModelFaceDriver.DetachPlayerControllers(clone);
                foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true))
                {
                    // Every renderer, including ones on inactive objects, moves to the body's
                    // visible layer, is switched on and casts shadows, whatever state was copied.
                    renderer.gameObject.layer = body.viewState.VisibleLayer;
                    renderer.shadowCastingMode = ShadowCastingMode.On;
                    renderer.enabled = true;
                }
                foreach (var camera in clone.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
                // Captures the eye bones' neutral rotations and centres the eyes before any
                // animation moves them.
                NaturalEyeSockets.Ensure(clone).Aim(Vector2.zero);
                clone.AddComponent<MaskedModelFaceDriver>().Initialize(enemy, __0, body.replacementModel);
                var avatar = new MaskedAvatarUpdater();
                // The avatar updater, clone and active flag are written into the host's members by
                // reflection, taking the place of the skipped original method.
                avatar.AssignModelReplacement(enemy.gameObject, clone);
                AvatarProperty.SetValue(__instance, avatar);
                ModelField.SetValue(__instance, clone);
                ActiveField?.SetValue(__instance, true);
                // Activated only after everything is wired, so its components wake with their
                // references set.
                clone.SetActive(true);
                // The enemy's own LOD meshes are hidden and stop casting shadows, so only the
                // clone is seen.
                foreach (var native in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 })
                    if (native) { native.enabled = false; native.shadowCastingMode = ShadowCastingMode.Off; }
                // The previous clone is destroyed only after the new one is installed.
                if (current && current != clone) UnityEngine.Object.Destroy(current);
                return false;
            }
            catch (Exception exception)
            {
                // A half-built clone is removed, and the library's original method then runs.
                if (clone) UnityEngine.Object.Destroy(clone);
                Log.LogWarning("Masked adapter could not initialize; retaining MRAPI fallback: " + exception);
                return true;
            }
        }
    }

    /// <summary>
    /// Calls Retry at most once per second of unscaled time, which also advances when the time
    /// scale is zero. It disables itself once the enemy is destroyed or dead.
    /// </summary>
    public sealed class MaskedAppearanceRetry : MonoBehaviour
    {
        public MaskedPlayerEnemy Enemy;
        private float next;
        private void Update()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            if (!Enemy || Enemy.isEnemyDead) { enabled = false; return; }
            MaskedAppearanceCompatibility.Retry(Enemy);
        }
    }

    /// <summary>
    /// Order 9000 runs this LateUpdate before NaturalEyeSockets (10000), so the eye aim set here is
    /// capped afterwards in the same frame.
    /// </summary>
    [DefaultExecutionOrder(9000)]
    public sealed class MaskedModelFaceDriver : MonoBehaviour
    {
        public PlayerControllerB SourcePlayer;
        public GameObject SourceModel;
        private MaskedPlayerEnemy enemy;
        private MaskedVanillaBadges.Binding vanillaBadges;
        private NaturalEyeSockets sockets;
        private Vector2 gaze;
        private bool morphGaze;
        /// <summary>
        /// blinkStart starts at -10, so the 0.18 s blink window is already over and no blink plays
        /// before the first scheduled one.
        /// </summary>
        private float nextBlink, blinkStart = -10f;

        /// <summary>
        /// A shape index is -1 when the mesh lacks that shape, and Set then ignores it.
        /// </summary>
        private sealed class Face
        {
            public SkinnedMeshRenderer Renderer;
            public int Blink, Left, Right, Up, Down;
        }

        private readonly List<Face> faces = new List<Face>();

        /// <summary>
        /// Returns the first blend shape whose name equals name or ends with "." or "_" plus name,
        /// so "Body.blink" matches "blink". Returns -1 when none match.
        /// </summary>
        private static int Shape(Mesh mesh, string name)
        {
            for (int i = 0; i < mesh.blendShapeCount; i++)
            {
                string actual = mesh.GetBlendShapeName(i);
                if (actual == name || actual.EndsWith("." + name, StringComparison.Ordinal) || actual.EndsWith("_" + name, StringComparison.Ordinal)) return i;
            }
            return -1;
        }

        private static void Set(Face face, int index, float value)
        {
            if (face.Renderer && index >= 0) face.Renderer.SetBlendShapeWeight(index, value);
        }

        public static void DetachPlayerControllers(GameObject clone)
        {
            MaskedCloneIsolation.Detach(clone, typeof(MaskedModelFaceDriver).Namespace);
        }

        public void Initialize(MaskedPlayerEnemy masked, PlayerControllerB source, GameObject model)
        {
            enemy = masked;
            SourcePlayer = source;
            SourceModel = model;
            vanillaBadges = MaskedVanillaBadges.Bind(masked.gameObject, this);
            sockets = NaturalEyeSockets.Ensure(gameObject);
            // Integer Random.Range excludes its maximum, so the first blink comes after 2, 3 or 4
            // seconds.
            nextBlink = Time.time + UnityEngine.Random.Range(2, 5);
            foreach (var renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh mesh = renderer.sharedMesh;
                if (!mesh || renderer.name.IndexOf("Ink", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                int blink = Shape(mesh, "blink");
                if (blink < 0) blink = Shape(mesh, "Fac_Eye_Close");
                // Only meshes with a blink shape become faces; their gaze shapes may still be -1.
                if (blink < 0) continue;
                var face = new Face
                {
                    Renderer = renderer,
                    Blink = blink,
                    Left = Shape(mesh, "eyes_look_left"),
                    Right = Shape(mesh, "eyes_look_right"),
                    Up = Shape(mesh, "eyes_look_up"),
                    Down = Shape(mesh, "eyes_look_down")
                };
                // Once any face has both horizontal shapes, gaze is carried by blend shapes and
                // the eye bones stay centred.
                morphGaze |= face.Left >= 0 && face.Right >= 0;
                faces.Add(face);
            }
            var adapter = GetComponent<FlorenceAdaptiveLighting>();
            if (adapter)
            {
                adapter.Rebind();
                // The lambda reads the enemy on each call, so the indoor and ship-room flags
                // follow the enemy as it moves.
                adapter.BindContext(() => new FlorenceLightingContext(enemy && !enemy.isOutside, enemy && StartOfRound.Instance && StartOfRound.Instance.shipInnerRoomBounds && StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(enemy.transform.position)));
            }
        }

        private void OnDestroy()
        {
            // Restores the badges only if this driver is still their owner.
            MaskedVanillaBadges.Release(vanillaBadges, this);
        }

        private void LateUpdate()
        {
            if (!enemy) return;
            // Badges are hidden again every frame in case something has re-enabled them.
            vanillaBadges?.Hide();
            if (!sockets) return;
            Vector2 target = Vector2.zero;
            var player = enemy.targetPlayer;
            // The target stays zero when the enemy or target is dead or eyes are turned off, so
            // gaze eases back to centre. Without a playerEye transform, the aim point is 1.5 units
            // above the player's position.
            if (!enemy.isEnemyDead && Plugin.Eyes.Value && player && !player.isPlayerDead && sockets.Head)
                target = NaturalEyeMath.Target((player.playerEye ? player.playerEye.position : player.transform.position + Vector3.up * 1.5f) - sockets.Head.position, sockets.Forward, sockets.Up);
            gaze = NaturalEyeMath.Smooth(gaze, target, Time.deltaTime);
            sockets.Aim(morphGaze ? Vector2.zero : gaze);
            if (Time.time >= nextBlink) { blinkStart = Time.time; nextBlink = Time.time + UnityEngine.Random.Range(2.5f, 6f); }
            float t = Time.time - blinkStart;
            // Half-sine pulse over 0.18 s: at t = 0.09 the weight is sin(π/2)·100 = 100, and at t
            // = 0.045 it is about 70.7.
            float blink = !enemy.isEnemyDead && Plugin.Blink.Value && t >= 0f && t < 0.18f ? Mathf.Sin(t / 0.18f * Mathf.PI) * 100f : 0f;
            foreach (var face in faces)
            {
                Set(face, face.Blink, blink);
                // Each direction uses only its sign of gaze. For gaze.x = -6, left = 6/12·20 = 10
                // and right = 0. For gaze.y = -7 (up), up = 7/7·15 = 15.
                Set(face, face.Left, Mathf.Max(0f, -gaze.x / NaturalEyeMath.YawLimit) * NaturalEyeMath.MorphHorizontal);
                Set(face, face.Right, Mathf.Max(0f, gaze.x / NaturalEyeMath.YawLimit) * NaturalEyeMath.MorphHorizontal);
                Set(face, face.Up, Mathf.Max(0f, -gaze.y / NaturalEyeMath.UpLimit) * NaturalEyeMath.MorphVertical);
                Set(face, face.Down, Mathf.Max(0f, gaze.y / NaturalEyeMath.DownLimit) * NaturalEyeMath.MorphVertical);
            }
        }
    }

    public static class MaskedCloneIsolation
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Walks the base-type chain comparing simple names, so subclasses of either type also
        /// count.
        /// </summary>
        private static bool IsOwner(Type type)
        {
            for (var current = type; current != null; current = current.BaseType)
                if (current.Name == "PlayerControllerB" || current.Name == "BodyReplacementBase") return true;
            return false;
        }

        /// <summary>
        /// Missing or readonly fields are left alone, with no error.
        /// </summary>
        private static void Clear(Type type, MonoBehaviour component, string field, object value)
        {
            var member = type.GetField(field, Flags);
            if (member != null && !member.IsInitOnly) member.SetValue(component, value);
        }

        /// <summary>
        /// Only components in ownNamespace are touched. Their non-readonly fields typed as a player
        /// controller or body replacement are nulled, and such components are disabled, as are
        /// those matching the listed name patterns. OutfitState components get their bindings reset
        /// and, if present, a parameterless Rebind called.
        /// </summary>
        public static void Detach(GameObject clone, string ownNamespace)
        {
            foreach (var component in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!component || component.GetType().Namespace != ownNamespace) continue;
                var type = component.GetType();
                bool referencesOwner = false;
                foreach (var field in type.GetFields(Flags))
                {
                    if (!IsOwner(field.FieldType)) continue;
                    if (!field.IsInitOnly) field.SetValue(component, null);
                    referencesOwner = true;
                }
                if (referencesOwner || type.Name.EndsWith("ReactionFace", StringComparison.Ordinal) || type.Name.Contains("HeadTracking") || type.Name.EndsWith("Face", StringComparison.Ordinal) || type.Name.Contains("FirstPerson") || type.Name.Contains("RenderDiagnostics") || type.Name.Contains("RuntimeMotionAudit")) component.enabled = false;
                if (type.Name.EndsWith("OutfitState", StringComparison.Ordinal))
                {
                    Clear(type, component, "HasPlayerBinding", false);
                    Clear(type, component, "Corpse", false);
                    Clear(type, component, "SourceState", null);
                    Clear(type, component, "AutomaticEars", false);
                    type.GetMethod("Rebind", Flags, null, Type.EmptyTypes, null)?.Invoke(component, null);
                }
            }
        }
    }

    public static class MaskedVanillaBadges
    {
        private const string Chest = "ScavengerModel/metarig/spine/spine.001/spine.002/spine.003/";
        /// <summary>
        /// The dictionary lives in AppDomain data under this key rather than in a static field, so
        /// all code reading the key in the process shares it. Each entry maps an enemy to {owner,
        /// badge MeshRenderer[], original enabled bool[]}.
        /// </summary>
        private const string StateKey = "GarneNex.SuitMods.MaskedVanillaBadges.v1";

        private static Dictionary<UnityEngine.GameObject, object[]> Active
        {
            get
            {
                var active = AppDomain.CurrentDomain.GetData(StateKey) as Dictionary<UnityEngine.GameObject, object[]>;
                if (active == null) AppDomain.CurrentDomain.SetData(StateKey, active = new Dictionary<UnityEngine.GameObject, object[]>());
                return active;
            }
        }

        public sealed class Binding
        {
            internal UnityEngine.GameObject Enemy;
            internal object[] State;
            public void Hide()
            {
                // State[1] holds the badge renderers.
                foreach (var renderer in (UnityEngine.MeshRenderer[])State[1])
                    if (renderer && renderer.enabled) renderer.enabled = false;
            }
        }

        public static Binding Bind(UnityEngine.GameObject enemy, UnityEngine.Object owner)
        {
            if (!enemy || !owner) return null;
            object[] state;
            // An existing entry is reused: ownership moves to the new owner, and the originally
            // recorded enabled states are kept rather than the current hidden ones.
            if (Active.TryGetValue(enemy, out state))
            {
                state[0] = owner;
                var owned = new Binding { Enemy = enemy, State = state };
                owned.Hide();
                return owned;
            }

            var renderers = new List<UnityEngine.MeshRenderer>();
            foreach (string suffix in new[] { "LevelSticker", "BetaBadge" })
            {
                var transform = enemy.transform.Find(Chest + suffix);
                var renderer = transform ? transform.GetComponent<UnityEngine.MeshRenderer>() : null;
                if (renderer) renderers.Add(renderer);
            }
            // Records whether each badge was on before hiding, so Release can restore exactly
            // that.
            var states = new bool[renderers.Count];
            for (int i = 0; i < renderers.Count; i++) states[i] = renderers[i].enabled;
            state = new object[] { owner, renderers.ToArray(), states };
            var binding = new Binding { Enemy = enemy, State = state };
            Active.Add(enemy, state);
            binding.Hide();
            return binding;
        }

        public static void Release(Binding binding, UnityEngine.Object owner)
        {
            // Bindings for one enemy share the same state array. A later Bind therefore overwrites
            // State[0] for earlier bindings too, and only the newest owner's release restores the
            // badges.
            if (binding == null || binding.State[0] != owner) return;
            object[] state;
            if (!Active.TryGetValue(binding.Enemy, out state) || state != binding.State) return;
            Active.Remove(binding.Enemy);
            var renderers = (UnityEngine.MeshRenderer[])binding.State[1];
            var states = (bool[])binding.State[2];
            for (int i = 0; i < renderers.Length; i++) if (renderers[i]) renderers[i].enabled = states[i];
        }
    }
}
