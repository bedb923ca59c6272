// Stand-in for the Jotunn mod library: namespace seeds, so the plugin's using lines resolve.
namespace Jotunn { internal static class NamespaceSeed { } }
namespace Jotunn.Configs { internal static class NamespaceSeed { } }
namespace Jotunn.Entities { internal static class NamespaceSeed { } }
namespace Jotunn.Extensions { internal static class NamespaceSeed { } }
namespace Jotunn.Managers { internal static class NamespaceSeed { } }
namespace Jotunn.Utils { internal static class NamespaceSeed { } }
