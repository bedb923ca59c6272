// Stand-in for the BepInEx plugin loader: namespace seeds, so the plugin's using lines resolve.
namespace BepInEx { internal static class NamespaceSeed { } }
namespace BepInEx.Bootstrap { internal static class NamespaceSeed { } }
namespace BepInEx.Configuration { internal static class NamespaceSeed { } }
namespace BepInEx.Logging { internal static class NamespaceSeed { } }
