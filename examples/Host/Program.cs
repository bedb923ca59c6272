// Runs the plugin on the stand-ins: reads lines from standard input (see PluginHost.RunLine).
using System;
using System.IO;

namespace RacesOfValheim.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no argument, the config folder is made under the current working directory.
            PluginHost.Start(args.Length > 0 ? args[0] : Directory.GetCurrentDirectory());
            System.Console.WriteLine("[host] Plugin started. Type a console command, key <KeyCode>, click <name> or frames <n>.");
            string line;
            // ReadLine returns null at end of input, which ends the loop and the program.
            while ((line = System.Console.ReadLine()) != null)
            {
                // Only the exception's message is printed, so a bad KeyCode or frame count ends
                // that line but not the host.
                try
                {
                    PluginHost.RunLine(line);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine("[host] " + e.Message);
                }
            }
        }
    }
}
