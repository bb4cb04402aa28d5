using UnityEngine;

namespace FlorenceSuit;

/// <summary>
/// Per-face frame budget: runs every frame without a GarneNexLod, skips while the model is hidden,
/// and beyond the LOD distance runs once per interval with the skipped time handed back in dt.
/// </summary>
public struct GarneNexFaceBudget
{
    GarneNexLod lod;
    float accumulated;

    public bool Begin(Component owner, ref float dt, out bool hidden)
    {
        hidden = false;
        lod = GarneNexLod.Of(owner, lod);
        if (!lod) { accumulated = 0f; return true; }
        if (lod.Hidden)
        {
            hidden = true;
            accumulated = 0f;
            return false;
        }
        var interval = lod.UpdateInterval;
        accumulated += dt;
        if (accumulated < interval) return false;
        dt = accumulated;
        accumulated = 0f;
        return true;
    }
}
