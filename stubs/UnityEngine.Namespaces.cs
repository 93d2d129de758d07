// Stand-in for the Unity sub-namespaces that the code names in using directives (EventSystems, Rendering, SceneManagement, UI, Audio) and TMPro, which can't be had here.
namespace UnityEngine.EventSystems { internal static class NamespaceMarker { } }
namespace UnityEngine.Rendering { internal static class NamespaceMarker { } }
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
namespace UnityEngine.UI { internal static class NamespaceMarker { } }
namespace UnityEngine.Audio { internal static class NamespaceMarker { } }
namespace TMPro { internal static class NamespaceMarker { } }
