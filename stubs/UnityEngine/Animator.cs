// Stand-in for UnityEngine's Animator, Avatar and humanoid bone ids, written for this plugin's tests; not the engine.
using System;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    // The humanoid description shared by the prefab and its instances.
    public class Avatar : Object
    {
        public bool isHuman { get; internal set; }
    }

    public class Animator : Behaviour
    {
        // Indexed by HumanBodyBones; a serialized Transform array so Instantiate remaps it to the copy.
        [SerializeField] Transform[] m_HumanBones;
        [SerializeField] Avatar m_Avatar;

        public Avatar avatar { get => m_Avatar; set => m_Avatar = value; }
        public bool isHuman => m_Avatar && m_Avatar.isHuman;

        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone) throw new IndexOutOfRangeException("humanBoneId must be between 0 and LastBone - 1.");
            if (!isHuman || m_HumanBones == null) return null;
            Transform bone = m_HumanBones[(int)humanBoneId];
            return bone ? bone : null;
        }

        // Host side: the bundle reader maps a humanoid bone name to a transform of the prefab.
        internal void SetHumanBone(HumanBodyBones bone, Transform t)
        {
            if (bone < 0 || bone >= HumanBodyBones.LastBone) throw new ArgumentOutOfRangeException(nameof(bone));
            m_HumanBones ??= new Transform[(int)HumanBodyBones.LastBone];
            m_HumanBones[(int)bone] = t;
            if (!m_Avatar) m_Avatar = new Avatar { name = gameObject.name + "Avatar", isHuman = true };
        }
    }
}
