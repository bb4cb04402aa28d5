// Stand-in for the ModelReplacementAPI library (suit registration, body replacements, avatar posing,
// masked-enemy replacements, view models), written for this plugin's tests; not the library.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using ModelReplacement.Monobehaviors.Enemies;
using ModelReplacement.Scripts.Enemies;
using ModelReplacement.Scripts.Player;
using UnityEngine;
using UnityEngine.Rendering;

namespace ModelReplacement
{
    public static class ModelReplacementAPI
    {
        static readonly Dictionary<string, Type> suits = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        static ReplacementManager manager;

        /// <summary>Players whose current suit has this name (any case) get a bodyReplacementType component.</summary>
        public static void RegisterSuitModelReplacement(string suitNameToReplace, Type bodyReplacementType)
        {
            if (string.IsNullOrEmpty(suitNameToReplace)) throw new ArgumentException("A suit name is required.", nameof(suitNameToReplace));
            if (bodyReplacementType == null || bodyReplacementType.IsAbstract || !typeof(BodyReplacementBase).IsAssignableFrom(bodyReplacementType))
                throw new ArgumentException("The type must be a concrete BodyReplacementBase.", nameof(bodyReplacementType));
            suits[suitNameToReplace] = bodyReplacementType;
            if (!manager) manager = new GameObject("ModelReplacementAPI").AddComponent<ReplacementManager>();
        }

        public static bool GetPlayerModelReplacement(PlayerControllerB player, out BodyReplacementBase modelReplacement)
        {
            modelReplacement = player ? player.GetComponent<BodyReplacementBase>() : null;
            if (!modelReplacement) modelReplacement = null;
            return modelReplacement != null;
        }

        /// <summary>The registered replacement for the player's current suit, or null.</summary>
        internal static Type SuitType(PlayerControllerB player)
        {
            StartOfRound round = StartOfRound.Instance;
            List<UnlockableItem> list = round ? round.unlockablesList?.unlockables : null;
            if (list == null || player.currentSuitID < 0 || player.currentSuitID >= list.Count) return null;
            string name = list[player.currentSuitID]?.unlockableName;
            return name != null && suits.TryGetValue(name, out Type type) ? type : null;
        }
    }

    /// <summary>
    /// Scene object made by the first registration: keeps every player's body replacement in step
    /// with their suit, loads ragdoll replacements for new corpses and gives masked enemies that copy
    /// a replaced player a masked replacement.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    sealed class ReplacementManager : MonoBehaviour
    {
        void Update()
        {
            StartOfRound round = StartOfRound.Instance;
            if (!round || round.allPlayerScripts == null) return;
            foreach (PlayerControllerB player in round.allPlayerScripts)
            {
                if (!player) continue;
                Type wanted = ModelReplacementAPI.SuitType(player);
                BodyReplacementBase current = player.GetComponent<BodyReplacementBase>();
                // An obsolete replacement is removed at the end of this frame; the new one is added next frame.
                if (current && current.GetType() != wanted) { Destroy(current); continue; }
                if (!current && wanted != null) current = (BodyReplacementBase)player.gameObject.AddComponent(wanted);
                if (current && current.controller && player.deadBody && current.ragdollFor != player.deadBody)
                    current.LoadRagdollReplacement();
            }
            foreach (MaskedPlayerEnemy enemy in FindObjectsOfType<MaskedPlayerEnemy>())
                if (enemy.mimickingPlayer && !enemy.GetComponent<MaskedReplacementBase>() &&
                    ModelReplacementAPI.GetPlayerModelReplacement(enemy.mimickingPlayer, out _))
                    enemy.gameObject.AddComponent<MaskedReplacementBase>();
        }
    }

    /// <summary>Which layer a replacement's renderers draw on.</summary>
    public class ViewStateManager
    {
        /// <summary>Drawn by every camera.</summary>
        public int VisibleLayer = 0;
        /// <summary>Culled by the owner's own first-person camera.</summary>
        public int InvisibleLayer = 23;
        readonly PlayerControllerB controller;
        int appliedLayer = -1;

        public ViewStateManager(PlayerControllerB controller) { this.controller = controller; }

        /// <summary>The local, living player does not see their own third-person model.</summary>
        public int ModelLayer => controller && !controller.isPlayerDead && StartOfRound.Instance &&
            StartOfRound.Instance.localPlayerController == controller ? InvisibleLayer : VisibleLayer;

        internal void Apply(GameObject model)
        {
            int layer = ModelLayer;
            if (!model || layer == appliedLayer) return;
            appliedLayer = layer;
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.gameObject.layer = layer;
        }
    }

    /// <summary>
    /// Put on a player by ModelReplacementAPI: shows the model from LoadAssetsAndReturnModel in place
    /// of the player's body (plus a shadow copy, and a view model for the local player), posed after
    /// the player each frame.
    /// </summary>
    public abstract class BodyReplacementBase : MonoBehaviour
    {
        public PlayerControllerB controller;
        public GameObject replacementModel;
        public GameObject replacementModelShadow;
        public GameObject replacementViewModel;
        public ViewStateManager viewState;
        public AvatarBodyUpdater.AvatarUpdater avatar;
        AvatarBodyUpdater.AvatarUpdater shadowAvatar;
        ViewModelUpdater viewModelUpdater;
        GameObject ragdoll;
        bool hidPlayerModel;
        internal DeadBodyInfo ragdollFor;

        protected abstract GameObject LoadAssetsAndReturnModel();
        protected virtual void AddModelScripts() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void Awake()
        {
            controller = GetComponent<PlayerControllerB>();
            GameObject prefab = controller ? LoadAssetsAndReturnModel() : null;
            if (!prefab) { controller = null; Debug.LogError("[ModelReplacementAPI] " + GetType().Name + " has no player or no model."); return; }
            viewState = new ViewStateManager(controller);
            // The shadow copy casts the shadow, so the model itself does not.
            replacementModel = Spawn(prefab, ShadowCastingMode.Off);
            viewState.Apply(replacementModel);
            avatar = new AvatarBodyUpdater.AvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            replacementModelShadow = Spawn(prefab, ShadowCastingMode.ShadowsOnly);
            shadowAvatar = new AvatarBodyUpdater.AvatarUpdater();
            shadowAvatar.AssignModelReplacement(gameObject, replacementModelShadow);
            if (StartOfRound.Instance && StartOfRound.Instance.localPlayerController == controller)
            {
                replacementViewModel = Spawn(prefab, ShadowCastingMode.Off);
                viewModelUpdater = new ViewModelUpdater();
                viewModelUpdater.AssignViewModelReplacement(gameObject, replacementViewModel);
            }
            if (controller.thisPlayerModel && controller.thisPlayerModel.enabled) { controller.thisPlayerModel.enabled = false; hidPlayerModel = true; }
            AddModelScripts();
        }

        GameObject Spawn(GameObject prefab, ShadowCastingMode shadows)
        {
            GameObject model = Instantiate(prefab);
            model.transform.SetPositionAndRotation(transform.position, transform.rotation);
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) renderer.shadowCastingMode = shadows;
            return model;
        }

        /// <summary>Builds the corpse's model on the player's dead body and returns it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject LoadRagdollReplacement()
        {
            DeadBodyInfo body = controller ? controller.deadBody : null;
            ragdollFor = body;
            GameObject prefab = body ? LoadAssetsAndReturnModel() : null;
            if (!prefab) return null;
            if (ragdoll) Destroy(ragdoll);
            ragdoll = Instantiate(prefab, body.transform);
            ragdoll.transform.localPosition = Vector3.zero;
            ragdoll.transform.localRotation = Quaternion.identity;
            return ragdoll;
        }

        void LateUpdate()
        {
            if (!replacementModel) return;
            viewState.Apply(replacementModel);
            avatar?.UpdateModel();
            shadowAvatar?.UpdateModel();
            viewModelUpdater?.UpdateModel();
        }

        void OnDestroy()
        {
            foreach (GameObject model in new[] { replacementModel, replacementModelShadow, replacementViewModel, ragdoll })
                if (model) Destroy(model);
            if (hidPlayerModel && controller && controller.thisPlayerModel) controller.thisPlayerModel.enabled = true;
        }
    }
}

namespace ModelReplacement
{
    /// <summary>
    /// Holds the avatar types. A class rather than a namespace, because the plugin names
    /// `AvatarBodyUpdater.OffsetBuilder` with only `using ModelReplacement;` in scope, which
    /// resolves only through a type.
    /// </summary>
    public static class AvatarBodyUpdater
    {
        /// <summary>Poses a replacement model after a body: root at the body's root, same-named bones turned alike.</summary>
        public class AvatarUpdater
        {
            protected GameObject player;
            protected GameObject replacement;
            protected SkinnedMeshRenderer playerModelRenderer;
            Dictionary<string, Transform> modelBones;

            public virtual void AssignModelReplacement(GameObject player, GameObject replacement)
            {
                this.player = player;
                this.replacement = replacement;
                PlayerControllerB controller = player ? player.GetComponent<PlayerControllerB>() : null;
                playerModelRenderer = controller ? controller.thisPlayerModel : null;
                modelBones = null;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public virtual void UpdateModel()
            {
                if (!player || !replacement) return;
                replacement.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
                if (!playerModelRenderer) return;
                if (modelBones == null)
                {
                    modelBones = new Dictionary<string, Transform>();
                    foreach (Transform bone in replacement.GetComponentsInChildren<Transform>(true))
                        if (bone != replacement.transform && !modelBones.ContainsKey(bone.name)) modelBones.Add(bone.name, bone);
                }
                foreach (Transform bone in playerModelRenderer.bones)
                    if (bone && modelBones.TryGetValue(bone.name, out Transform target) && target) target.rotation = bone.rotation;
            }
        }

        /// <summary>
        /// Marks a model whose pose is built by the avatar updater; scripts on such a model leave their
        /// per-frame steps to the code that runs after the pose.
        /// </summary>
        public class OffsetBuilder : MonoBehaviour { }
    }
}

namespace ModelReplacement.Scripts.Enemies
{
    /// <summary>Poses a masked enemy's replacement after the enemy's own body.</summary>
    public class MaskedAvatarUpdater : AvatarBodyUpdater.AvatarUpdater
    {
        public override void AssignModelReplacement(GameObject player, GameObject replacement)
        {
            base.AssignModelReplacement(player, replacement);
            MaskedPlayerEnemy enemy = player ? player.GetComponent<MaskedPlayerEnemy>() : null;
            if (enemy) playerModelRenderer = enemy.rendererLOD0;
        }
    }
}

namespace ModelReplacement.Monobehaviors.Enemies
{
    /// <summary>On a masked enemy: shows the replacement of the player it copies.</summary>
    public class MaskedReplacementBase : MonoBehaviour
    {
        public GameObject replacementModel;
        public bool IsActive;
        public MaskedAvatarUpdater avatar { get; set; }

        void Start()
        {
            MaskedPlayerEnemy enemy = GetComponent<MaskedPlayerEnemy>();
            if (enemy && enemy.mimickingPlayer) SetReplacement(enemy.mimickingPlayer);
        }

        /// <summary>Copies the player's body replacement onto this enemy and hides the enemy's own body.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetReplacement(PlayerControllerB player)
        {
            if (!ModelReplacementAPI.GetPlayerModelReplacement(player, out BodyReplacementBase body) || !body.replacementModel) return;
            if (replacementModel) Destroy(replacementModel);
            replacementModel = Instantiate(body.replacementModel);
            foreach (Renderer renderer in replacementModel.GetComponentsInChildren<Renderer>(true))
            {
                renderer.gameObject.layer = body.viewState.VisibleLayer;
                renderer.shadowCastingMode = ShadowCastingMode.On;
            }
            avatar = new MaskedAvatarUpdater();
            avatar.AssignModelReplacement(gameObject, replacementModel);
            IsActive = true;
            MaskedPlayerEnemy enemy = GetComponent<MaskedPlayerEnemy>();
            if (enemy)
                foreach (SkinnedMeshRenderer native in new[] { enemy.rendererLOD0, enemy.rendererLOD1, enemy.rendererLOD2 })
                    if (native) native.enabled = false;
        }

        void LateUpdate()
        {
            if (IsActive && replacementModel) avatar?.UpdateModel();
        }

        void OnDestroy() { if (replacementModel) Destroy(replacementModel); }
    }
}

namespace ModelReplacement.Scripts.Player
{
    /// <summary>Keeps the local player's first-person view model with the player.</summary>
    public class ViewModelUpdater
    {
        GameObject player;
        GameObject viewModel;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AssignViewModelReplacement(GameObject player, GameObject replacementViewModel)
        {
            this.player = player;
            viewModel = replacementViewModel;
            UpdateModel();
        }

        public void UpdateModel()
        {
            if (player && viewModel) viewModel.transform.SetPositionAndRotation(player.transform.position, player.transform.rotation);
        }
    }
}
