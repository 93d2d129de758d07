using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace FeedLikeGrandma
{
    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class TameableAwakePatch
    {
        private static void Postfix(Tameable __instance)
        {
            // Runs after the original Awake; the first tameable animal that spawns registers the
            // routed feed RPCs, once per routed RPC instance.
            FeedSystem.RegisterManualFeedNetworkRpcs();
        }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowupStartPatch
    {
        private static void Postfix(Growup __instance)
        {
            // Growing young creatures register the same RPCs, after Start.
            FeedSystem.RegisterManualFeedNetworkRpcs();
        }
    }
}

namespace FeedLikeGrandma
{
    [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
    internal static class TameableUseItemPatch
    {
        private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // A food the creature's rule lists goes through the mod's feed exchange instead of the
            // game's own use of the item.
            if (!FeedSystem.TryHandleTameableUseItem(__instance, user, item))
                return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class HumanoidUseItemPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Young creatures without a Tameable are fed from the hovered object the same way.
            return !(__instance is Player player && FeedSystem.TryHandleGrowupUseItem(player, player.GetHoverObject(), item));
        }
    }
}
