// Stand-in for the UI helper library (GUIFramework), which can't be had here; the code only names its namespace.
namespace GUIFramework { internal static class NamespaceMarker { } }
