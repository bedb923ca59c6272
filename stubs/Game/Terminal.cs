// Stand-in for the game's own assembly: Terminal, the base of Console and Chat. It holds the registry of console
// commands (shared by every terminal, so commands can be added before any console exists) and runs a typed line
// by the command's name. Output goes to standard output with the terminal's prefix.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    private class Command
    {
        public string Name;
        public string Help;
        public Action<string[]> Run;
    }

    private static readonly Dictionary<string, Command> s_commands =
        new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

    // The prefix of every line this terminal writes.
    protected virtual string OutputPrefix => "[console] ";

    // Registers (or replaces) a command that RunLine runs by name; run receives the words after the name.
    public static void AddCommand(string name, string help, Action<string[]> run)
    {
        if (string.IsNullOrEmpty(name) || run == null)
        {
            return;
        }
        s_commands[name] = new Command { Name = name, Help = help ?? "", Run = run };
    }

    public static bool HasCommand(string name)
    {
        return name != null && s_commands.ContainsKey(name);
    }

    // Splits the line at white space and runs the command named by the first word with the other words.
    // "help" lists the commands. Answers whether a command was found.
    public static bool RunLine(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return false;
        }
        string name = words[0];
        string[] args = new string[words.Length - 1];
        Array.Copy(words, 1, args, 0, args.Length);

        Command command;
        if (!s_commands.TryGetValue(name, out command))
        {
            if (string.Equals(name, "help", StringComparison.OrdinalIgnoreCase))
            {
                var names = new List<string>(s_commands.Keys);
                names.Sort(StringComparer.OrdinalIgnoreCase);
                foreach (string n in names)
                {
                    Write("[console] ", n + " - " + s_commands[n].Help);
                }
                return true;
            }
            Write("[console] ", "Unknown command: " + name);
            return false;
        }
        try
        {
            command.Run(args);
        }
        catch (Exception e)
        {
            Write("[console] ", "Command " + command.Name + " failed: " + e);
        }
        return true;
    }

    public void AddString(string text)
    {
        Write(OutputPrefix, text);
    }

    protected static void Write(string prefix, string text)
    {
        System.Console.WriteLine(prefix + text);
    }
}
