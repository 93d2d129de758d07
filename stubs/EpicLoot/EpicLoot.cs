// Stand-in for the EpicLoot plug-in's item data (magic items), which can't be had here. A plug-in of its own:
// magic items carry their data under one key, and its prefix leaves them out of the game's ground stacking.
using BepInEx;
using HarmonyLib;

namespace EpicLoot
{
    [BepInPlugin(Guid, "EpicLoot", "1.0.0")]
    public class EpicLootPlugin : BaseUnityPlugin
    {
        public const string Guid = "randyknapp.mods.epicloot";
        private void Awake() => MagicItemData.Patch(new Harmony(Guid));
        private void OnDestroy() => new Harmony(Guid).UnpatchSelf();
    }

    public static class MagicItemData
    {
        private const string Key = "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent";

        internal static void Patch(Harmony harmony) =>
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"), prefix: new HarmonyMethod(typeof(ItemDrop_AutoStackItems_Patch), "Prefix"));

        internal static bool StacksWith(ItemDrop.ItemData item, ItemDrop.ItemData other) => RawOf(item) == RawOf(other);

        public static string RawOf(ItemDrop.ItemData item) => item.m_customData.TryGetValue(Key, out string raw) ? raw : string.Empty;

        private static class ItemDrop_AutoStackItems_Patch
        {
            private static bool Prefix(ItemDrop __instance, bool __runOriginal) => __runOriginal && RawOf(__instance.m_itemData).Length == 0;
        }
    }
}
