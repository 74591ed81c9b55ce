// Stand-in for the RE4Gameplay mod (namespace RE4Company): the character rig with its rest pose, the
// interaction rules, the per-frame pose bridge and the state lookups that the plug-in calls. Methods
// that Harmony patches are kept from inlining.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace RE4Company
{
  public class Re4Rig : MonoBehaviour
  {
    public Transform[] Bones;
    public int[] Ids;
    public Re4Rig SharedRig;
    private Vector3[] rest;
    private Quaternion[] restRotation;

    /// Records the bones' present local pose as the rig's rest.
    public void Record()
    {
      rest = Array.ConvertAll(Bones, b => b.localPosition);
      restRotation = Array.ConvertAll(Bones, b => b.localRotation);
    }

    internal void Restore()
    {
      if (rest == null) return;
      for (int i = 0; i < Bones.Length; i++)
      {
        Bones[i].localPosition = rest[i];
        Bones[i].localRotation = restRotation[i];
      }
    }
  }

  public enum NativeInteractionKind { Idle, Emote, Dead, Caught, Restrained, Ladder, Terminal }

  public struct InteractionPolicy
  {
    public NativeInteractionKind Kind;
  }

  public static class InteractionRules
  {
    public static InteractionPolicy Resolve(bool dead, bool caught, bool climbing, bool terminal, bool emoting, bool restrained) => new()
    {
      Kind = dead ? NativeInteractionKind.Dead : caught ? NativeInteractionKind.Caught : restrained ? NativeInteractionKind.Restrained
        : climbing ? NativeInteractionKind.Ladder : terminal ? NativeInteractionKind.Terminal
        : emoting ? NativeInteractionKind.Emote : NativeInteractionKind.Idle
    };
  }

  public static class NativeInteractions
  {
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static InteractionPolicy For(PlayerControllerB p)
    {
      // An interaction in progress (a lever pull, a trigger, a special animation) holds its own pose,
      // so an emote is ignored while it is marked active.
      bool busy = NativeLeverPose.Active(p) || p.currentTriggerInAnimationWith != null
        || p.inSpecialInteractAnimation || p.enteringSpecialAnimation;
      return InteractionRules.Resolve(p.isPlayerDead, p.inAnimationWithEnemy != null, p.isClimbingLadder, p.inTerminalMenu,
        p.performingEmote && !busy, MercRestraints.Held(p.actualClientId) >= 0f);
    }
  }

  public static class NativePoseBridge
  {
    private static readonly Dictionary<Re4Rig, Vector3> home = new();

    /// RE4Gameplay's own pose for the frame: the bones back at their rest, the rig breathing about
    /// where it first stood.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Apply(PlayerControllerB p, Re4Rig rig, InteractionPolicy state, bool firstPerson)
    {
      rig.Restore();
      if (!home.TryGetValue(rig, out var at)) home[rig] = at = rig.transform.localPosition;
      rig.transform.localPosition = at + Vector3.down * (0.02f + 0.01f * MathF.Sin(Time.time * 4f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Forget(Re4Rig rig) => home.Remove(rig);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Clear() => home.Clear();
  }

  public static class LeonSuit
  {
    /// Whether the player wears an RE4Gameplay character.
    public static bool IsLeon(PlayerControllerB p) => p.GetComponentsInChildren<Re4Rig>(true).Length > 0;
  }

  public static class MercRestraints
  {
    private static readonly Dictionary<ulong, float> heldSince = new();

    /// Seconds the client has been held, or -1 when free.
    public static float Held(ulong clientId) => heldSince.TryGetValue(clientId, out var since) ? Time.time - since : -1f;

    public static void Restrain(ulong clientId, bool held)
    {
      if (held) heldSince[clientId] = Time.time;
      else heldSince.Remove(clientId);
    }
  }

  public static class NativeMelee
  {
    private static readonly Dictionary<PlayerControllerB, EnemyAI> targets = new();

    public static EnemyAI Attached(PlayerControllerB p) => targets.TryGetValue(p, out var target) ? target : null;

    public static void Attach(PlayerControllerB p, EnemyAI target)
    {
      if (target == null) targets.Remove(p);
      else targets[p] = target;
    }
  }

  public static class NativeLeverPose
  {
    private static readonly HashSet<PlayerControllerB> active = new();

    public static bool Active(PlayerControllerB p) => active.Contains(p);

    public static void Set(PlayerControllerB p, bool on)
    {
      if (on) active.Add(p);
      else active.Remove(p);
    }
  }
}
