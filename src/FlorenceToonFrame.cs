/*
 * Once a frame, after scripts of lower execution order, copies the forward direction of the child
 * named FlorenceGazeFrame into _GflFaceForward on every child skinned renderer whose name contains
 * _BodyFace. Initialize runs lazily; block is set last, so a second call returns at once. Without
 * that child, nothing is set.
 */
using System.Linq;
using UnityEngine;

namespace FlorenceSuit;

[DefaultExecutionOrder(400)]
public class FlorenceToonFrame : MonoBehaviour
{
    static readonly int Forward = Shader.PropertyToID("_GflFaceForward");
    Transform gaze;
    SkinnedMeshRenderer[] renderers;
    MaterialPropertyBlock block;

    public void Initialize()
    {
        if (block != null) return;
        gaze = GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "FlorenceGazeFrame");
        renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.Contains("_BodyFace")).ToArray();
        block = new MaterialPropertyBlock();
    }

    public void Step()
    {
        Initialize();
        if (!gaze) return;
        var f = gaze.forward;
        foreach (var renderer in renderers)
        {
            // Reading the renderer's block first keeps other values already set in it.
            renderer.GetPropertyBlock(block);
            block.SetVector(Forward, new Vector4(f.x, f.y, f.z, 0));
            renderer.SetPropertyBlock(block);
        }
    }

    void LateUpdate() => Step();
}
