// Stand-in for the Jotunn mod library: CommandManager (mods' console commands; hands them to the game's console).
using System;
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager instance;

        public static CommandManager Instance => instance ?? (instance = new CommandManager());

        internal readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>();

        // The game's console runs the command by its name.
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrEmpty(cmd.Name))
            {
                Logger.LogWarning("Cannot add a console command without a name.");
                return;
            }
            foreach (ConsoleCommand known in Commands)
            {
                if (string.Equals(known.Name, cmd.Name, StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogWarning("Console command '" + cmd.Name + "' was already added.");
                    return;
                }
            }
            Commands.Add(cmd);
            Terminal.AddCommand(cmd.Name, cmd.Help, cmd.Run);
        }
    }
}
