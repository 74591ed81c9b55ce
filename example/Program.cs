using System;
using System.Globalization;
using RE4Company;
using TooManyEmotes;
using UnityEngine;

namespace REEmotes.Example;

/// The start: loads the plug-in, plays a TooManyEmotes emote on a player wearing an RE4Gameplay
/// character for some frames, and prints what became of the character.
public static class Program
{
  public static void Main()
  {
    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
    Scene.LoadPlugin();
    var scene = new Scene();
    Transform hand = scene.Bones["hand_r"], head = scene.Bones["head"], hips = scene.Bones["pelvis"];
    Vector3 handRest = hand.position, headRest = head.position;
    float hipsRest = hips.position.y;
    // At full weight the RE hips dip by the emote's dip times the ratio of hip heights (1.0 / 0.9).
    float fullDip = Scene.Dip * 1.0f / 0.9f;

    scene.Emotes.PerformEmote(new UnlockableEmote { emoteName = "Wave" });
    for (int frame = 1; frame <= 8; frame++)
    {
      scene.Frame();
      Console.WriteLine(FormattableString.Invariant(
        $"t={Time.time:0.00}s weight {(hipsRest - hips.position.y) / fullDip:0.00}  right hand {hand.position - handRest} (y {hand.position.y:0.00})  head {head.position - headRest} (y {head.position.y:0.00})  props x{scene.Emotes.propsParent.localScale.x:0.000}"));
    }
    scene.Emotes.StopPerformingEmote();
    scene.Frame();
    Console.WriteLine(FormattableString.Invariant(
      $"emote stopped: right hand {hand.position - handRest}  props x{scene.Emotes.propsParent.localScale.x:0.000}"));
  }
}
