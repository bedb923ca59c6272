// Stand-in for the game's own assembly: MessageHud members the actor stand-ins need (until the owner's are on main).
using UnityEngine;

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        System.Console.WriteLine("[" + type + "] " + text);
    }
}
