/*
 * Overwrites the pose that RE4Gameplay's pose bridge gives a rig with a retargeted copy of the
 * emote that is playing. That emote is either a TooManyEmotes emote or, when enabled, Lethal
 * Company's dance/point read from the player's metarig. AfterBridge runs after each bridge call
 * and resolves the player's EmoteController, a cached SourceRig and a cached RigRetarget. It then
 * solves, puts back the root transform and writes with a blend-in weight. Static dictionaries
 * keyed by Unity objects hold the caches; Prune, Forget and DisposeAll trim them.
 * RepairEmotePolicy separately swaps an Idle interaction policy for emote mode while an emote
 * plays.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using RE4Company;
using TooManyEmotes;
using UnityEngine;

namespace REEmotes;

/// Retargets TooManyEmotes' emotes onto RE4Gameplay rigs.
internal static class EmoteRetargeter
{
  /// <summary>
  /// Counts AfterBridge calls that get past the early returns; every 600th one runs Prune.
  /// </summary>
  private static int calls;
  /// <summary>
  /// One continuous emote per rig, so the blend-in restarts only when the controller changes or
  /// updates stop for more than 2 frames.
  /// </summary>
  private sealed class Session
  {
    public float StartTime;
    public int LastFrame;
    public EmoteController Controller;
  }

  public static void AfterBridge(PlayerControllerB p, Re4Rig rig, InteractionPolicy state, bool firstPerson, RootState root)
  {
    if (!Plugin.Enabled.Value || firstPerson || p == null || rig == null) return;
    // Rigs driven through a shared rig are left to RE4Gameplay's own poses.
    if (rig.SharedRig != null) return;
    if (state.Kind != NativeInteractionKind.Emote) return;
    try
    {
      if (++calls % 600 == 0) Prune();
      var ec = Controller(p);
      // Dropping the session here means the next emote starts with a fresh blend-in.
      if (ec == null || ec.animator == null) { sessions.Remove(rig); return; }
      bool modEmote = ec.isPerformingEmote && ec.performingEmote != null;
      // Lethal Company's own dance/point emotes, played on the vanilla metarig.
      bool vanillaEmote = !modEmote && p.performingEmote && Plugin.VanillaEmotes.Value
        && ec.metarig != null;
      if (!modEmote && !vanillaEmote) { sessions.Remove(rig); return; }

      var src = Source(ec.animator);
      if (src == null) return;
      if (vanillaEmote)
      {
        // Built-in emotes reuse the TooManyEmotes skeleton's mapping remapped onto the metarig, so
        // the animator's source must build first.
        src = Vanilla(ec.metarig, src);
        if (src == null) return;
      }
      var target = Target(rig);
      if (target == null || !target.Valid) return;

      target.Solve(src);
      if (root.Valid)
      {
        rig.transform.localPosition = root.LocalPosition;
        rig.transform.localRotation = root.LocalRotation;
      }

      // Start a blend-in when a new emote session begins.
      if (!sessions.TryGetValue(rig, out var session) || session.Controller != ec
        || Time.frameCount - session.LastFrame > 2)
      {
        session = new Session { StartTime = Time.time, Controller = ec };
        sessions[rig] = session;
      }
      session.LastFrame = Time.frameCount;

      float blend = Plugin.BlendInSeconds.Value;
      // Example: BlendInSeconds 0.2 with 0.1 s since StartTime gives weight 0.5, and from 0.2 s on
      // it stays 1; a setting of 0 writes full weight at once.
      float weight = blend <= 0 ? 1f : Mathf.Clamp01((Time.time - session.StartTime) / blend);
      target.Write(weight);

      // Scale emote props to the RE character's size. Only for TooManyEmotes'
      // emotes, not Lethal Company's own dance/point.
      if (modEmote && Plugin.ScaleEmoteProps.Value) ScaleProps(ec, target);
    }
    catch (Exception e) { Report("apply:" + e.GetType().Name, $"Emote retarget failed for {p.playerUsername}: {e}"); }
  }

  // -- RepairEmoteState ------------------------------------------------------

  public static void RepairEmotePolicy(PlayerControllerB p, ref InteractionPolicy policy)
  {
    // BridgePatches.ForPostfix calls this only when the resolved policy is Idle; every return
    // below leaves that policy untouched.
    if (!Plugin.Enabled.Value || !Plugin.RepairEmoteState.Value || p == null) return;
    try
    {
      if (p.isPlayerDead || p.inTerminalMenu || p.isClimbingLadder || p.isTypingChat) return;
      if (p.inAnimationWithEnemy != null) return;
      bool emoting = p.performingEmote;
      if (!emoting)
      {
        var ec = Controller(p);
        emoting = ec != null && ec.isPerformingEmote && ec.performingEmote != null;
      }
      if (!emoting) return;
      if (!LeonSuit.IsLeon(p)) return;
      if (MercRestraints.Held(p.actualClientId) >= 0f) return;
      if (NativeMelee.Attached(p) != null) return;

      // The first matching cause goes into the report key, so each distinct cause logs one warning
      // instead of one per frame.
      string reason = NativeLeverPose.Active(p) ? "a lever-pull pose still marked active"
        : p.currentTriggerInAnimationWith != null && p.currentTriggerInAnimationWith.isLadder ? "a ladder trigger still attached"
        : p.inSpecialInteractAnimation || p.enteringSpecialAnimation ? "a special interaction still marked active"
        : "an unknown reason";
      Report("repair:" + reason, "RE4Gameplay ignored an emote for " + p.playerUsername + " because of " + reason
        + "; switching it to emote mode while the emote plays.");
      // Uses the policy Resolve gives with only its fifth flag set, which the warning above calls
      // emote mode.
      policy = InteractionRules.Resolve(false, false, false, false, true, false);
    }
    catch (Exception e) { Report("repair:" + e.GetType().Name, "Couldn't repair RE4Gameplay's emote state: " + e); }
  }

  /// TooManyEmotes' controller for a player, or null.
  private static EmoteController Controller(PlayerControllerB p)
  {
    // A null table, a missing entry or a null entry all yield null.
    var all = EmoteControllerPlayer.allPlayerEmoteControllers;
    return all != null && all.TryGetValue(p, out var player) && player != null ? player : null;
  }

  private static SourceRig Source(Animator animator)
  {
    // Failed builds are cached too, so a broken skeleton is reported once and not rebuilt every
    // frame.
    if (sources.TryGetValue(animator, out var cached))
      return cached.Valid ? cached : null;

    // Built once per animator from TooManyEmotes' humanoid skeleton prefab.
    var built = SourceRig.Build(animator, TooManyEmotes.Plugin.humanoidSkeletonPrefab);
    sources[animator] = built;
    if (!built.Valid)
      Report("source:" + built.Problem, "Can't read TooManyEmotes' emote skeleton: " + built.Problem
        + ". RE4Gameplay's own emote handling stays in place.");
    else if (Plugin.LogRig.Value)
      Plugin.Log.LogInfo($"TooManyEmotes skeleton: hips {built.HipsHeight:0.###} units above the feet, rest pose from the {built.RestSource}.");
    return built.Valid ? built : null;
  }

  /// Lethal Company's own dance/point emotes: read the player's metarig
  /// instead of the TooManyEmotes skeleton. Cached per metarig.
  private static SourceRig Vanilla(Transform metarig, SourceRig emoteSkeleton)
  {
    // A cached remap is reused only if it was built from the same emote skeleton root; otherwise
    // it is rebuilt against the current one.
    if (vanillaSources.TryGetValue(metarig, out var cached) && cached.Root == emoteSkeleton.Root)
      return cached.Valid ? cached : null;

    var built = emoteSkeleton.Remap(metarig, "on Lethal Company's skeleton");
    vanillaSources[metarig] = built;
    if (!built.Valid)
      Report("vanilla:" + built.Problem, "Can't retarget Lethal Company's own emotes: "
        + built.Problem + ".");
    return built.Valid ? built : null;
  }

  private static readonly Dictionary<Re4Rig, RigRetarget> rigs = new();
  private static readonly Dictionary<Re4Rig, Session> sessions = new();
  private static readonly Dictionary<Animator, SourceRig> sources = new();
  private static readonly Dictionary<Transform, SourceRig> vanillaSources = new();
  /// <summary>
  /// Each controller's props scale from before its first resize, so later frames multiply the
  /// original and not an already scaled value.
  /// </summary>
  private static readonly Dictionary<EmoteController, Vector3> scaledProps = new();
  /// <summary>
  /// Warning keys already logged; nothing here clears it, and DisposeAll leaves it too.
  /// </summary>
  private static readonly HashSet<string> reported = new();

  private static RigRetarget Target(Re4Rig rig)
  {
    // Invalid results are cached like valid ones, so an unmappable rig is reported once and then
    // skipped by the Valid check in AfterBridge.
    if (rigs.TryGetValue(rig, out var r)) return r;
    r = RigRetarget.Build(rig);
    rigs[rig] = r;
    if (r.Valid)
    {
      if (Plugin.LogRig.Value) Plugin.Log.LogInfo(r.Describe());
      else if (reported.Add("ok:" + rig.name)) Plugin.Log.LogInfo($"Retargeting emotes onto '{rig.name}'.");
    }
    else Report("rig:" + rig.name + ":" + r.Problem, $"Can't retarget emotes onto '{rig.name}': {r.Problem}. RE4Gameplay's own emote handling stays in place for it.");
    return r;
  }

  private static void ScaleProps(EmoteController ec, RigRetarget target)
  {
    // Only props still parented under TooManyEmotes' skeleton.
    var props = ec.propsParent;
    if (props == null || props.parent != ec.humanoidSkeleton) return;
    if (!sources.TryGetValue(ec.animator, out var src) || src == null || !src.Valid) return;
    // World-space height of the emote rig (and whatever owns the animator).
    float emoteHeight = src.HipsHeight * Mathf.Abs(ec.animator.transform.lossyScale.y);
    float reHeight = target.HipsHeightWorld();
    if (emoteHeight <= 0.0001f || reHeight <= 0.0001f) return;
    // Example: hips 1.0 units at animator y-scale 1 and RE hips at 1.5 world units give s = 1.5; a
    // ratio of 4 clamps to 3.
    float s = Mathf.Clamp(reHeight / emoteHeight, 0.5f, 3.0f);
    if (!scaledProps.ContainsKey(ec)) scaledProps[ec] = props.localScale; // original, for restore
    props.localScale = scaledProps[ec] * s;
  }

  public static void EmoteStopped(EmoteController ec)
  {
    if (ec == null) return;
    // Removing the entry lets the next ScaleProps capture a fresh original scale.
    if (scaledProps.TryGetValue(ec, out var baseScale))
    {
      if (ec.propsParent != null) ec.propsParent.localScale = baseScale;
      scaledProps.Remove(ec);
    }
  }

  public static void Forget(Re4Rig rig)
  {
    if (rig == null) return;
    rigs.Remove(rig);
    sessions.Remove(rig);
  }

  public static void DisposeAll()
  {
    rigs.Clear();
    sessions.Clear();
    sources.Clear();
    vanillaSources.Clear();
    // Props are put back to their stored scale before the map is cleared.
    foreach (var kv in scaledProps)
      if (kv.Key != null && kv.Key.propsParent != null) kv.Key.propsParent.localScale = kv.Value;
    scaledProps.Clear();
  }

  /// <summary>
  /// Unity's == reports destroyed objects as null. Such keys are collected first and removed after
  /// each loop, because a Dictionary can't change while it is being enumerated.
  /// </summary>
  private static void Prune()
  {
    var dead = new List<Re4Rig>();
    foreach (var kv in rigs) if (kv.Key == null) dead.Add(kv.Key);
    foreach (var r in dead) { rigs.Remove(r); sessions.Remove(r); }
    var deadAnim = new List<Animator>();
    foreach (var kv in sources) if (kv.Key == null) deadAnim.Add(kv.Key);
    foreach (var a in deadAnim) sources.Remove(a);
    var deadMeta = new List<Transform>();
    foreach (var kv in vanillaSources) if (kv.Key == null) deadMeta.Add(kv.Key);
    foreach (var m in deadMeta) vanillaSources.Remove(m);
    var deadProps = new List<EmoteController>();
    foreach (var kv in scaledProps) if (kv.Key == null) deadProps.Add(kv.Key);
    foreach (var k in deadProps) scaledProps.Remove(k);
  }

  private static void Report(string key, string message)
  {
    if (reported.Add(key)) Plugin.Log.LogWarning(message);
  }
}
