using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using RE4Company;
using TooManyEmotes;
using UnityEngine;

namespace REEmotes.Example;

/// The host's part, as the mod loader, the game, TooManyEmotes and RE4Gameplay do it: the plug-in
/// loaded, one player wearing an RE4Gameplay character, and a frame that plays the emote's animation
/// and runs RE4Gameplay's bridge.
public sealed class Scene
{
  // TooManyEmotes' humanoid skeleton in T-pose, facing +Z: bone, parent, offset from the parent.
  private static readonly (HumanBodyBones Bone, HumanBodyBones Parent, float X, float Y, float Z)[] Humanoid =
  {
    (HumanBodyBones.Hips, HumanBodyBones.Hips, 0, 0.95f, 0),
    (HumanBodyBones.Spine, HumanBodyBones.Hips, 0, 0.15f, 0),
    (HumanBodyBones.Chest, HumanBodyBones.Spine, 0, 0.2f, 0),
    (HumanBodyBones.Neck, HumanBodyBones.Chest, 0, 0.2f, 0),
    (HumanBodyBones.Head, HumanBodyBones.Neck, 0, 0.1f, 0),
    (HumanBodyBones.RightShoulder, HumanBodyBones.Chest, 0.05f, 0.18f, 0),
    (HumanBodyBones.RightUpperArm, HumanBodyBones.RightShoulder, 0.1f, 0, 0),
    (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, 0.27f, 0, 0),
    (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, 0.25f, 0, 0),
    (HumanBodyBones.LeftShoulder, HumanBodyBones.Chest, -0.05f, 0.18f, 0),
    (HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftShoulder, -0.1f, 0, 0),
    (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, -0.27f, 0, 0),
    (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, -0.25f, 0, 0),
    (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, 0.09f, -0.05f, 0),
    (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, 0, -0.43f, 0),
    (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, 0, -0.42f, 0),
    (HumanBodyBones.RightToes, HumanBodyBones.RightFoot, 0, -0.05f, 0.12f),
    (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, -0.09f, -0.05f, 0),
    (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, 0, -0.43f, 0),
    (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, 0, -0.42f, 0),
    (HumanBodyBones.LeftToes, HumanBodyBones.LeftFoot, 0, -0.05f, 0.12f),
  };

  // The RE4Gameplay character: other names, longer bones, arms resting 45 degrees lower. Name, Re4Rig
  // id, parent (null: the rig), offset, rest turn about +Z in degrees.
  private static readonly (string Name, int Id, string Parent, float X, float Y, float Z, float Turn)[] Character =
  {
    ("pelvis", 0, null, 0, 1.05f, 0, 0), ("spine_01", 1, "pelvis", 0, 0.12f, 0, 0),
    ("spine_02", 2, "spine_01", 0, 0.22f, 0, 0), ("neck_01", 3, "spine_02", 0, 0.25f, 0, 0), ("head", 4, "neck_01", 0, 0.12f, 0, 0),
    ("clavicle_r", 6, "spine_02", 0.04f, 0.2f, 0, 0), ("upperarm_r", 7, "clavicle_r", 0.14f, 0, 0, -45),
    ("lowerarm_r", 8, "upperarm_r", 0.3f, 0, 0, 0), ("hand_r", 10, "lowerarm_r", 0.27f, 0, 0, 0),
    ("clavicle_l", 12, "spine_02", -0.04f, 0.2f, 0, 0), ("upperarm_l", 13, "clavicle_l", -0.14f, 0, 0, 45),
    ("lowerarm_l", 14, "upperarm_l", -0.3f, 0, 0, 0), ("hand_l", 16, "lowerarm_l", -0.27f, 0, 0, 0),
    ("thigh_r", 18, "pelvis", 0.1f, -0.05f, 0, 0), ("calf_r", 19, "thigh_r", 0, -0.48f, 0, 0),
    ("foot_r", 20, "calf_r", 0, -0.47f, 0, 0), ("ball_r", 21, "foot_r", 0, -0.05f, 0.14f, 0),
    ("thigh_l", 22, "pelvis", -0.1f, -0.05f, 0, 0), ("calf_l", 23, "thigh_l", 0, -0.48f, 0, 0),
    ("foot_l", 24, "calf_l", 0, -0.47f, 0, 0), ("ball_l", 25, "foot_l", 0, -0.05f, 0.14f, 0),
  };

  /// How far the emote lowers the hips, in the emote skeleton's units.
  public const float Dip = 0.09f;

  public readonly PlayerControllerB Player;
  public readonly EmoteControllerPlayer Emotes;
  public readonly Re4Rig Rig;
  public readonly Dictionary<string, Transform> Bones = new();
  public bool FirstPerson;
  private readonly Dictionary<HumanBodyBones, Transform> skeletonBones, metarigBones;

  /// Loads the plug-in as BepInEx does: a GameObject with the plug-in added, its config in Paths.ConfigPath.
  public static Plugin LoadPlugin() => new GameObject("BepInEx_Manager").AddComponent<Plugin>();

  public Scene(string character = "Leon", ulong clientId = 0)
  {
    if (TooManyEmotes.Plugin.humanoidSkeletonPrefab == null)
    {
      var prefab = new GameObject("HumanoidSkeleton");
      BuildHumanoid(prefab.transform);
      TooManyEmotes.Plugin.humanoidSkeletonPrefab = prefab;
    }

    var playerObject = new GameObject("Player" + clientId);
    Player = playerObject.AddComponent<PlayerControllerB>();
    Player.playerUsername = character + "'s player";
    Player.actualClientId = clientId;

    var skeleton = Child("HumanoidSkeleton", playerObject.transform);
    var animator = skeleton.gameObject.AddComponent<Animator>();
    skeletonBones = BuildHumanoid(skeleton);
    foreach (var kv in skeletonBones) animator.humanBones[kv.Key] = kv.Value;
    Emotes = playerObject.AddComponent<EmoteControllerPlayer>();
    Emotes.playerController = Player;
    Emotes.animator = animator;
    Emotes.humanoidSkeleton = skeleton;
    Emotes.propsParent = Child("EmoteProps", skeleton);
    Emotes.metarig = Child("metarig", playerObject.transform);
    metarigBones = BuildHumanoid(Emotes.metarig);
    EmoteControllerPlayer.allPlayerEmoteControllers[Player] = Emotes;

    Rig = Child(character, playerObject.transform).gameObject.AddComponent<Re4Rig>();
    var bones = new Transform[Character.Length];
    for (int i = 0; i < bones.Length; i++)
    {
      var c = Character[i];
      bones[i] = Bones[c.Name] = Child(c.Name, c.Parent == null ? Rig.transform : Bones[c.Parent]);
      bones[i].localPosition = new Vector3(c.X, c.Y, c.Z);
      bones[i].localRotation = Quaternion.AngleAxis(c.Turn, Vector3.forward);
    }
    Rig.Bones = bones;
    Rig.Ids = Array.ConvertAll(Character, c => c.Id);
    Rig.Record();
    // The body mesh is bound to the bones as they stand now, its rest.
    var body = Child("body", Rig.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
    body.bones = bones;
    body.sharedMesh = new Mesh { bindposes = Array.ConvertAll(bones, b => b.worldToLocalMatrix * body.transform.localToWorldMatrix) };
  }

  public Transform Emote(HumanBodyBones bone) => Emotes.animator.GetBoneTransform(bone);

  /// One frame: the engine's clock, the emote's animation (TooManyEmotes' on its skeleton, the game's
  /// own on the metarig), then RE4Gameplay's bridge as RE4Gameplay calls it.
  public void Frame(float seconds = 0.05f)
  {
    Time.Step(seconds);
    if (Emotes.isPerformingEmote) Wave(skeletonBones);
    else if (Player.performingEmote) Wave(metarigBones);
    NativePoseBridge.Apply(Player, Rig, NativeInteractions.For(Player), FirstPerson);
  }

  /// The emote's animation: the right arm raised and waving, the hips dipped.
  private static void Wave(Dictionary<HumanBodyBones, Transform> skeleton)
  {
    skeleton[HumanBodyBones.Hips].localPosition = new Vector3(0, 0.95f - Dip, 0);
    skeleton[HumanBodyBones.RightUpperArm].localRotation = Quaternion.AngleAxis(80, Vector3.forward);
    skeleton[HumanBodyBones.RightLowerArm].localRotation = Quaternion.AngleAxis(20 + 25 * MathF.Sin(Time.time * 8), Vector3.forward);
  }

  private static Dictionary<HumanBodyBones, Transform> BuildHumanoid(Transform root)
  {
    var made = new Dictionary<HumanBodyBones, Transform>();
    foreach (var b in Humanoid)
    {
      made[b.Bone] = Child(b.Bone.ToString(), b.Bone == b.Parent ? root : made[b.Parent]);
      made[b.Bone].localPosition = new Vector3(b.X, b.Y, b.Z);
    }
    return made;
  }

  private static Transform Child(string name, Transform parent)
  {
    var t = new GameObject(name).transform;
    t.parent = parent;
    return t;
  }
}
