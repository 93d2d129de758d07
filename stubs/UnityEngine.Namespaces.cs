// Stand-in for the Unity sub-namespaces that the code names in using directives (Rendering, SceneManagement, Audio), which can't be had here.
namespace UnityEngine.Rendering { internal static class NamespaceMarker { } }
namespace UnityEngine.SceneManagement { internal static class NamespaceMarker { } }
namespace UnityEngine.Audio { internal static class NamespaceMarker { } }
