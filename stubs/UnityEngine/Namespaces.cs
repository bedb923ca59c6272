// Stand-in for the Unity engine: namespace seeds, so the plugin's using lines resolve.
namespace UnityEngine.Audio { internal static class NamespaceSeed { } }
namespace UnityEngine.EventSystems { internal static class NamespaceSeed { } }
namespace UnityEngine.Events { internal static class NamespaceSeed { } }
namespace UnityEngine.Networking { internal static class NamespaceSeed { } }
namespace UnityEngine.Rendering { internal static class NamespaceSeed { } }
namespace UnityEngine.SceneManagement { internal static class NamespaceSeed { } }
namespace UnityEngine.UI { internal static class NamespaceSeed { } }
namespace UnityEngine { internal static class NamespaceSeed { } }
namespace TMPro { internal static class NamespaceSeed { } }
