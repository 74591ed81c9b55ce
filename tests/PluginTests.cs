/*
 * Loads the plug-in once through a static host and drives it frame by frame on Scene objects. The
 * tests check that emotes are retargeted onto an RE4 character rig, and that blend-in, prop
 * scaling, emote-state repair and rig logging behave as set. Config entries, the captured console
 * and Time are static and shared by all tests, so parallel runs are switched off. Each test's
 * constructor empties the log, so a test reads only what it caused. Dispose then puts every
 * setting back before the next test.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using RE4Company;
using REEmotes.Example;
using TooManyEmotes;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace REEmotes.Tests;

/// The plug-in loaded once per run, as the start loads it, with a config file that sets BlendInSeconds
/// to 0; the console, where the plug-in logs, is kept for the tests to read.
internal static class Host
{
  /// <summary>
  /// Every Console.WriteLine lands here once the static constructor redirects the console, which is
  /// how the plug-in's ManualLogSource output reaches the tests.
  /// </summary>
  private static readonly StringWriter console = new();
  public static readonly REEmotes.Plugin Plugin;
  public static readonly string LoadLog, ConfigFile;
  public static readonly float LoadedBlend;

  /// <summary>
  /// Runs on the first touch of Host, which is the first test's constructor calling Log.
  /// </summary>
  static Host()
  {
    // This must be set before the plug-in is created, because BaseUnityPlugin builds its config
    // path from Paths.ConfigPath. The new Guid gives each run an empty folder, so no earlier file
    // leaks in.
    Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "reemotes-tests-" + Guid.NewGuid().ToString("N"));
    ConfigFile = Path.Combine(Paths.ConfigPath, REEmotes.Plugin.Guid + ".cfg");
    Directory.CreateDirectory(Paths.ConfigPath);
    // The file is written before loading so ConfigFile reads it rather than creating a fresh one.
    // It holds only BlendInSeconds, which leaves every other setting for Bind to add.
    File.WriteAllText(ConfigFile, "[General]\nBlendInSeconds = 0\n");
    // The console is redirected before loading so the load messages are captured into LoadLog.
    Console.SetOut(console);
    Plugin = Scene.LoadPlugin();
    LoadedBlend = REEmotes.Plugin.BlendInSeconds.Value;
    LoadLog = Log();
  }

  /// What was logged since the last call.
  public static string Log()
  {
    // Clearing the StringWriter's builder makes the next call return only the text logged after
    // this one.
    var text = console.ToString();
    console.GetStringBuilder().Clear();
    return text;
  }
}

public class PluginTests : IDisposable
{
  /// <summary>
  /// This one emote is shared by every test that starts an emote.
  /// </summary>
  private static readonly UnlockableEmote Wave = new() { emoteName = "Wave" };

  /// <summary>
  /// Discards output from earlier tests, and on the first test also triggers the host load, whose
  /// log is already saved in LoadLog.
  /// </summary>
  public PluginTests() => Host.Log();

  /// <summary>
  /// Setting a Value in the config stub never writes the file, so this only resets the shared
  /// in-memory entries that tests flip. BlendInSeconds goes back to 0, matching the config file.
  /// </summary>
  public void Dispose()
  {
    REEmotes.Plugin.Enabled.Value = true;
    REEmotes.Plugin.BlendInSeconds.Value = 0f;
    REEmotes.Plugin.ScaleEmoteProps.Value = true;
    REEmotes.Plugin.VanillaEmotes.Value = true;
    REEmotes.Plugin.RepairEmoteState.Value = true;
    REEmotes.Plugin.LogRig.Value = false;
  }

  /// <summary>
  /// The emote starts here, but nothing is posed until the scene's first Frame.
  /// </summary>
  private static Scene Emoting(string character)
  {
    var s = new Scene(character);
    s.Emotes.PerformEmote(Wave);
    return s;
  }

  /// <summary>
  /// A right hand more than 0.2 units above the head is the sign that the emote's raised arm
  /// reached the character.
  /// </summary>
  private static bool HandOverHead(Scene s) => s.Bones["hand_r"].position.y > s.Bones["head"].position.y + 0.2f;

  /// <summary>
  /// Tests compare the right upper arm against this turn to prove nothing changed it. It is what
  /// the tests expect that bone to keep when no emote pose is applied.
  /// </summary>
  private static Quaternion RestTurn => Quaternion.AngleAxis(-45, Vector3.forward);

  // At full weight the hips dip by the emote's dip times RE hips 1.0 / emote hips 0.9.
  private static float Weight(Scene s) => (1.05f - s.Bones["pelvis"].position.y) / (Scene.Dip / 0.9f);

  /// <summary>
  /// Regex.Escape makes the text match literally, so quotes or dots in a message are not read as
  /// patterns.
  /// </summary>
  private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

  [Fact]
  public void Load_ReadsTheConfigFile_WritesMissingSettings_HooksBothModsAndSaysReady()
  {
    // LoadLog is captured straight after loading, before any test's constructor clears the
    // console.
    Assert.Contains("REEmotes 1.1.1 ready", Host.LoadLog);
    Assert.Equal(0f, Host.LoadedBlend);
    // LogRig was missing from the written file, so Bind must have added it with its default.
    Assert.Contains("LogRig = false", File.ReadAllText(Host.ConfigFile));
    // Exactly one prefix and one postfix show Apply was patched once, not once per load path.
    var apply = Harmony.GetPatchInfo(AccessTools.Method(typeof(NativePoseBridge), "Apply"));
    Assert.Single(apply.Prefixes);
    Assert.Single(apply.Postfixes);
    // These hooks are checked only by owner: each must carry a patch registered under the
    // plug-in's Guid.
    foreach (var method in new[] { AccessTools.Method(typeof(NativeInteractions), "For"), AccessTools.Method(typeof(NativePoseBridge), "Forget"),
      AccessTools.Method(typeof(NativePoseBridge), "Clear"), AccessTools.Method(typeof(EmoteController), "StopPerformingEmote"),
      AccessTools.Method(typeof(EmoteController), "ResetPerformingEmote") })
      Assert.Contains(REEmotes.Plugin.Guid, Harmony.GetPatchInfo(method).Owners);
  }

  [Fact]
  public void Retarget_RaisesTheCharactersRightArm_ScalesTheHips_AndPutsTheRigBack()
  {
    var s = Emoting("retarget");
    s.Frame();
    Assert.True(HandOverHead(s));
    // The emote leaves the left arm out straight, so the character's lowered left arm comes up level.
    Assert.Equal(s.Bones["upperarm_l"].position.y, s.Bones["hand_l"].position.y, 3);
    // With BlendInSeconds at 0 from the config file, the very first frame already poses at full
    // weight.
    Assert.Equal(1f, Weight(s), 3);
    // The rig's own transform must be back at the origin after posing, so retargeting leaves no
    // offset behind.
    Assert.Equal(Vector3.zero, s.Rig.transform.localPosition);
  }

  [Theory]
  [InlineData("disabled")]
  [InlineData("first person")]
  [InlineData("shared rig")]
  [InlineData("ladder policy")]
  [InlineData("no emote")]
  public void Retarget_LeavesRE4GameplaysPoseAlone(string when)
  {
    // The "no emote" case builds the scene without starting Wave. Every other case starts it, then
    // sets one blocking condition before the only Frame.
    var s = when == "no emote" ? new Scene(when) : Emoting(when);
    REEmotes.Plugin.Enabled.Value = when != "disabled";
    s.FirstPerson = when == "first person";
    // A rig whose SharedRig is itself stands for the shared-rig case.
    if (when == "shared rig") s.Rig.SharedRig = s.Rig;
    s.Player.isClimbingLadder = when == "ladder policy";
    s.Frame();
    Assert.Equal(RestTurn, s.Bones["upperarm_r"].localRotation);
  }

  [Fact]
  public void Retarget_SkeletonWithoutALeftFoot_WarnsOnceAndLeavesTheCharacterToRE4Gameplay()
  {
    var s = new Scene("no foot");
    // Only the emote skeleton's humanoid map loses the bone; the RE4 rig is untouched.
    s.Emotes.animator.humanBones.Remove(HumanBodyBones.LeftFoot);
    s.Emotes.PerformEmote(Wave);
    s.Frame();
    // The second frame shows the warning is not repeated and no retry succeeds.
    s.Frame();
    Assert.Equal(1, Count(Host.Log(), "no LeftFoot bone"));
    Assert.Equal(RestTurn, s.Bones["upperarm_r"].localRotation);
  }

  [Theory]
  [InlineData("hand", "no right hand bone")]
  [InlineData("chain", "right arm bones are not chained")]
  [InlineData("hips", "the hips are not above the feet")]
  public void Retarget_UnusableRig_WarnsOnceAndIsNotRebuilt(string fault, string problem)
  {
    var s = Emoting("refused " + fault);
    // Giving the hand bone an id of 99 leaves no bone with the right hand's id.
    if (fault == "hand") s.Rig.Ids[Array.IndexOf(s.Rig.Bones, s.Bones["hand_r"])] = 99;
    // Re-parenting skips the forearm, so the hand no longer hangs below the upper arm through the
    // expected chain.
    if (fault == "chain") s.Bones["hand_r"].parent = s.Bones["upperarm_r"];
    // With no mesh, the rest pose comes from the recorded rest, as the rest-source test shows.
    // Here the thighs sit 0.05 above the pelvis and the calves and feet sit at their parents, so
    // the feet end up above the hips.
    if (fault == "hips")
    {
      s.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh = null;
      s.Bones["thigh_r"].localPosition = s.Bones["thigh_l"].localPosition = new Vector3(0, 0.05f, 0);
      foreach (var leg in new[] { "calf_r", "foot_r", "calf_l", "foot_l" }) s.Bones[leg].localPosition = Vector3.zero;
      // Record stores this bent layout as the rig's rest, which the retargeter then reads.
      s.Rig.Record();
    }
    s.Frame();
    // Two frames with one warning show the refused rig is remembered and not built again.
    s.Frame();
    Assert.Equal(1, Count(Host.Log(), problem));
    Assert.Equal(RestTurn, s.Bones["upperarm_r"].localRotation);
  }

  [Fact]
  public void RigRetarget_TakesItsRestFromBindPoses_ThenRe4RigsRest_ThenLocalPositions()
  {
    var s = new Scene("rest sources");
    void Calves(float y) => s.Bones["calf_r"].localPosition = s.Bones["calf_l"].localPosition = new Vector3(0, y, 0);
    // The recorded rest keeps calves at -0.68, while the live bones are then moved to -0.88.
    Calves(-0.68f);
    s.Rig.Record();
    Calves(-0.88f);
    // Bind poses come first and ignore both calf settings, so the height is 1.0.
    Assert.Equal(1.0f, RigRetarget.Build(s.Rig).HipsHeightWorld(), 3);
    // With the mesh gone, the recorded rest is used: 1.2. Lowering the calves by a further 0.2
    // gives 1.4 from the live positions, the last fallback.
    s.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].sharedMesh = null;
    Assert.Equal(1.2f, RigRetarget.Build(s.Rig).HipsHeightWorld(), 3);
    // A new Re4Rig with the same bones and ids that was never Recorded has no stored rest. It sits
    // on the same object, so it finds the same mesh-less renderer and falls back to live local
    // positions.
    var bare = s.Rig.gameObject.AddComponent<Re4Rig>();
    bare.Bones = s.Rig.Bones;
    bare.Ids = s.Rig.Ids;
    Assert.Equal(1.4f, RigRetarget.Build(bare).HipsHeightWorld(), 3);
  }

  [Fact]
  public void SourceRig_TakesItsRestFromThePrefab_ElseTheLiveBones_AndRefusesHipsNotAboveTheFeet()
  {
    var s = new Scene("source rest");
    var animator = s.Emotes.animator;
    // Hips raised by 0.1 on legs grown by 0.2: the prefab's rest doesn't see the legs, the live one does.
    s.Emote(HumanBodyBones.Hips).localPosition = new Vector3(0, 1.05f, 0);
    s.Emote(HumanBodyBones.LeftLowerLeg).localPosition = s.Emote(HumanBodyBones.RightLowerLeg).localPosition = new Vector3(0, -0.63f, 0);
    var prefab = SourceRig.Build(animator, TooManyEmotes.Plugin.humanoidSkeletonPrefab);
    Assert.Equal("skeleton prefab", prefab.RestSource);
    Assert.Equal(0.9f, prefab.HipsHeight, 4);
    Assert.Equal(1.0f, prefab.HipsFromGround().y, 4);
    // A prefab with none of the bones forces the live skeleton as the rest source.
    var live = SourceRig.Build(animator, new GameObject("a prefab without the bones"));
    Assert.Equal("live skeleton", live.RestSource);
    Assert.Equal(1.1f, live.HipsHeight, 4);
    Assert.Equal(1.1f, live.HipsFromGround().y, 4);
    // Moving the upper legs 1.2 up puts them above the hips, which makes the rig invalid whatever
    // the prefab.
    s.Emote(HumanBodyBones.LeftUpperLeg).localPosition = s.Emote(HumanBodyBones.RightUpperLeg).localPosition = new Vector3(0, 1.2f, 0);
    var upside = SourceRig.Build(animator, null);
    Assert.False(upside.Valid);
    Assert.Equal("the hips are not above the feet", upside.Problem);
  }

  [Fact]
  public void BlendIn_RisesLinearly_AndStartsAgainAfterAGapOrWithAnotherController()
  {
    REEmotes.Plugin.BlendInSeconds.Value = 0.2f;
    var s = Emoting("blend");
    // The first frame after the emote starts is at weight 0.
    s.Frame();
    Assert.Equal(0f, Weight(s), 3);
    s.Frame();
    Assert.Equal(0.25f, Weight(s), 3);
    // Time advances only through Time.Step, so each Frame without a Step happens at the same time.
    Time.Step(0.05f);
    s.Frame();
    Assert.Equal(0.75f, Weight(s), 3);
    // Two steps with no Frame between them leave a gap, after which the blend starts again from 0.
    for (int i = 0; i < 2; i++) Time.Step(0.05f);
    s.Frame();
    Assert.Equal(0f, Weight(s), 3);
    s.Frame();
    // A second controller with the same animator and skeleton replaces the first in the player
    // map. The blend must restart for it even though the emote looks the same.
    var other = s.Player.gameObject.AddComponent<EmoteControllerPlayer>();
    (other.animator, other.humanoidSkeleton, other.playerController) = (s.Emotes.animator, s.Emotes.humanoidSkeleton, s.Player);
    EmoteControllerPlayer.allPlayerEmoteControllers[s.Player] = other;
    other.PerformEmote(Wave);
    s.Frame();
    Assert.Equal(0f, Weight(s), 3);
    // Setting the blend back to 0 mid-emote jumps straight to full weight on the next frame.
    REEmotes.Plugin.BlendInSeconds.Value = 0f;
    s.Frame();
    Assert.Equal(1f, Weight(s), 3);
  }

  [Fact]
  public void VanillaEmote_DrivesTheCharacterFromTheMetarig_WhenVanillaEmotesIsOn()
  {
    var s = new Scene("vanilla");
    // The player is marked as emoting with no emote started on the controller, which is the
    // vanilla path driven from the metarig.
    s.Player.performingEmote = true;
    s.Frame();
    Assert.True(HandOverHead(s));
    // The same scene stops being posed as soon as VanillaEmotes is off.
    REEmotes.Plugin.VanillaEmotes.Value = false;
    s.Frame();
    Assert.Equal(RestTurn, s.Bones["upperarm_r"].localRotation);
  }

  [Fact]
  public void VanillaEmote_MetarigWithoutALeftHand_IsRefusedByName()
  {
    var s = new Scene("vanilla no hand");
    // Renaming the metarig's LeftHand bone shows the vanilla skeleton's bones are found by name.
    Array.Find(s.Emotes.metarig.GetComponentsInChildren<Transform>(true), t => t.name == "LeftHand").name = "Glove";
    s.Player.performingEmote = true;
    s.Frame();
    Assert.Contains("no LeftHand bone on Lethal Company's skeleton", Host.Log());
    Assert.Equal(RestTurn, s.Bones["upperarm_r"].localRotation);
  }

  [Fact]
  public void Props_ScaleByTheRatioOfHipHeights_AndComeBackOnStopResetClearAndUnload()
  {
    var s = new Scene("props");
    var props = s.Emotes.propsParent;
    // A prop scale of 2 must come back exactly after each undo, so the plug-in has to remember it,
    // not recompute it.
    props.localScale = new Vector3(2, 2, 2);
    // Each undo starts a fresh emote first. Destroying the plug-in is last, so the earlier undos
    // run with the plug-in alive.
    foreach (var undo in new Action[] { s.Emotes.StopPerformingEmote, s.Emotes.ResetPerformingEmote, NativePoseBridge.Clear,
      () => UnityEngine.Object.Destroy(Host.Plugin) })
    {
      s.Emotes.PerformEmote(Wave);
      s.Frame();
      s.Frame();
      // 2 times the hips ratio 1.0 / 0.9 gives about 2.222.
      Assert.Equal(2f / 0.9f, props.localScale.x, 3);
      undo();
      Assert.Equal(2f, props.localScale.x);
    }
  }

  [Theory]
  [InlineData(10f, 3f)]
  [InlineData(0.1f, 0.5f)]
  public void Props_ScaleIsClampedToHalfToThree(float rigScale, float propScale)
  {
    var s = Emoting("props scale " + rigScale);
    // A rig scaled 10 gives a hips ratio of 10 / 0.9, about 11.1, clamped to 3. A scale of 0.1
    // gives about 0.111, clamped to 0.5.
    s.Rig.transform.localScale = Vector3.one * rigScale;
    s.Frame();
    Assert.Equal(propScale, s.Emotes.propsParent.localScale.x, 3);
  }

  [Fact]
  public void Props_MovedOutFromTheSkeletonOrWithScalingOff_KeepTheirSize()
  {
    var moved = Emoting("props moved");
    // Under the player rather than the skeleton, the props are no longer scaled.
    moved.Emotes.propsParent.parent = moved.Player.transform;
    var off = Emoting("props off");
    // The setting is switched off after both scenes exist but before either frames, so it is read
    // at frame time.
    REEmotes.Plugin.ScaleEmoteProps.Value = false;
    moved.Frame();
    off.Frame();
    Assert.Equal(Vector3.one, moved.Emotes.propsParent.localScale);
    Assert.Equal(Vector3.one, off.Emotes.propsParent.localScale);
  }

  [Fact]
  public void Repair_TurnsAStuckIdleIntoEmote_WarningOncePerReason()
  {
    var s = Emoting("stuck");
    // A lever pose left set while emoting counts as stuck.
    NativeLeverPose.Set(s.Player, true);
    Assert.Equal(NativeInteractionKind.Emote, NativeInteractions.For(s.Player).Kind);
    // The second query checks that the lever warning is not logged twice.
    Assert.Equal(NativeInteractionKind.Emote, NativeInteractions.For(s.Player).Kind);
    NativeLeverPose.Set(s.Player, false);
    // A ladder trigger still attached is the second stuck reason, repaired the same way during a
    // Frame.
    s.Player.currentTriggerInAnimationWith = s.Player.gameObject.AddComponent<InteractTrigger>();
    s.Player.currentTriggerInAnimationWith.isLadder = true;
    s.Frame();
    Assert.True(HandOverHead(s));
    var log = Host.Log();
    Assert.Equal(1, Count(log, "because of a lever-pull pose still marked active"));
    Assert.Equal(1, Count(log, "because of a ladder trigger still attached"));
    // With repair off, the same stuck state reports Idle again.
    REEmotes.Plugin.RepairEmoteState.Value = false;
    Assert.Equal(NativeInteractionKind.Idle, NativeInteractions.For(s.Player).Kind);
  }

  [Theory]
  [InlineData("dead")]
  [InlineData("terminal")]
  [InlineData("ladder")]
  [InlineData("typing")]
  [InlineData("caught")]
  [InlineData("not emoting")]
  [InlineData("no RE character")]
  [InlineData("restrained")]
  [InlineData("melee")]
  [InlineData("disabled")]
  public void Repair_LeavesEveryOtherStateAlone(string state)
  {
    var s = new Scene(state, 7);
    var p = s.Player;
    if (state != "not emoting") s.Emotes.PerformEmote(Wave);
    // The lever pose is set in every case, so only the named state keeps the result from being
    // Emote.
    NativeLeverPose.Set(p, true);
    (p.isPlayerDead, p.inTerminalMenu, p.isClimbingLadder, p.isTypingChat) = (state == "dead", state == "terminal", state == "ladder", state == "typing");
    if (state == "caught") p.inAnimationWithEnemy = p.gameObject.AddComponent<EnemyAI>();
    // Destroying the rig component removes the RE character while the scene stays.
    if (state == "no RE character") UnityEngine.Object.Destroy(s.Rig);
    // Every case calls Restrain with 7, and only the restrained case passes true; the call at the
    // end lifts it so it cannot reach other tests.
    MercRestraints.Restrain(7, state == "restrained");
    if (state == "melee") NativeMelee.Attach(p, p.gameObject.AddComponent<EnemyAI>());
    REEmotes.Plugin.Enabled.Value = state != "disabled";
    Assert.NotEqual(NativeInteractionKind.Emote, NativeInteractions.For(p).Kind);
    MercRestraints.Restrain(7, false);
  }

  [Fact]
  public void ForgetClearAndPrune_DropWhatTheyShould()
  {
    // At a 0.2 s blend, two frames in reach 0.5. Each drop must restart that blend from 0.
    REEmotes.Plugin.BlendInSeconds.Value = 0.2f;
    var s = Emoting("forgotten");
    s.Frame();
    // The loop tries Forget on this rig first, then Clear on everything.
    foreach (var drop in new Action[] { () => NativePoseBridge.Forget(s.Rig), NativePoseBridge.Clear })
    {
      s.Frame();
      s.Frame();
      Assert.Equal(0.5f, Weight(s), 3);
      drop();
      s.Frame();
      Assert.Equal(0f, Weight(s), 3);
    }
    var gone = Emoting("gone");
    gone.Frame();
    UnityEngine.Object.Destroy(gone.Rig.gameObject);
    // Reads the retargeter's private static map of rigs by reflection to watch it being pruned.
    var rigs = (IDictionary)typeof(EmoteRetargeter).GetField("rigs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    // Destroying the rig's object does not remove its entry at once; only later frames prune it.
    Assert.True(rigs.Contains(gone.Rig));
    // 600 frames on another scene are enough here for the destroyed rig's entry to be pruned.
    for (int i = 0; i < 600; i++) s.Frame();
    Assert.False(rigs.Contains(gone.Rig));
  }

  [Fact]
  public void LogRig_DescribesTheMappingOnce_ElseOneLinePerCharacter()
  {
    REEmotes.Plugin.LogRig.Value = true;
    Emoting("mapped").Frame();
    var log = Host.Log();
    Assert.Contains("REEmotes rig 'mapped': 21 bones, hips 1 units above the feet. Humanoid map: Hips=pelvis", log);
    Assert.Contains("RightHand=hand_r", log);
    // The emote side reports its own hips height, 0.9, and that its rest came from the prefab.
    Assert.Contains("hips 0.9 units above the feet, rest pose from the skeleton prefab", log);
    REEmotes.Plugin.LogRig.Value = false;
    var quiet = Emoting("quiet");
    quiet.Frame();
    // Two frames with LogRig off still give one line for the character and no humanoid map.
    quiet.Frame();
    log = Host.Log();
    Assert.Equal(1, Count(log, "Retargeting emotes onto 'quiet'"));
    Assert.DoesNotContain("Humanoid map", log);
  }
}
