// Stand-in for the Jotunn mod library: CommandManager (mods' console commands; hands them to the game's console).
using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager instance;

        public static CommandManager Instance => instance ?? (instance = new CommandManager());

        internal readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>();

        private readonly HashSet<ConsoleCommand> handedOn = new HashSet<ConsoleCommand>();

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
            HandOn();
        }

        // Each command not yet handed on goes to the game's console, where it takes commands
        // (Terminal/Console AddCommand(string name, string help, Action<string[]> run)).
        internal void HandOn()
        {
            foreach (ConsoleCommand cmd in Commands)
            {
                if (handedOn.Contains(cmd))
                {
                    continue;
                }
                if (!GameConsoleAdd(cmd))
                {
                    return;
                }
                handedOn.Add(cmd);
            }
        }

        private static bool GameConsoleAdd(ConsoleCommand cmd)
        {
            Type[] parameters = { typeof(string), typeof(string), typeof(Action<string[]>) };
            foreach (string typeName in new[] { "Terminal", "Console" })
            {
                Type type = typeof(ObjectDB).Assembly.GetType(typeName);
                MethodInfo add = type?.GetMethod("AddCommand", BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance,
                    null, parameters, null);
                if (add == null)
                {
                    continue;
                }
                object target = null;
                if (!add.IsStatic)
                {
                    target = type.GetField("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null)
                        ?? type.GetProperty("instance", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
                    if (target == null || (target is UnityEngine.Object unityObject && unityObject == null))
                    {
                        continue;
                    }
                }
                add.Invoke(target, new object[] { cmd.Name, cmd.Help, new Action<string[]>(cmd.Run) });
                return true;
            }
            return false;
        }
    }
}
