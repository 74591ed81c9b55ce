/*
 * BepInEx entry point. Awake binds config entries into static fields that EmoteRetargeter reads on
 * every call, then Patch uses Harmony to hook RE4Gameplay's pose bridge and interaction resolver
 * and TooManyEmotes' stop/reset methods. Only NativePoseBridge and its Apply are required. Any
 * exception from Patch is caught in Awake and logged as an error. OnDestroy puts scaled props back
 * and empties the retargeter's caches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RE4Company;
using TooManyEmotes;
using UnityEngine;

namespace REEmotes;

// Hard dependencies: Patch() hooks methods of both mods.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Re4GameplayGuid, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(TooManyEmotesGuid, BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BaseUnityPlugin
{
  /// <summary>
  /// Also serves as the Harmony instance id in Awake.
  /// </summary>
  public const string Guid = "link.reemotes";
  public const string Name = "REEmotes";
  public const string Version = "1.1.1";
  internal const string Re4GameplayGuid = "re4company.overhaul";
  internal const string TooManyEmotesGuid = "FlipMods.TooManyEmotes";

  /// <summary>
  /// Static so the static patch and retarget code can read the logger and settings without a plugin
  /// instance.
  /// </summary>
  internal static ManualLogSource Log;
  internal static ConfigEntry<bool> Enabled;
  internal static ConfigEntry<float> BlendInSeconds;
  internal static ConfigEntry<bool> ScaleEmoteProps;
  internal static ConfigEntry<bool> VanillaEmotes;
  internal static ConfigEntry<bool> RepairEmoteState;
  internal static ConfigEntry<bool> LogRig;

  private Harmony harmony;

  private void Awake()
  {
    Log = Logger;
    Enabled = Config.Bind("General", "Enabled", true,
      "Retarget TooManyEmotes emotes onto RE4Gameplay characters (Leon, Ada, HUNK, Krauser, RE5Gameplay's Chris and Sheva, and other add-on suits that use RE4Gameplay's skeleton). Turn off to fall back to RE4Gameplay's own emote handling.");
    // Limited to 0 to 1 seconds; 0 makes AfterBridge write full weight from the first frame.
    BlendInSeconds = Config.Bind("General", "BlendInSeconds", 0.2f,
      new ConfigDescription("How long the character takes to blend into an emote.", new AcceptableValueRange<float>(0f, 1f)));
    ScaleEmoteProps = Config.Bind("General", "ScaleEmoteProps", true,
      "Resize and reposition emote props (instruments, signs and so on) to match the RE character's size, so they line up with the hands.");
    VanillaEmotes = Config.Bind("General", "VanillaEmotes", true,
      "Also retarget Lethal Company's own emotes (dance and point, keys 1 and 2).");
    RepairEmoteState = Config.Bind("General", "RepairEmoteState", true,
      "After landing, RE4Gameplay can get stuck thinking you're still pulling the ship lever and then ignores every emote (you stand still with your gun up). This puts RE4Gameplay back into emote mode while an emote is playing.");
    LogRig = Config.Bind("Debug", "LogRig", false, "Write the bone mapping for each RE character to the log the first time it emotes.");

    harmony = new Harmony(Guid);
    try
    {
      Patch();
      Log.LogInfo(Name + " " + Version + " ready: TooManyEmotes emotes will drive RE4Gameplay characters.");
    }
    catch (System.Exception e)
    {
      // Reached at once when the bridge type or Apply is missing, since Patch throws for those
      // before patching anything.
      Log.LogError("REEmotes could not hook RE4Gameplay (" + e.GetType().Name + ": " + e.Message + "). Emotes will use RE4Gameplay's own handling.");
    }
  }

  private void Patch()
  {
    // Looked up by name in the assembly that holds Re4Rig, so no compile-time reference to this
    // type is needed.
    var bridgeType = typeof(Re4Rig).Assembly.GetType("RE4Company.NativePoseBridge");
    if (bridgeType == null) throw new System.MissingMemberException("RE4Company.NativePoseBridge not found (RE4Gameplay version changed?)");

    var apply = AccessTools.Method(bridgeType, "Apply") ?? throw new System.MissingMemberException("NativePoseBridge.Apply not found");
    // The prefix captures the rig's local root before the bridge runs; Harmony's __state passes it
    // to the postfix, which applies the retarget.
    harmony.Patch(apply,
      prefix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.ApplyPrefix)),
      postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.ApplyPostfix)));

    // Recover from emote-state corruption (RE4Gameplay can get stuck thinking you're pulling the lever and then refuse all emotes).
    var interactionsType = typeof(Re4Rig).Assembly.GetType("RE4Company.NativeInteractions");
    // Optional: without this hook the emote repair just never runs.
    var forMethod = interactionsType == null ? null : AccessTools.Method(interactionsType, "For");
    if (forMethod != null)
      harmony.Patch(forMethod, postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.ForPostfix)));
    else Log.LogWarning("RE4Gameplay's NativeInteractions.For wasn't found; emotes after landing can't be repaired.");

    // Forget and Clear are optional; without them, entries for stale rigs are dropped only by the
    // periodic prune or on destroy.
    var forget = AccessTools.Method(bridgeType, "Forget");
    if (forget != null)
      harmony.Patch(forget, postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.ForgetPostfix)));
    var clear = AccessTools.Method(bridgeType, "Clear");
    if (clear != null)
      harmony.Patch(clear, postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.ClearPostfix)));

    // Restore scaled props when TooManyEmotes stops or resets an emote.
    var stopPerforming = AccessTools.Method(typeof(EmoteController), "StopPerformingEmote");
    if (stopPerforming != null)
      harmony.Patch(stopPerforming, postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.StopEmotePostfix)));
    // Stop and reset share one postfix, since both end the emote and its prop scaling must be
    // undone.
    var resetPerforming = AccessTools.Method(typeof(EmoteController), "ResetPerformingEmote");
    if (resetPerforming != null)
      harmony.Patch(resetPerforming, postfix: new HarmonyMethod(typeof(BridgePatches), nameof(BridgePatches.StopEmotePostfix)));
  }

  private void OnDestroy() => EmoteRetargeter.DisposeAll();
}
