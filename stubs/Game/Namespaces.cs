// Stand-in for the game's own assembly: namespace seeds, so the plugin's using lines resolve.
namespace Valheim.UI { internal static class NamespaceSeed { } }
namespace SoftReferenceableAssets { internal static class NamespaceSeed { } }
