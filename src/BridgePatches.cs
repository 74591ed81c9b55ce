using GameNetcodeStuff;
using HarmonyLib;
using RE4Company;
using TooManyEmotes;
using UnityEngine;

namespace REEmotes;

/// The rig's local transform before RE4Gameplay's pose bridge runs; restored
/// after the retarget so the emote doesn't move the rig itself.
internal struct RootState
{
  public bool Valid;
  public Vector3 LocalPosition;
  public Quaternion LocalRotation;
}

/// Harmony patch targets.
internal static class BridgePatches
{
  // -- wrap RE4Gameplay's own pose bridge ------------------------------------

  public static void ApplyPrefix(Re4Rig rig, out RootState __state)
  {
    // Starting from default leaves Valid false when rig is null, so the postfix won't restore a
    // transform it never captured.
    __state = default;
    if (rig == null) return;
    var transform = rig.transform;
    __state.Valid = true;
    __state.LocalPosition = transform.localPosition;
    __state.LocalRotation = transform.localRotation;
  }

  // -- after RE4Gameplay has run its bridge, overwrite with the retarget -----

  public static void ApplyPostfix(PlayerControllerB p, Re4Rig rig, InteractionPolicy state, bool firstPerson, RootState __state)
    => EmoteRetargeter.AfterBridge(p, rig, state, firstPerson, __state);

  // -- recover RE4Gameplay's emote state when it gets stuck ------------------

  public static void ForPostfix(PlayerControllerB p, ref InteractionPolicy __result)
  {
    // Only an idle result is repaired. Any other interaction RE4Gameplay chose is left as it is.
    if (__result.Kind != NativeInteractionKind.Idle) return;
    EmoteRetargeter.RepairEmotePolicy(p, ref __result);
  }

  // -- drop state for rigs that go away --------------------------------------

  public static void ForgetPostfix(Re4Rig rig) => EmoteRetargeter.Forget(rig);

  /// <summary>
  /// Dropping every cache here also puts scaled props back to their recorded size.
  /// </summary>
  public static void ClearPostfix() => EmoteRetargeter.DisposeAll();

  // -- undo prop scaling when TooManyEmotes stops or resets the emote --------

  public static void StopEmotePostfix(EmoteController __instance) => EmoteRetargeter.EmoteStopped(__instance);
}
