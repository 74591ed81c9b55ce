// Stand-in for the TooManyEmotes mod: its humanoid skeleton prefab, the emote controllers with the
// state the plug-in reads, and the calls that start, stop and reset an emote.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;

namespace TooManyEmotes
{
  public static class Plugin
  {
    public static GameObject humanoidSkeletonPrefab;
  }

  public class UnlockableEmote
  {
    public string emoteName;
  }

  public class EmoteController : MonoBehaviour
  {
    public Animator animator;
    public Transform humanoidSkeleton;
    public Transform metarig;
    public Transform propsParent;
    public bool isPerformingEmote;
    public UnlockableEmote performingEmote;

    public void PerformEmote(UnlockableEmote emote) => SetEmote(emote);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopPerformingEmote() => SetEmote(null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetPerformingEmote() => SetEmote(null);

    protected virtual void SetEmote(UnlockableEmote emote)
    {
      performingEmote = emote;
      isPerformingEmote = emote != null;
    }
  }

  public class EmoteControllerPlayer : EmoteController
  {
    public static Dictionary<PlayerControllerB, EmoteControllerPlayer> allPlayerEmoteControllers = new();
    public PlayerControllerB playerController;

    /// The player's own emote flag follows the emote, as the game syncs it.
    protected override void SetEmote(UnlockableEmote emote)
    {
      base.SetEmote(emote);
      if (playerController != null) playerController.performingEmote = emote != null;
    }
  }
}
