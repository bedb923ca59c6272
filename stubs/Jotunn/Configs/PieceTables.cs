// Stand-in for the Jotunn mod library: PieceTables (names of the vanilla build tables).
namespace Jotunn.Configs
{
    public static partial class PieceTables
    {
        public const string Hammer = "Hammer";
        public const string Cultivator = "Cultivator";
    }
}
