// Stand-in for the BepInEx plug-in loader (BepInEx, BepInEx.Configuration), which can't be had here.
namespace BepInEx { internal static class NamespaceMarker { } }
namespace BepInEx.Configuration { internal static class NamespaceMarker { } }
