// Stand-in for the game Lethal Company: the player controller with the fields the plug-in and
// RE4Gameplay's stand-in read, the enemy base class and the interaction trigger.
using UnityEngine;

namespace GameNetcodeStuff
{
  public class PlayerControllerB : MonoBehaviour
  {
    public string playerUsername = "Player";
    public ulong actualClientId;
    public bool performingEmote;
    public bool isPlayerDead;
    public bool inTerminalMenu;
    public bool isClimbingLadder;
    public bool isTypingChat;
    public bool inSpecialInteractAnimation;
    public bool enteringSpecialAnimation;
    public EnemyAI inAnimationWithEnemy;
    public InteractTrigger currentTriggerInAnimationWith;
  }
}

public class EnemyAI : MonoBehaviour { }

public class InteractTrigger : MonoBehaviour
{
  public bool isLadder;
}
