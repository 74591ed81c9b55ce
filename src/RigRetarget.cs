/*
 * Builds a retargeting model for an Re4Rig skeleton and then, each frame, copies a SourceRig's
 * humanoid pose onto it. Build runs Construct, which finds the humanoid bones from the rig's ids
 * and its transform hierarchy. It works out a facing frame and an arms-out, legs-down T-pose, and
 * fills arrays indexed by each bone's slot in rigBones, with parents placed before children. Solve
 * turns the source's bone rotations into local targets for every slot, and Write applies those
 * targets, fully or blended by a weight. Solve, Write and Describe read arrays that only a
 * successful Construct allocates, so callers need Valid to be true.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using RE4Company;
using UnityEngine;

namespace REEmotes {
    /// <summary>
    /// Instances come only from Build, which sets Valid when Construct finishes and otherwise fills
    /// Problem.
    /// </summary>
    internal sealed class RigRetarget {
        // Re4Rig's bone id order.
        private const int IdHips = 0;
        private const int IdSpine = 1;
        private const int IdChest = 2;
        private const int IdNeck = 3;
        private const int IdHead = 4;

        private const int IdRightUpperArm = 7;
        private const int IdRightLowerArm = 8;
        private const int IdRightHand = 10;
        private const int IdLeftUpperArm = 13;
        private const int IdLeftLowerArm = 14;
        private const int IdLeftHand = 16;

        private const int IdRightUpperLeg = 18;
        private const int IdRightLowerLeg = 19;
        private const int IdRightFoot = 20;
        private const int IdRightToes = 21;
        private const int IdLeftUpperLeg = 22;
        private const int IdLeftLowerLeg = 23;
        private const int IdLeftFoot = 24;
        private const int IdLeftToes = 25;

        /// <summary>
        /// Reads Re4Rig's non-public instance field "rest" by reflection; if no such field exists
        /// this is null, and rest positions then fall back to localPosition.
        /// </summary>
        private static readonly FieldInfo RestField = typeof(Re4Rig).GetField("rest", BindingFlags.Instance | BindingFlags.NonPublic);

        public readonly Re4Rig Rig;
        public bool Valid { get; private set; }
        public string Problem { get; private set; }

        /// <summary>
        /// The object the whole skeleton hangs under; root bones' local values are expressed in its
        /// space.
        /// </summary>
        private Transform parent;
        private Transform[] rigBones;
        /// <summary>
        /// -1 for a bone directly under parent, otherwise the slot of its parent bone, which always
        /// has a smaller index because kept is sorted by depth.
        /// </summary>
        private int[] parentIndex;
        /// <summary>
        /// Local rotation and offset of each bone relative to its parent slot, or to parent for
        /// roots, in the aligned T-pose.
        /// </summary>
        private Quaternion[] tposeRotation;
        private Vector3[] tposePosition;
        /// <summary>
        /// Maps parent's local space into the character frame: forward along +z, up along +y, right
        /// along +x, with the lower sole at y = 0.
        /// </summary>
        private Quaternion frameRotation;
        private Vector3 framePosition;
        private int hipsIndex;
        /// <summary>
        /// Height of the hips above the lower foot in the T-pose, in parent's local units.
        /// </summary>
        private float hipsHeight;
        /// <summary>
        /// Parallel lists: humanBone[h] is carried by rigBones[humanIndex[h]], and humanRest[h] is
        /// that bone's T-pose rotation in the frame.
        /// </summary>
        private readonly List<HumanBodyBones> humanBone = new List<HumanBodyBones>();
        private readonly List<int> humanIndex = new List<int>();
        private Quaternion[] humanRest;
        /// <summary>
        /// The world arrays are scratch values in the character frame; the target arrays hold the
        /// local values Write applies.
        /// </summary>
        private Quaternion[] worldRotation;
        private Vector3[] worldPosition;
        private Quaternion[] targetRotation;
        private Vector3[] targetPosition;

        private RigRetarget(Re4Rig rig) {
            Rig = rig;
        }

        /// <summary>
        /// Never throws from Construct. Because step is passed by reference, the message names the
        /// phase that failed, e.g. "InvalidOperationException while mapping humanoid bones: no head
        /// bone". InvalidOperationException marks a rig that doesn't fit; any other exception is
        /// also logged in full.
        /// </summary>
        public static RigRetarget Build(Re4Rig rig) {
            var retarget = new RigRetarget(rig);
            var step = "starting";
            try {
                retarget.Construct(ref step);
                retarget.Valid = true;
            } catch (Exception error) {
                retarget.Problem = $"{error.GetType().Name} while {step}: {error.Message}";
                if (!(error is InvalidOperationException))
                    Plugin.Log.LogWarning("REEmotes setup error detail: " + error);
            }
            return retarget;
        }

        // Hips height in world units, with the parent's scale factored in.
        public float HipsHeightWorld() {
            // Gives 0 when Construct stopped before finding parent. Example: hipsHeight 0.9 with
            // lossyScale.y of -2 gives 1.8.
            return parent == null ? 0.0f : hipsHeight * Mathf.Abs(parent.lossyScale.y);
        }

        // Fits the source rig's current pose onto this rig, at most once per frame for the same
        // source.
        private int cachedFrame = -1;
        private SourceRig cachedSource;

        public void Solve(SourceRig source) {
            // A second call in the same frame with the same source object reuses the targets; a
            // new frame or a different source recomputes them.
            if (cachedFrame == Time.frameCount && ReferenceEquals(cachedSource, source)) return;

            // Scales the source's hips offset from the ground by the ratio of hips heights.
            // Example: source HipsHeight 1.0, this rig 0.8, offset (0, 1.02, 0.1) gives (0, 0.816,
            // 0.08) in this rig's frame.
            var feet = source.HipsFromGround() * (hipsHeight / source.HipsHeight);
            // Removes the source root's rotation so poses are taken relative to the source
            // character's facing; the root rotation from TryGet is then divided out on the right.
            var worldToSource = Quaternion.Inverse(source.Root.rotation);
            // One entry per slot; bones the source can't supply stay null.
            var human = new Quaternion?[rigBones.Length];

            for (int h = 0; h < humanIndex.Count; h++) {
                if (!source.TryGet(humanBone[h], out var src, out var root)) continue;
                var world = worldToSource * src.rotation * Quaternion.Inverse(root);
                // Multiplying by the T-pose rotation makes an identity source rotation reproduce
                // this rig's T-pose.
                human[humanIndex[h]] = world * humanRest[h];
            }

            // Parents come first, so worldRotation[p] and worldPosition[p] already hold this
            // frame's posed values.
            for (int i = 0; i < rigBones.Length; i++) {
                int p = parentIndex[i];
                var parentRot = p < 0 ? frameRotation : worldRotation[p];
                var parentPos = p < 0 ? framePosition : worldPosition[p];
                var inv = Quaternion.Inverse(parentRot);

                // Every bone but the hips keeps its T-pose offset.
                var pos = tposePosition[i];
                // The hips alone are placed at the scaled source position, converted into the
                // parent bone's local space.
                if (i == hipsIndex) pos = inv * (feet - parentPos);

                // Bones without a humanoid entry hold their T-pose local rotation.
                var rot = human[i].HasValue ? inv * human[i].Value : tposeRotation[i];

                // Stores the posed world values so the children later in this loop build on them.
                worldRotation[i] = parentRot * rot;
                worldPosition[i] = parentPos + parentRot * pos;
                targetRotation[i] = rot;
                targetPosition[i] = pos;
            }

            cachedFrame = Time.frameCount;
            cachedSource = source;
        }

        /// <summary>
        /// At weight 0.999 or above the targets are copied; otherwise each call moves the current
        /// locals that fraction of the way, e.g. 0.5 closes half the remaining gap, so repeated
        /// calls converge. Targets come from the last Solve.
        /// </summary>
        public void Write(float weight) {
            bool full = weight >= 0.999f;
            for (int i = 0; i < rigBones.Length; i++) {
                var bone = rigBones[i];
                // Destroyed transforms compare equal to null in Unity and are skipped.
                if (bone == null) continue;
                if (full) {
                    bone.localRotation = targetRotation[i];
                    bone.localPosition = targetPosition[i];
                } else {
                    bone.localRotation = Quaternion.Slerp(bone.localRotation, targetRotation[i], weight);
                    bone.localPosition = Vector3.Lerp(bone.localPosition, targetPosition[i], weight);
                }
            }
        }

        /// <summary>
        /// Produces one log line, e.g. "... 54 bones, hips 0.92 units above the feet. Humanoid map:
        /// Hips=pelvis, Spine=...".
        /// </summary>
        public string Describe() {
            var line = new StringBuilder();
            line.Append($"REEmotes rig '{Rig.name}': {rigBones.Length} bones, hips {hipsHeight:0.###} units above the feet. Humanoid map: ");
            for (int i = 0; i < humanIndex.Count; i++) {
                if (i > 0) line.Append(", ");
                line.Append(humanBone[i]).Append('=').Append(rigBones[humanIndex[i]].name);
            }
            return line.ToString();
        }

        /// <summary>
        /// Bones and Ids are parallel arrays and must have equal, nonzero length.
        /// </summary>
        private void Construct(ref string step) {
            var bones = Rig.Bones;
            var ids = Rig.Ids;
            if (bones == null || ids == null || bones.Length == 0 || bones.Length != ids.Length)
                throw new InvalidOperationException("the rig has no bone list");

            step = "reading the bone list";
            // The first bone listed for an id wins.
            var byId = new Dictionary<int, Transform>();
            var index = new Dictionary<Transform, int>();
            for (int i = 0; i < bones.Length; i++) {
                var candidate = bones[i];
                // A transform listed twice keeps its first index; null entries are skipped.
                if (candidate == null || index.ContainsKey(candidate)) continue;
                index[candidate] = i;
                if (!byId.ContainsKey(ids[i])) byId[ids[i]] = candidate;
            }

            step = "mapping humanoid bones";
            // Each limb bone and the head are required; a missing one ends setup with a message
            // such as "no right hand bone".
            var rightUpper = Need(Find(byId, IdRightUpperArm), "right upper arm");
            var rightForearm = Need(Find(byId, IdRightLowerArm), "right forearm");
            var rightHand = Need(Find(byId, IdRightHand), "right hand");
            var leftUpper = Need(Find(byId, IdLeftUpperArm), "left upper arm");
            var leftForearm = Need(Find(byId, IdLeftLowerArm), "left forearm");
            var leftHand = Need(Find(byId, IdLeftHand), "left hand");
            var rightThigh = Need(Find(byId, IdRightUpperLeg), "right thigh");
            var rightShin = Need(Find(byId, IdRightLowerLeg), "right shin");
            var rightFoot = Need(Find(byId, IdRightFoot), "right foot");
            var leftThigh = Need(Find(byId, IdLeftUpperLeg), "left thigh");
            var leftShin = Need(Find(byId, IdLeftLowerLeg), "left shin");
            var leftFoot = Need(Find(byId, IdLeftFoot), "left foot");
            var head = Need(Find(byId, IdHead), "head");

            // Hips, spine, chest and neck follow the skeleton that joins the limbs; the ids are
            // only used where they fit it.
            var hips = Common(Common(leftThigh, rightThigh), head);
            if (hips == null)
                throw new InvalidOperationException("legs and head don't share a parent bone");
            var spine = Find(byId, IdSpine);
            // The spine id is used only if it lies strictly between hips and head; otherwise the
            // child of hips on the path to the head is taken.
            if (spine == null || !IsStrictAncestor(hips, spine) || !IsStrictAncestor(spine, head))
                spine = ChildToward(hips, head);
            // A result equal to head means the head sits directly under the hips.
            if (spine == null || spine == head)
                throw new InvalidOperationException("no spine bone between hips and head");
            var chest = Find(byId, IdChest);
            // The chest id must lie strictly between spine and head, and the neck strictly between
            // chest (or spine) and head, or they are dropped.
            if (chest != null && !(IsStrictAncestor(spine, chest) && IsStrictAncestor(chest, head)))
                chest = null;
            var neck = Find(byId, IdNeck);
            var top = chest ?? spine;
            if (neck != null && !(IsStrictAncestor(top, neck) && IsStrictAncestor(neck, head)))
                neck = null;
            var trunkEnd = chest ?? spine;
            // Both upper arms must sit below the last trunk bone; if they only fit under the
            // spine, the chest is dropped and the neck rechecked against the spine.
            if (!IsStrictAncestor(trunkEnd, rightUpper) || !IsStrictAncestor(trunkEnd, leftUpper)) {
                // The arms may hang off the spine rather than the chest.
                if (chest != null && IsStrictAncestor(spine, rightUpper) && IsStrictAncestor(spine, leftUpper)) chest = null;
                trunkEnd = chest ?? spine;
                if (!IsStrictAncestor(trunkEnd, rightUpper) || !IsStrictAncestor(trunkEnd, leftUpper))
                    throw new InvalidOperationException("arms are not attached under the spine");
                if (neck != null && !IsStrictAncestor(trunkEnd, neck)) neck = null;
            }
            // A shoulder is the trunk's child on the way to the upper arm; it is dropped when that
            // child is the upper arm itself or also leads to the neck.
            var rightShoulder = ChildToward(trunkEnd, rightUpper);
            if (rightShoulder == rightUpper || (neck != null && IsAncestor(rightShoulder, neck))) rightShoulder = null;
            var leftShoulder = ChildToward(trunkEnd, leftUpper);
            if (leftShoulder == leftUpper || (neck != null && IsAncestor(leftShoulder, neck))) leftShoulder = null;

            // Chain needs strict ancestry, not direct parenthood, so extra bones between joints
            // are allowed.
            Chain(rightUpper, rightForearm, "right arm");
            Chain(rightForearm, rightHand, "right arm");
            Chain(leftUpper, leftForearm, "left arm");
            Chain(leftForearm, leftHand, "left arm");
            Chain(hips, rightThigh, "right leg");
            Chain(rightThigh, rightShin, "right leg");
            Chain(rightShin, rightFoot, "right leg");
            Chain(hips, leftThigh, "left leg");
            Chain(leftThigh, leftShin, "left leg");
            Chain(leftShin, leftFoot, "left leg");

            var rightToes = Find(byId, IdRightToes);
            // Toes are kept only when they are direct children of their foot.
            if (rightToes != null && rightToes.parent != rightFoot) rightToes = null;
            var leftToes = Find(byId, IdLeftToes);
            if (leftToes != null && leftToes.parent != leftFoot) leftToes = null;

            // Every bone kept hangs off the skeleton's shared parent object.
            step = "collecting bones";
            // Climbs from the hips while the parent is still a listed bone; the first unlisted
            // ancestor becomes parent.
            var ancestor = hips;
            while (ancestor.parent != null && index.ContainsKey(ancestor.parent)) ancestor = ancestor.parent;
            parent = ancestor.parent;
            if (parent == null) throw new InvalidOperationException("the skeleton has no parent object");

            var kept = new List<Transform>();
            foreach (var candidate in index.Keys) {
                var outer = candidate;
                while (outer.parent != null && index.ContainsKey(outer.parent)) outer = outer.parent;
                // A listed bone is kept only if its topmost listed ancestor sits directly under
                // that same parent.
                if (outer.parent == parent) kept.Add(candidate);
            }
            // Parents first.
            kept.Sort((a, b) => Depth(a).CompareTo(Depth(b)));

            step = "reading bind poses";
            // Local bind pose under the shared parent: mesh matrices where the rig has them,
            // otherwise the rig's rest offsets or local transform, walked down from the top.
            var restPos = new Dictionary<Transform, Vector3>();
            var restRot = new Dictionary<Transform, Quaternion>();
            // Fills only the bones that some skinned mesh binds.
            BindPoses(kept, restPos, restRot);

            var recordedRest = RestField?.GetValue(Rig) as Vector3[];
            step = "filling missing rest poses";
            foreach (var bone in kept) {
                if (restPos.ContainsKey(bone)) continue;
                var local = bone.localPosition;
                // A recorded rest offset is used when the rest array covers the bone's original
                // index in Bones; otherwise the current localPosition is used.
                if (recordedRest != null && index.TryGetValue(bone, out var i) && i < recordedRest.Length) local = recordedRest[i];
                if (bone.parent == parent) {
                    restPos[bone] = local;
                    restRot[bone] = Quaternion.identity;
                } else {
                    // The bone takes its parent's rest rotation and adds no rotation of its own;
                    // parents come first, so restPos[bone.parent] is already filled.
                    restPos[bone] = restPos[bone.parent] + restRot[bone.parent] * local;
                    restRot[bone] = restRot[bone.parent];
                }
            }

            step = "finding the character's facing";
            // Up runs from hips to head and side from left to right upper arm; side is made
            // perpendicular to up, and Cross(side, up) gives forward. For side (1,0,0) and up
            // (0,1,0) forward is (0,0,1).
            var up = restPos[head] - restPos[hips];
            var side = restPos[rightUpper] - restPos[leftUpper];
            if (up.sqrMagnitude < 1e-8f || side.sqrMagnitude < 1e-8f)
                throw new InvalidOperationException("the rest pose is degenerate");
            up.Normalize();
            side = Vector3.ProjectOnPlane(side, up).normalized;
            frameRotation = Quaternion.Inverse(Quaternion.LookRotation(Vector3.Cross(side, up).normalized, up));
            // Drops the hips along up to the lower foot's height; e.g. hips at 1.0 and feet at 0.1
            // along up moves the point down 0.9, and framePosition puts that point at the origin.
            var lowest = Mathf.Min(Vector3.Dot(restPos[rightFoot], up), Vector3.Dot(restPos[leftFoot], up));
            var grounded = restPos[hips] - up * (Vector3.Dot(restPos[hips], up) - lowest);
            framePosition = frameRotation * -grounded;

            step = "building the rest pose";
            rigBones = kept.ToArray();
            int count = rigBones.Length;
            var slot = new Dictionary<Transform, int>();
            for (int i = 0; i < count; i++) slot[rigBones[i]] = i;

            parentIndex = new int[count];
            tposeRotation = new Quaternion[count];
            tposePosition = new Vector3[count];
            worldRotation = new Quaternion[count];
            worldPosition = new Vector3[count];
            targetRotation = new Quaternion[count];
            targetPosition = new Vector3[count];
            for (int i = 0; i < count; i++) {
                var bone = rigBones[i];
                bool below = bone.parent == parent;
                parentIndex[i] = below ? -1 : slot[bone.parent];
                if (below) {
                    tposePosition[i] = restPos[bone];
                    tposeRotation[i] = restRot[bone];
                } else {
                    var parentRot = restRot[bone.parent];
                    // Offset and rotation are expressed in the parent's rest rotation, giving
                    // local values for Pose.
                    tposePosition[i] = Quaternion.Inverse(parentRot) * (restPos[bone] - restPos[bone.parent]);
                    tposeRotation[i] = Quaternion.Inverse(parentRot) * restRot[bone];
                }
            }
            hipsIndex = slot[hips];

            // Arms aim sideways and legs straight down, each bone against the result of the one
            // above it; the lower foot then sets the ground.
            step = "posing the T-pose";
            // Upper bones are aimed before lower ones, because Aim reposes the chain and each bone
            // then builds on its already aimed parent.
            Aim(slot[rightUpper], slot[rightForearm], Vector3.right);
            Aim(slot[rightForearm], slot[rightHand], Vector3.right);
            Aim(slot[leftUpper], slot[leftForearm], Vector3.left);
            Aim(slot[leftForearm], slot[leftHand], Vector3.left);
            Aim(slot[rightThigh], slot[rightShin], Vector3.down);
            Aim(slot[rightShin], slot[rightFoot], Vector3.down);
            Aim(slot[leftThigh], slot[leftShin], Vector3.down);
            Aim(slot[leftShin], slot[leftFoot], Vector3.down);
            Pose();
            // Straightening the legs moves the feet, so the frame is shifted until the lower sole
            // is at y = 0; e.g. soleY -0.05 raises the frame by 0.05, and Pose runs again.
            var soleY = Mathf.Min(worldPosition[slot[rightFoot]].y, worldPosition[slot[leftFoot]].y);
            framePosition -= Vector3.up * soleY;
            Pose();
            hipsHeight = worldPosition[hipsIndex].y;
            // Hips at or below the soles are rejected.
            if (hipsHeight <= 1.0e-4f) throw new InvalidOperationException("the hips are not above the feet");

            step = "recording the humanoid map";
            // Every humanoid bone the rig has, keyed to its slot in rigBones.
            Add(HumanBodyBones.Hips, hips, slot);
            Add(HumanBodyBones.Spine, spine, slot);
            Add(HumanBodyBones.Chest, chest, slot);
            Add(HumanBodyBones.Neck, neck, slot);
            Add(HumanBodyBones.Head, head, slot);
            Add(HumanBodyBones.RightShoulder, rightShoulder, slot);
            Add(HumanBodyBones.RightUpperArm, rightUpper, slot);
            Add(HumanBodyBones.RightLowerArm, rightForearm, slot);
            Add(HumanBodyBones.RightHand, rightHand, slot);
            Add(HumanBodyBones.LeftShoulder, leftShoulder, slot);
            Add(HumanBodyBones.LeftUpperArm, leftUpper, slot);
            Add(HumanBodyBones.LeftLowerArm, leftForearm, slot);
            Add(HumanBodyBones.LeftHand, leftHand, slot);
            Add(HumanBodyBones.RightUpperLeg, rightThigh, slot);
            Add(HumanBodyBones.RightLowerLeg, rightShin, slot);
            Add(HumanBodyBones.RightFoot, rightFoot, slot);
            Add(HumanBodyBones.RightToes, rightToes, slot);
            Add(HumanBodyBones.LeftUpperLeg, leftThigh, slot);
            Add(HumanBodyBones.LeftLowerLeg, leftShin, slot);
            Add(HumanBodyBones.LeftFoot, leftFoot, slot);
            Add(HumanBodyBones.LeftToes, leftToes, slot);

            humanRest = new Quaternion[humanIndex.Count];
            // Taken after the final Pose, so these are T-pose rotations in the character frame.
            for (int i = 0; i < humanIndex.Count; i++) humanRest[i] = worldRotation[humanIndex[i]];
        }

        /// <summary>
        /// Forward kinematics from the T-pose locals into the world arrays, in parent-first order.
        /// </summary>
        private void Pose() {
            for (int i = 0; i < rigBones.Length; i++) {
                int p = parentIndex[i];
                var parentRot = p < 0 ? frameRotation : worldRotation[p];
                var parentPos = p < 0 ? framePosition : worldPosition[p];
                worldRotation[i] = parentRot * tposeRotation[i];
                worldPosition[i] = parentPos + parentRot * tposePosition[i];
            }
        }

        /// <summary>
        /// Turns the bone by the smallest rotation that points it at its child along direction in
        /// the frame, and stores that as its new local rotation. The child's offset is unchanged,
        /// so the child follows. A zero-length bone is left as it is.
        /// </summary>
        private void Aim(int bone, int child, Vector3 direction) {
            Pose();
            var toChild = worldPosition[child] - worldPosition[bone];
            if (toChild.sqrMagnitude < 1.0e-10f) return;
            var target = Quaternion.FromToRotation(toChild.normalized, direction) * worldRotation[bone];
            int p = parentIndex[bone];
            var parentRot = p < 0 ? frameRotation : worldRotation[p];
            tposeRotation[bone] = Quaternion.Inverse(parentRot) * target;
        }

        /// <summary>
        /// Bones outside rigBones are ignored, so humanBone and humanIndex always grow together.
        /// </summary>
        private void Add(HumanBodyBones bone, Transform rigBone, IDictionary<Transform, int> slot) {
            if (rigBone != null && slot.TryGetValue(rigBone, out var i)) {
                humanBone.Add(bone);
                humanIndex.Add(i);
            }
        }

        private static Transform Find(IDictionary<int, Transform> byId, int id) {
            return byId.TryGetValue(id, out var bone) ? bone : null;
        }

        /// <summary>
        /// Searches renderers under the rig and, if it differs, under parent; a renderer can appear
        /// twice, and the first bind pose found for a bone wins.
        /// </summary>
        private void BindPoses(List<Transform> kept, Dictionary<Transform, Vector3> restPos, Dictionary<Transform, Quaternion> restRot) {
            var members = new HashSet<Transform>(kept);
            var toLocal = parent.worldToLocalMatrix;
            var renderers = new List<SkinnedMeshRenderer>();
            renderers.AddRange(Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            if (parent != Rig.transform) renderers.AddRange(parent.GetComponentsInChildren<SkinnedMeshRenderer>(true));
            foreach (var renderer in renderers) {
                if (renderer == null || renderer.sharedMesh == null) continue;
                var bones = renderer.bones;
                var binds = renderer.sharedMesh.bindposes;
                // Bind poses are used only when their count matches the renderer's bone list.
                if (bones == null || binds == null || binds.Length != bones.Length) continue;
                var rendererMatrix = toLocal * renderer.transform.localToWorldMatrix;
                for (int i = 0; i < bones.Length; i++) {
                    var bone = bones[i];
                    if (bone == null || !members.Contains(bone) || restPos.ContainsKey(bone)) continue;
                    // The inverse bind pose gives the bone's matrix in mesh space at bind time,
                    // and rendererMatrix carries it into parent's local space.
                    var local = rendererMatrix * binds[i].inverse;
                    restPos[bone] = local.GetColumn(3);
                    restRot[bone] = Rotation(local);
                }
            }
        }

        /// <summary>
        /// Uses only the directions of the z and y columns, so scale is ignored; a zero column
        /// yields identity.
        /// </summary>
        private static Quaternion Rotation(Matrix4x4 m) {
            Vector3 forward = m.GetColumn(2);
            Vector3 upward = m.GetColumn(1);
            if (forward.sqrMagnitude < 1.0e-12f || upward.sqrMagnitude < 1.0e-12f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, upward);
        }

        private static Transform Need(Transform bone, string what) {
            if (bone == null) throw new InvalidOperationException($"no {what} bone");
            return bone;
        }

        private static void Chain(Transform upper, Transform lower, string what) {
            if (!IsStrictAncestor(upper, lower)) throw new InvalidOperationException($"{what} bones are not chained");
        }

        private static int Depth(Transform t) {
            int depth = 0;
            for (var p = t.parent; p != null; p = p.parent) depth++;
            return depth;
        }

        /// <summary>
        /// A transform counts as its own ancestor here; IsStrictAncestor excludes that case and
        /// nulls.
        /// </summary>
        private static bool IsAncestor(Transform ancestor, Transform t) {
            for (var p = t; p != null; p = p.parent) if (p == ancestor) return true;
            return false;
        }

        private static bool IsStrictAncestor(Transform ancestor, Transform t) {
            return ancestor != null && t != null && ancestor != t && IsAncestor(ancestor, t);
        }

        private static Transform Common(Transform a, Transform b) {
            for (var p = a; p != null; p = p.parent) if (IsAncestor(p, b)) return p;
            return null;
        }

        /// <summary>
        /// Returns the ancestor of to, or to itself, whose parent is from; returns null when from
        /// is not above to.
        /// </summary>
        private static Transform ChildToward(Transform from, Transform to) {
            for (var p = to; p != null; p = p.parent) if (p.parent == from) return p;
            return null;
        }
    }
}
