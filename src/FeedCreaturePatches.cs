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
            // routed feed and orb RPCs, once per routed RPC instance.
            FeedSystem.RegisterManualFeedNetworkRpcs();
            TamingOrbSystem.RegisterNetworkRpcs();
            FeedSystem.ApplyConfiguredTamingMultiplier(__instance);
        }
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
    internal static class TameableIsHungryPatch
    {
        // A creature with a rule is hungry once the fed time the rules gave it has run out.
        private static bool Prefix(Tameable __instance, ref bool __result) => !FeedSystem.TryGetHungryState(__instance, out __result);
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.CanConsume))]
    internal static class MonsterAICanConsumePatch
    {
        // A creature with a rule eats from the ground only the foods its rule lists.
        private static bool Prefix(MonsterAI __instance, ItemDrop.ItemData item, ref bool __result) => !FeedSystem.TryCanAutoConsume(__instance, item, out __result);
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.OnConsumedItem))]
    internal static class TameableOnConsumedItemPatch
    {
        // A food the rule lists, eaten by the creature itself, feeds by the rule in place of the
        // game's own feeding.
        private static bool Prefix(Tameable __instance, ItemDrop item, out float? __state)
        {
            __state = FeedSystem.TryHandleAutomaticConsumedItem(__instance, item, out float targetHealth) ? targetHealth : null;
            return __state == null;
        }

        // Runs after other plug-ins' postfixes, such as a full heal on feeding, and puts back the
        // health the rule gave when the setting asks for it.
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Tameable __instance, float? __state)
        {
            if (__state.HasValue && FeedLikeGrandmaPlugin.BetterRidingFeedHealPriority.Value.IsOn())
                __instance.GetComponent<Character>().SetHealth(__state.Value);
        }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowupStartPatch
    {
        private static void Postfix(Growup __instance)
        {
            // Growing young creatures register the same RPCs, after Start.
            FeedSystem.RegisterManualFeedNetworkRpcs();
            TamingOrbSystem.RegisterNetworkRpcs();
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
            // A taming orb, or a food the creature's rule lists, goes through the mod's capture or
            // feed exchange instead of the game's own use of the item.
            if (!TamingOrbSystem.TryHandleTameableUseItem(__instance, user, item)
                && !FeedSystem.TryHandleTameableUseItem(__instance, user, item))
                return true;
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Growup), "GrowUpdate")]
    internal static class GrowupGrowUpdatePatch
    {
        // The mod advances growth by the rules and spawns the grown form itself, so the game's own
        // update never runs.
        private static bool Prefix(Growup __instance) => FeedSystem.HandleGrowUpdate(__instance);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
    internal static class ItemDataGetIconPatch
    {
        // A filled taming orb shows the icon of the creature it holds.
        private static bool Prefix(ItemDrop.ItemData __instance, ref Sprite __result) => !TamingOrbSystem.TryGetIcon(__instance, out __result);
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int))]
    internal static class ItemDataGetTooltipPatch
    {
        // A taming orb's tooltip tells what it holds and how to use it.
        private static void Postfix(ItemDrop.ItemData item, bool crafting, ref string __result) => TamingOrbSystem.AppendTooltip(item, crafting, ref __result);
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.GetHoverText))]
    internal static class ItemDropGetHoverTextPatch
    {
        // A dropped taming orb names the creature it holds.
        private static void Postfix(ItemDrop __instance, ref string __result) => __result = TamingOrbSystem.AugmentDroppedItemHoverText(__instance, __result);
    }

    [HarmonyPatch(typeof(Procreation), "Procreate")]
    internal static class ProcreationProcreatePatch
    {
        // With the horizontal limit on, breeding stops once the creature's kind and young within
        // range of it, counted across the ground, reach its most.
        private static bool Prefix(Procreation __instance) => FeedProcreationSystem.ShouldRunProcreation(__instance);
    }

    [HarmonyPatch(typeof(ZNetView), "Awake")]
    internal static class ZNetViewAwakePatch
    {
        // Network objects that spawn join the counts that breeding has asked for.
        private static void Postfix(ZNetView __instance) => FeedProcreationSystem.RegisterSpawnedInstance(__instance);
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Destroy))]
    internal static class ZNetSceneDestroyPatch
    {
        private static void Prefix(GameObject go) => FeedProcreationSystem.DeregisterSpawnedInstance(go ? go.GetComponent<ZNetView>() : null);
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class HumanoidUseItemPatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            // A taming orb is used on the hovered creature or released; young creatures without a
            // Tameable are fed from the hovered object the same way as tame ones.
            return !(__instance is Player player
                && (TamingOrbSystem.TryHandlePlayerUseItem(player, item)
                    || FeedSystem.TryHandleGrowupUseItem(player, player.GetHoverObject(), item)));
        }
    }
}
