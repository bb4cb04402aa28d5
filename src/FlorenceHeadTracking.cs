/*
 * Bends a character's neck and head toward an attention direction every frame without fighting
 * other components that pose the same bones. Step reads the player and the config, asks
 * FlorenceAttention for a direction, and passes it to StepFromDirection. StepFromDirection smooths
 * a yaw, a pitch and a fade weight, then splits a capped world-space correction between the neck
 * and the head. Each step first undoes its own previous write, but only where a bone still holds
 * exactly that value. ResetAim clears the smoothed state when the component is disabled.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using ModelReplacement;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace FlorenceSuit;

// Remembers Florence's authored orientation: the pose at spawn is the neutral.
// LateUpdate runs after the Animator writes the pose.
[DefaultExecutionOrder(200)]
public class FlorenceHeadTracking : MonoBehaviour
{
    public PlayerControllerB Player;
    /// <summary>
    /// When null, the object's own rotation is the aim frame; Step overwrites this on every call.
    /// </summary>
    public Quaternion? WorldAimFrame;
    public bool TrackingEnabled = true;

    /// <summary>
    /// All angles are in degrees: the yaw and pitch limits clamp target angles, and
    /// MaximumCorrection caps the rotation applied in one step.
    /// </summary>
    public const float MaximumYaw = 50f;
    public const float MaximumUpPitch = 35f;
    public const float MaximumDownPitch = 45f;
    public const float MaximumCorrection = 55f;
    public const float NeckShare = 0.3f;

    private readonly FlorenceAttention attention = new FlorenceAttention();
    private Transform neck;
    private Transform head;
    private Quaternion headToLook;
    private Quaternion neckBase;
    private Quaternion headBase;
    private Quaternion neckApplied;
    private Quaternion headApplied;
    private Quaternion neutralNeck;
    private Quaternion neutralHead;
    private bool ready;
    private bool applied;
    private float yaw;
    private float pitch;
    private float aimWeight;
    private int previousFrame = int.MinValue;

    public bool HasAttentionTarget { get; private set; }
    public Vector3 AttentionDirection { get; private set; }
    public float CurrentYaw => yaw;
    public float CurrentPitch => pitch;
    public float LastCorrectionAngle { get; private set; }

    public bool Ready => ready;
    public Vector3 LookForward => ready ? head.rotation * headToLook * Vector3.forward
        : transform.forward;
    public Vector3 LookUp => ready ? head.rotation * headToLook * Vector3.up : transform.up;

    private void Awake() => Initialize();

    private void Initialize()
    {
        // Once both bones are found this returns at once; while they are missing, every Step and
        // StepFromDirection call searches again.
        if (ready) return;
        var transforms = GetComponentsInChildren<Transform>(true);
        var animator = GetComponentInChildren<Animator>();
        neck = animator && animator.isHuman
            ? animator.GetBoneTransform(HumanBodyBones.Neck) : null;
        head = animator && animator.isHuman
            ? animator.GetBoneTransform(HumanBodyBones.Head) : null;
        // The named bones are used when there is no humanoid Animator or when it has no Neck or
        // Head mapping.
        if (!neck) neck = transforms.FirstOrDefault(t => t.name == "DEF-spine.005");
        if (!head) head = transforms.FirstOrDefault(t => t.name == "DEF-spine.006");
        // The head must sit under the neck because it inherits the neck's rotation before its own
        // share is added.
        ready = neck && head && head.IsChildOf(neck);
        if (!ready) return;
        // At the spawn pose, LookForward equals transform.forward, and afterwards it follows the
        // head.
        headToLook = Quaternion.Inverse(head.rotation) * transform.rotation;
        neckBase = neutralNeck = neck.localRotation;
        headBase = neutralHead = head.localRotation;
    }

    private static bool Finite(float value)
        => !float.IsNaN(value) && !float.IsInfinity(value);
    private static bool Finite(Vector3 value)
        => Finite(value.x) && Finite(value.y) && Finite(value.z);
    private static bool SameRotation(Quaternion a, Quaternion b)
    {
        // q and -q are the same rotation, so b is negated when the dot product is negative before
        // the squared distance is compared.
        float sign = Quaternion.Dot(a, b) < 0 ? -1f : 1f, dx = a.x - sign * b.x,
              dy = a.y - sign * b.y, dz = a.z - sign * b.z, dw = a.w - sign * b.w;
        return dx * dx + dy * dy + dz * dz + dw * dw < 1e-9f;
    }

    // Put back only the exact local rotations written by the previous LateUpdate.
    // Anything else is another component's newer result, or a legitimate change.
    private void RestoreAppliedPose()
    {
        if (!ready || !applied) return;
        // A bone that something else has rewritten keeps that newer value, but applied is cleared
        // either way.
        if (SameRotation(neck.localRotation, neckApplied)) neck.localRotation = neckBase;
        if (SameRotation(head.localRotation, headApplied)) head.localRotation = headBase;
        applied = false;
    }

    // The correction spreads over the neck and head, capped at
    // MaximumCorrection. Each step restores only the exact rotations its
    // previous step applied and reads the rest live.
    public void StepFromDirection(Vector3 direction, float deltaTime, int frameToken, bool tracking = true)
    {
        Initialize();
        if (!ready) return;
        RestoreAppliedPose();
        // The bases are re-read after the restore, so they hold this frame's animated pose for the
        // next restore.
        neckBase = neck.localRotation;
        headBase = head.localRotation;

        // A zero, NaN or infinite direction drops hold: the targets then stay at the current
        // angles and only aimWeight fades to 0.
        bool hold = tracking && TrackingEnabled && Finite(direction) && direction.sqrMagnitude > 1e-8f;
        Quaternion frame = WorldAimFrame ?? transform.rotation;
        // Yaw and pitch follow their targets with an exponential lerp, once
        // per frame token; repeat calls in the same frame reuse the angles.
        if (previousFrame != frameToken)
        {
            previousFrame = frameToken;
            float targetYaw = yaw, targetPitch = pitch;
            if (hold)
            {
                // The yaw is atan2(x, z) and the pitch is the elevation: local (1, 0, 1) gives yaw
                // 45 and pitch 0, and a direction straight behind gives 180, clamped to 50.
                Vector3 local = Quaternion.Inverse(frame) * direction.normalized;
                targetYaw = Mathf.Clamp(
                    Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg,
                    -MaximumYaw, MaximumYaw);
                targetPitch = Mathf.Clamp(
                    Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg,
                    -MaximumDownPitch, MaximumUpPitch);
            }
            // With deltaTime 1/60 the blend is 1 - e^-0.167 ≈ 0.154. deltaTime is capped at 0.1,
            // so the blend never passes about 0.632, and a delta of zero or less freezes the
            // angles.
            float blend = 1f - Mathf.Exp(-Mathf.Clamp(deltaTime, 0f, 0.1f) * 10f);
            yaw = Mathf.Lerp(yaw, targetYaw, blend);
            pitch = Mathf.Lerp(pitch, targetPitch, blend);
            aimWeight = Mathf.Lerp(aimWeight, hold ? 1f : 0f, blend);
        }
        LastCorrectionAngle = 0f;
        // Returning here leaves the bones as restored, with no correction applied.
        if (!TrackingEnabled || aimWeight < 1e-6f) return;

        // Pitch is negated because a positive Euler X turns forward downward, while a positive
        // pitch here means up.
        Vector3 aimDirection = frame * Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
        Quaternion correction = Quaternion.FromToRotation(LookForward, aimDirection);
        // The correction is capped first and then scaled: a needed 80 degrees at weight 0.5
        // becomes 55 and then 27.5.
        correction = Quaternion.RotateTowards(Quaternion.identity, correction, MaximumCorrection);
        correction = Quaternion.Slerp(Quaternion.identity, correction, aimWeight);
        LastCorrectionAngle = Quaternion.Angle(Quaternion.identity, correction);
        // Both shares turn about the same axis and the head inherits the neck's 30 percent, so
        // together they give the full correction.
        neck.rotation = Quaternion.Slerp(Quaternion.identity, correction, NeckShare) * neck.rotation;
        head.rotation = Quaternion.Slerp(Quaternion.identity, correction, 1f - NeckShare) * head.rotation;
        // These are stored as local rotations, so RestoreAppliedPose can compare them exactly
        // against the next frame's values.
        neckApplied = neck.localRotation;
        headApplied = head.localRotation;
        applied = true;
    }

    public void Step()
    {
        TrackingEnabled = Plugin.HeadTracking.Value;
        // Tracking is off with no player, when disabled in the config, or when the player is dead
        // or not controlled.
        bool tracking = Player && TrackingEnabled
            && !Player.isPlayerDead && Player.isPlayerControlled;
        Initialize();
        WorldAimFrame = Player ? Player.transform.rotation : (Quaternion?)null;
        Vector3 frame = WorldAimFrame.GetValueOrDefault(transform.rotation) * Vector3.forward;
        Vector3 desired = frame;
        // Without tracking or bones, Resolve is skipped and desired stays the frame's forward, so
        // StepFromDirection fades the aim out.
        HasAttentionTarget = tracking && ready && attention.Resolve(
            Player, transform, head.position, frame, Time.unscaledTime, out desired);
        AttentionDirection = desired;
        if (!tracking) attention.Reset();
        // Time.frameCount is the token, so extra calls in the same frame reapply the correction
        // without integrating again.
        StepFromDirection(desired, Time.deltaTime, Time.frameCount, HasAttentionTarget);
    }

    public void PrepareNeutralTrackingPose()
    {
        Initialize();
        if (!ready) return;
        RestoreAppliedPose();
        // The neutral pose is the one captured by the first successful Initialize; the smoothed
        // yaw and pitch are kept.
        neck.localRotation = neutralNeck;
        head.localRotation = neutralHead;
    }

    private void LateUpdate() => Step();

    // Full reset for lifecycle events: restore any still-applied pose and
    // drop the integrated yaw and pitch.
    public void ResetAim()
    {
        RestoreAppliedPose();
        yaw = pitch = aimWeight = 0f;
        // No frame count equals int.MinValue, so the next step always integrates.
        previousFrame = int.MinValue;
        LastCorrectionAngle = 0f;
        HasAttentionTarget = false;
        attention.Reset();
    }

    private void OnDisable() => ResetAim();
}
