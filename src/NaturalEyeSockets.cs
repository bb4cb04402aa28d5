/*
 * Turns a direction into bounded eye angles and applies them to eye bones found on a model.
 * NaturalEyeMath converts a direction into yaw and pitch in degrees and fades them out for large
 * turns. It also clamps them to an ellipse, smooths them over time and rotates an eye from its
 * neutral pose. NaturalEyeSockets finds head and eye transforms once and derives a look frame from
 * the head. It aims both eyes, then caps each eye's rotation from neutral late in LateUpdate.
 */
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace FlorenceSuit
{
    /// <summary>Bounded natural gaze.</summary>
    public static class NaturalEyeMath
    {
        /// <summary>
        /// Limits are in degrees; the Morph values are blend shape weights at full deflection.
        /// Negative y means looking up.
        /// </summary>
        public const float YawLimit = 12f, UpLimit = 7f, DownLimit = 9f, SocketLimit = 12f, MorphHorizontal = 20f, MorphVertical = 15f;
        private static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }
        /// <summary>
        /// Non-finite input becomes zero. Each axis is clamped, then the pair is scaled onto an
        /// ellipse. For example, (12, 9) gives sqrt(1 + 1) ≈ 1.414 and becomes about (8.49, 6.36).
        /// </summary>
        public static Vector2 Clamp(Vector2 angles)
        {
            if (!Finite(angles.x) || !Finite(angles.y)) return Vector2.zero;
            float vertical = angles.y < 0f ? UpLimit : DownLimit;
            angles.x = Mathf.Clamp(angles.x, -YawLimit, YawLimit);
            angles.y = Mathf.Clamp(angles.y, -UpLimit, DownLimit);
            float normalized = Mathf.Sqrt((angles.x * angles.x) / (YawLimit * YawLimit) + (angles.y * angles.y) / (vertical * vertical));
            return normalized > 1f ? angles / normalized : angles;
        }
        public static Vector2 Target(Vector3 local)
        {
            // Zero for non-finite, near-zero or behind-the-frame (z <= 0) directions.
            if (!Finite(local.x) || !Finite(local.y) || !Finite(local.z) || local.sqrMagnitude < 1e-10f || local.z <= 0f)
                return Vector2.zero;
            float yaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * Mathf.Rad2Deg;
            float turn = Mathf.Max(Mathf.Abs(yaw), Mathf.Abs(pitch));
            // Full strength up to a 60° turn, fading to zero at 90°. A 75° yaw gives 0.5, so the
            // clamped 12° becomes 6°.
            float confidence = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(60f, 90f, turn));
            return Clamp(new Vector2(yaw, pitch)) * confidence;
        }
        public static Vector2 Smooth(Vector2 current, Vector2 target, float dt)
        {
            current = Clamp(current); target = Clamp(target);
            if (!Finite(dt) || dt <= 0f) return current;
            // dt is capped at 0.1 s; at 60 fps, response = 1 - e^(-0.2) ≈ 0.18 of the remaining
            // distance per frame.
            float response = 1f - Mathf.Exp(-Mathf.Min(dt, 0.1f) * 12f);
            return Clamp(Vector2.Lerp(current, target, response));
        }
        public static Vector2 Target(Vector3 direction, Vector3 forward, Vector3 up)
        {
            // A zero or degenerate frame (up parallel to forward) yields zero.
            if (forward.sqrMagnitude < 1e-8f || up.sqrMagnitude < 1e-8f || Vector3.Cross(up, forward).sqrMagnitude < 1e-8f) return Vector2.zero;
            return Target(Quaternion.Inverse(Quaternion.LookRotation(forward, up)) * direction);
        }
        public static void Apply(Transform eye, Quaternion neutral, Vector3 forward, Vector3 up, Vector2 angles)
        {
            if (!eye || !eye.parent) return;
            angles = Clamp(angles);
            var look = Quaternion.LookRotation(forward, up);
            var parentLook = Quaternion.Inverse(eye.parent.rotation) * look;
            // The angles are turned into the eye parent's space and applied on top of the neutral
            // pose, then capped at SocketLimit degrees from neutral.
            var clamped = parentLook * Quaternion.Euler(angles.y, angles.x, 0f) * Quaternion.Inverse(parentLook) * neutral;
            eye.localRotation = Quaternion.RotateTowards(neutral, clamped, SocketLimit);
        }
    }

    /// <summary>Native eye bones, independent of clone shape-key exposure.</summary>
    [DefaultExecutionOrder(10000)]
    public sealed class NaturalEyeSockets : MonoBehaviour
    {
        public Transform Left, Right, Head;
        public Quaternion LeftNeutral = Quaternion.identity, RightNeutral = Quaternion.identity;
        public Quaternion HeadToLook = Quaternion.identity;
        public bool Captured;

        /// <summary>
        /// Reuses an existing component and captures at most once.
        /// </summary>
        public static NaturalEyeSockets Ensure(GameObject model)
        {
            var sockets = model.GetComponent<NaturalEyeSockets>();
            if (!sockets) sockets = model.AddComponent<NaturalEyeSockets>();
            sockets.Capture(); return sockets;
        }
        private void Awake() { Capture(); }
        public void Capture()
        {
            if (Captured) return;
            var animator = GetComponentInChildren<Animator>(true);
            if (animator && animator.isHuman)
            {
                Head = animator.GetBoneTransform(HumanBodyBones.Head);
                Left = animator.GetBoneTransform(HumanBodyBones.LeftEye);
                Right = animator.GetBoneTransform(HumanBodyBones.RightEye);
            }
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                // "head.x" always wins; the two spine names are used only while no head has been
                // found. The named eye bones override the humanoid ones.
                if (t.name == "head.x" || (!Head && (t.name == "DEF-spine.006" || t.name == "spine.004"))) Head = t;
                if (t.name == "Skn_L_Eye") Left = t;
                if (t.name == "Skn_R_Eye") Right = t;
            }
            if (Left) LeftNeutral = Left.localRotation;
            if (Right) RightNeutral = Right.localRotation;
            Transform frame = null;
            foreach (var t in GetComponentsInChildren<Transform>(true)) if (t.name.EndsWith("GazeFrame", StringComparison.Ordinal)) { frame = t; break; }
            // Stores the offset from the head to a GazeFrame child, or to the model root, so
            // Forward and Up then follow the head.
            if (Head) HeadToLook = Quaternion.Inverse(Head.rotation) * (frame ? frame.rotation : transform.rotation);
            // Set even without a head bone, so the neutrals are read once; Forward and Up then
            // follow the model's own transform.
            Captured = true;
        }
        public Vector3 Forward { get { return Head ? Head.rotation * HeadToLook * Vector3.forward : transform.forward; } }
        public Vector3 Up { get { return Head ? Head.rotation * HeadToLook * Vector3.up : transform.up; } }
        private static void Limit(Transform eye, Quaternion neutral)
        {
            if (eye) eye.localRotation = Quaternion.RotateTowards(neutral, eye.localRotation, NaturalEyeMath.SocketLimit);
        }
        /// <summary>
        /// At order 10000 this runs after the face driver and other LateUpdates, capping each eye
        /// at 12° from neutral whatever rotated it.
        /// </summary>
        private void LateUpdate() { Capture(); Limit(Left, LeftNeutral); Limit(Right, RightNeutral); }
        public void Aim(Vector2 angles)
        {
            Capture();
            NaturalEyeMath.Apply(Left, LeftNeutral, Forward, Up, angles);
            NaturalEyeMath.Apply(Right, RightNeutral, Forward, Up, angles);
        }
    }
}
