// Stand-in for the Jotunn mod library: Main (the library's plugin identity).
namespace Jotunn
{
    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
