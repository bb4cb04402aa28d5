using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace FlorenceSuit;

/// <summary>
/// Sits on a replacement model and tells the face and physics budgets whether the model is drawn
/// and how often it should update, from its distance to the local player.
/// </summary>
public class GarneNexLod : MonoBehaviour
{
    public PlayerControllerB Player;

    public static GarneNexLod Ensure(GameObject model, PlayerControllerB controller)
    {
        var lod = model.GetComponent<GarneNexLod>();
        if (lod) return lod;
        lod = model.AddComponent<GarneNexLod>();
        lod.Player = controller;
        return lod;
    }

    /// <summary>The owner's GarneNexLod: the cached one while it lives on the owner's object, else looked up again.</summary>
    internal static GarneNexLod Of(Component owner, GarneNexLod cached) =>
        cached && owner && cached.gameObject == owner.gameObject ? cached : owner ? owner.GetComponent<GarneNexLod>() : null;

    /// <summary>True when no renderer under the model is enabled, active and drawn other than shadows-only.</summary>
    public bool Hidden
    {
        get
        {
            foreach (var renderer in GetComponentsInChildren<Renderer>(true))
                if (renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.shadowCastingMode != ShadowCastingMode.ShadowsOnly)
                    return false;
            return true;
        }
    }

    /// <summary>Seconds between updates: 0 (every frame) within the distance, 1 / rate beyond it.</summary>
    public float UpdateInterval
    {
        get
        {
            if (!GarneNexPerformance.Installed) return 0f;
            var round = StartOfRound.Instance;
            var local = round ? round.localPlayerController : null;
            if (!local) return 0f;
            var rate = GarneNexPerformance.ReducedUpdateRate;
            if (rate <= 0f) return 0f;
            var distance = Vector3.Distance(transform.position, local.transform.position);
            return distance <= GarneNexPerformance.ReducedRateDistance ? 0f : 1f / rate;
        }
    }
}
