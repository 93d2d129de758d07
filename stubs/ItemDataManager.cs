// Stand-in for the item data helper library (ItemDataManager), which can't be had here; the code only names its namespace.
namespace ItemDataManager { internal static class NamespaceMarker { } }
