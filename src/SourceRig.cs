using System.Collections.Generic;
using UnityEngine;

namespace REEmotes {
    // TooManyEmotes' humanoid emote skeleton as RigRetarget reads it: the live bones, their rest
    // rotations in the root's space and the height of the rest hips above the feet.
    internal sealed class SourceRig {
        // The humanoid bones RigRetarget maps, and those an emote can't do without.
        private static readonly HumanBodyBones[] Mapped = {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.Neck, HumanBodyBones.Head,
            HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes
        };
        private static readonly HashSet<HumanBodyBones> Required = new HashSet<HumanBodyBones> {
            HumanBodyBones.Hips, HumanBodyBones.Head,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot
        };

        public bool Valid { get; private set; }
        public string Problem { get; private set; }
        public Transform Root { get; private set; }
        public float HipsHeight { get; private set; }
        public string RestSource { get; private set; }

        private readonly Dictionary<HumanBodyBones, Transform> bones = new Dictionary<HumanBodyBones, Transform>();
        private Dictionary<HumanBodyBones, Quaternion> rest;
        // The ground point under the rest hips, in Root's local space.
        private Vector3 ground;

        public static SourceRig Build(Animator animator, GameObject skeletonPrefab) {
            var rig = new SourceRig();
            if (animator == null) {
                rig.Problem = "no animator";
                return rig;
            }
            rig.Root = animator.transform;
            foreach (var bone in Mapped) {
                var found = animator.GetBoneTransform(bone);
                if (found != null) rig.bones[bone] = found;
                else if (Required.Contains(bone)) {
                    rig.Problem = $"no {bone} bone";
                    return rig;
                }
            }

            // The prefab stands in its rest pose; where it lacks a bone, the live bones as they
            // stand now are the rest.
            var restRoot = rig.Root;
            var restBones = rig.bones;
            rig.RestSource = "live skeleton";
            if (skeletonPrefab != null) {
                var named = new Dictionary<HumanBodyBones, Transform>();
                foreach (var kv in rig.bones) {
                    var match = Find(skeletonPrefab.transform, kv.Value.name);
                    if (match == null) break;
                    named[kv.Key] = match;
                }
                if (named.Count == rig.bones.Count) {
                    restRoot = skeletonPrefab.transform;
                    restBones = named;
                    rig.RestSource = "skeleton prefab";
                }
            }

            var toRoot = Quaternion.Inverse(restRoot.rotation);
            rig.rest = new Dictionary<HumanBodyBones, Quaternion>();
            foreach (var kv in restBones) rig.rest[kv.Key] = toRoot * kv.Value.rotation;

            var hips = restRoot.InverseTransformPoint(restBones[HumanBodyBones.Hips].position);
            var lowest = Mathf.Min(restRoot.InverseTransformPoint(restBones[HumanBodyBones.RightFoot].position).y,
                restRoot.InverseTransformPoint(restBones[HumanBodyBones.LeftFoot].position).y);
            rig.ground = new Vector3(hips.x, lowest, hips.z);
            rig.HipsHeight = hips.y - lowest;
            // HipsHeight divides the retarget's hip offset, so hips at or below the feet are refused.
            if (rig.HipsHeight <= 1.0e-4f) {
                rig.Problem = "the hips are not above the feet";
                return rig;
            }
            rig.Valid = true;
            return rig;
        }

        // The same layout with the bones taken from the same-named transforms under another skeleton.
        public SourceRig Remap(Transform skeleton, string where) {
            var rig = new SourceRig {
                Root = Root, rest = rest, ground = ground, HipsHeight = HipsHeight, RestSource = RestSource
            };
            foreach (var kv in bones) {
                var match = Find(skeleton, kv.Value.name);
                if (match == null) {
                    rig.Problem = $"no {kv.Key} bone {where}";
                    return rig;
                }
                rig.bones[kv.Key] = match;
            }
            rig.Valid = Valid;
            rig.Problem = Problem;
            return rig;
        }

        public bool TryGet(HumanBodyBones bone, out Transform source, out Quaternion restRotation) {
            restRotation = Quaternion.identity;
            if (!bones.TryGetValue(bone, out source)) return false;
            restRotation = rest[bone];
            return true;
        }

        // The live hips in Root's local space, from the ground point under the rest hips.
        public Vector3 HipsFromGround() {
            return Root.InverseTransformPoint(bones[HumanBodyBones.Hips].position) - ground;
        }

        private static Transform Find(Transform under, string name) {
            if (under.name == name) return under;
            for (int i = 0; i < under.childCount; i++) {
                var found = Find(under.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }
}
