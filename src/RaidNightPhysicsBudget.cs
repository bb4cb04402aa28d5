using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace FlorenceSuit;

/// <summary>
/// Frame budget for a bone simulation, read from the owner's GarneNexLod. Skips while the model is
/// hidden and resets the simulation on the first visible frame; beyond the LOD distance it runs once
/// per interval with the skipped time handed back, and holds the last simulated pose in between.
/// </summary>
public sealed class RaidNightPhysicsBudget
{
    readonly Component owner;
    readonly Transform[] bones;
    readonly Action reset;
    readonly bool positions;
    readonly Quaternion[] rotations;
    readonly Vector3[] localPositions;
    GarneNexLod lod;
    float accumulated;
    bool wasHidden;
    bool captured;

    public RaidNightPhysicsBudget(Component owner, IEnumerable<Transform> bones, Action reset, bool positions)
    {
        this.owner = owner;
        this.bones = bones?.ToArray() ?? new Transform[0];
        this.reset = reset;
        this.positions = positions;
        rotations = new Quaternion[this.bones.Length];
        localPositions = positions ? new Vector3[this.bones.Length] : null;
    }

    /// <summary>True when this frame should be simulated, with elapsed set to the time to simulate.</summary>
    public bool Begin(ref float elapsed)
    {
        lod = GarneNexLod.Of(owner, lod);
        if (!lod) { accumulated = 0f; return Resume(); }
        if (lod.Hidden)
        {
            wasHidden = true;
            accumulated = 0f;
            return false;
        }
        if (wasHidden) return Resume();
        accumulated += elapsed;
        if (accumulated < lod.UpdateInterval)
        {
            Restore();
            return false;
        }
        elapsed = accumulated;
        accumulated = 0f;
        return true;
    }

    /// <summary>Stores the simulated pose that skipped frames write back.</summary>
    public void Capture()
    {
        for (var i = 0; i < bones.Length; i++)
        {
            if (!bones[i]) continue;
            rotations[i] = bones[i].localRotation;
            if (positions) localPositions[i] = bones[i].localPosition;
        }
        captured = true;
    }

    bool Resume()
    {
        // The first visible frame after hiding starts again from rest.
        if (wasHidden)
        {
            wasHidden = false;
            accumulated = 0f;
            reset?.Invoke();
        }
        return true;
    }

    void Restore()
    {
        if (!captured) return;
        for (var i = 0; i < bones.Length; i++)
        {
            if (!bones[i]) continue;
            bones[i].localRotation = rotations[i];
            if (positions) bones[i].localPosition = localPositions[i];
        }
    }
}
