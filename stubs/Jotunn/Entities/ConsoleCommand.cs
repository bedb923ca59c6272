// Stand-in for the Jotunn mod library: ConsoleCommand (a console command a mod adds).
namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}
