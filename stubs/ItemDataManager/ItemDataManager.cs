// Stand-in for the ItemDataManager library (item data that other plug-ins carry), which can't be had here. A
// plug-in of its own that carries the library: its info type keeps data under its own key prefix, lets only
// items with equal data stack, and is started with its ground stacking transpiler.
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using HarmonyLib;

namespace ItemDataManager
{
    [BepInPlugin(Guid, "ItemDataManager", "1.0.0")]
    public class ItemDataManagerPlugin : BaseUnityPlugin
    {
        public const string Guid = "org.bepinex.helpers.ItemDataManager";
        private void Awake() => new Harmony(Guid).Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems"),
            transpiler: new HarmonyMethod(typeof(ItemInfo), "HandleAutostackableItems"));
        private void OnDestroy() => new Harmony(Guid).UnpatchSelf();
    }

    public class ItemInfo
    {
        private static IEnumerable<CodeInstruction> HandleAutostackableItems(IEnumerable<CodeInstruction> instructions, ILGenerator generator) => instructions;

        internal static string dataKey(string key) => "org.bepinex.helpers.ItemDataManager#" + key;

        private static Dictionary<string, string> IsStackable(ItemDrop.ItemData item, ItemDrop.ItemData other)
        {
            Dictionary<string, string> data = item.m_customData.Where(pair => pair.Key.StartsWith(dataKey(""))).ToDictionary(pair => pair.Key, pair => pair.Value);
            return data.All(pair => other.m_customData.TryGetValue(pair.Key, out string value) && value == pair.Value) ? data : null;
        }

        private static Dictionary<string, string> IsStackableItemDrop(ItemDrop drop, ItemDrop.ItemData item) => IsStackable(drop.m_itemData, item);

        private static void ApplyCustomItemDataStackableAutoStack(ItemDrop drop, Dictionary<string, string> data)
        {
            foreach (KeyValuePair<string, string> pair in data) drop.m_itemData.m_customData[pair.Key] = pair.Value;
        }
    }
}
