/*
 * Console command that starts the Skeleton laugh for the local player, or prints why it cannot.
 */
using Jotunn.Entities;
using UnityEngine;

namespace RacesOfValheim
{
    /// <summary>The Skeleton's laugh, from the console.</summary>
    public class EvilLaughCommand : ConsoleCommand
    {
        public override string Name => "evillaugh";
        public override string Help => "The Skeleton's villain laugh";

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                Console.instance.Print("You must be in-game to laugh.");
                return;
            }

            // Begin returns false for a non-Skeleton player, and also when there is no network
            // instance or no valid view; each case prints this message.
            if (!SkeletonEvilLaugh.Begin(Player.m_localPlayer))
            {
                Console.instance.Print("Only a Skeleton laughs like that.");
            }
        }
    }
}
