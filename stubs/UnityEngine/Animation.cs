// Stand-in for Unity's Animator, RuntimeAnimatorController, HumanBodyBones and AnimatorCullingMode: parameters are stored by hash, bones are found by name, nothing is animated.
using System.Collections.Generic;

namespace UnityEngine
{
    // Unity's numbering for the bones the scripts ask for.
    public enum HumanBodyBones
    {
        Hips = 0,
        LeftUpperLeg = 1,
        RightUpperLeg = 2,
        LeftLowerLeg = 3,
        RightLowerLeg = 4,
        LeftFoot = 5,
        RightFoot = 6,
        Spine = 7,
        Chest = 8,
        LeftUpperArm = 13,
        RightUpperArm = 14,
        LeftLowerArm = 15,
        RightLowerArm = 16,
        LeftHand = 17,
        RightHand = 18,
        LeftThumbProximal = 24,
        LeftIndexProximal = 27,
        LeftMiddleProximal = 30,
        UpperChest = 54,
    }

    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1 }

    public class RuntimeAnimatorController : Object
    {
    }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

        [field: SerializeField] public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        [field: SerializeField] public bool applyRootMotion { get; set; }
        [field: SerializeField] public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.AlwaysAnimate;

        // A humanoid rig is one whose hierarchy has the hips bone.
        public bool isHuman => GetBoneTransform(HumanBodyBones.Hips) != null;

        // The bone is the descendant named after it (depth first), or null when the rig has none.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            return transform == null ? null : FindDescendant(transform, humanBoneId.ToString());
        }

        private static Transform FindDescendant(Transform parent, string boneName)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (child.name == boneName) return child;
                Transform deeper = FindDescendant(child, boneName);
                if (deeper != null) return deeper;
            }
            return null;
        }

        // CRC-32 of the name, so a hash is the same in every run, as Unity's is.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in System.Text.Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return unchecked((int)~crc);
        }

        public void SetFloat(int id, float value) => _floats[id] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;

        // No state machine consumes it, so a trigger stays set and reads back as a true bool.
        public void SetTrigger(int id) => _bools[id] = true;
    }
}
