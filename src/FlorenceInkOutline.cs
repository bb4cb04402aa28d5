/*
 * Pairs each skinned renderer named "GFL2 Thin Ink…" with a skinned renderer on its parent and
 * copies that parent's state onto it every LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace FlorenceSuit;

// Keeps each ink outline renderer in step with the renderer it hangs under:
// enabled state, layer, mesh, bounds and blend shape weights.
[DefaultExecutionOrder(1000)]
public class FlorenceInkOutline : MonoBehaviour
{
    private readonly List<Pair> pairs = new();

    public void Initialize()
    {
        // Pairs are gathered only once they exist; if none are found, the search repeats on every
        // Step.
        if (pairs.Count > 0) return;
        foreach (var ink in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (!ink.name.StartsWith("GFL2 Thin Ink") || !ink.transform.parent) continue;
            var source = ink.transform.parent.GetComponent<SkinnedMeshRenderer>();
            if (!source) continue;
            pairs.Add(new()
            {
                source = source,
                ink = ink,
                shapes = source.sharedMesh ? source.sharedMesh.blendShapeCount : 0,
            });
        }
    }

    public void Step()
    {
        Initialize();
        foreach (var pair in pairs)
        {
            // Destroyed renderers are skipped but stay in the list.
            if (!pair.source || !pair.ink) continue;
            // A source that only casts shadows is hidden, so its ink is too.
            pair.ink.enabled = pair.source.enabled
                && pair.source.shadowCastingMode != ShadowCastingMode.ShadowsOnly;
            pair.ink.gameObject.layer = pair.source.gameObject.layer;
            // The blend shape count is re-cached only when the mesh changes.
            if (pair.ink.sharedMesh != pair.source.sharedMesh)
            {
                pair.ink.sharedMesh = pair.source.sharedMesh;
                pair.shapes = pair.source.sharedMesh ? pair.source.sharedMesh.blendShapeCount : 0;
            }
            // The bounds are copied so that the ink is culled with its source.
            pair.ink.localBounds = pair.source.localBounds;
            for (int i = 0; i < pair.shapes; i++)
            {
                float weight = pair.source.GetBlendShapeWeight(i);
                // Only changed weights are written, indexed by the count of the source's mesh,
                // which the ink now shares.
                if (pair.ink.GetBlendShapeWeight(i) != weight)
                    pair.ink.SetBlendShapeWeight(i, weight);
            }
        }
    }

    private void Awake() => Initialize();
    private void LateUpdate() => Step();

    /// <summary>
    /// shapes caches the source mesh's blend shape count, and it is 0 when there is no mesh.
    /// </summary>
    private class Pair
    {
        public SkinnedMeshRenderer source, ink;
        public int shapes;
    }
}
