// Stand-in for the ValheimCuisine plug-in (Lox milking with a bucket), which can't be had here. A plug-in of its own:
// its milking settings, and its own milking key and hover postfixes, which milk the hovered tame Lox locally.
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Cuisine
{
    [BepInPlugin(Guid, "ValheimCuisine", "1.0.0")]
    public class CuisinePlugin : BaseUnityPlugin
    {
        public const string Guid = "XutzBR.ValheimCuisine";
        private static ConfigEntry<float> CooldownDuration;
        private static ConfigEntry<int> MilkAmount;
        private static ConfigEntry<bool> RequireBreeding;
        private static ConfigEntry<KeyboardShortcut> MilkingKey;

        private void Awake()
        {
            CooldownDuration = Config.Bind("Milking", "Cooldown Duration", 600f, "Seconds between two milkings of a Lox.");
            MilkAmount = Config.Bind("Milking", "Milk Amount", 5, "Milk per milking.");
            RequireBreeding = Config.Bind("Milking", "Require Breeding", true, "Only a Lox that has bred gives milk.");
            MilkingKey = Config.Bind("Milking", "Milking Key", new KeyboardShortcut(KeyCode.E), "Key that milks the hovered Lox.");
            Harmony harmony = new Harmony(Guid);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Player), "Update"), postfix: new HarmonyMethod(typeof(LoxMilkingUpdatePatch), nameof(LoxMilkingUpdatePatch.Postfix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Tameable), nameof(Tameable.GetHoverText)), postfix: new HarmonyMethod(typeof(LoxMilkingHoverTextPatch), nameof(LoxMilkingHoverTextPatch.Postfix)));
        }

        private void OnDestroy() => new Harmony(Guid).UnpatchSelf();

        private static class LoxMilkingUpdatePatch
        {
            internal static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || !Input.GetKeyDown(MilkingKey.Value.MainKey)) return;
                Tameable tameable = __instance.GetHoverObject() ? __instance.GetHoverObject().GetComponentInParent<Tameable>() : null;
                if (tameable != null) MilkLox(__instance, tameable.GetComponent<Character>(), tameable);
            }

            // The plug-in's own, local milking: the milk straight into the player's inventory.
            internal static void MilkLox(Player player, Character lox, Tameable tameable)
            {
                ItemDrop.ItemData milk = ObjectDB.instance.GetItemPrefab("VC_LoxMilk").GetComponent<ItemDrop>().m_itemData.Clone();
                milk.m_stack = MilkAmount.Value;
                player.GetInventory().AddItem(milk);
            }
        }

        private static class LoxMilkingHoverTextPatch
        {
            internal static void Postfix(Tameable __instance, ref string __result)
            {
                if (__instance.IsTamed()) __result += "\n[" + MilkingKey.Value.MainKey + "] Milk";
            }
        }
    }
}
