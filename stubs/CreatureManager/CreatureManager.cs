// Stand-in for the CreatureManager library's creature modifiers, which can't be had here: an assembly of that name,
// with a plug-in entry that starts it when a host loads it from plugins/. A creature's modifiers are kept in its ZDO,
// one is rolled from a short list when it spawns, and its hover text shows them; a grown creature inherits its young
// form's, and a capture carries them as a string.
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;

namespace CreatureManager
{
    public static class CreatureModifierManager
    {
        internal static readonly string[] Modifiers = { "Swift", "Tough", "Glowing", "Giant" };
        private static readonly Random Dice = new Random();

        internal static string Get(Character character) => character.GetComponent<ZNetView>()?.GetZDO()?.GetString("CreatureManager modifiers", string.Empty) ?? string.Empty;
        internal static void Set(Character character, string modifiers) => character.GetComponent<ZNetView>()?.GetZDO()?.Set("CreatureManager modifiers", modifiers);
        internal static void Roll(Character character) => Set(character, Modifiers[Dice.Next(Modifiers.Length)]);

        public static void InheritModifiers(Character source, Character target) => Set(target, Get(source));
    }

    public static class CreatureManagerModifierApi
    {
        private const string Header = "modifiers:";

        public static string CaptureModifierState(Character character) => Header + CreatureModifierManager.Get(character);

        // False, and the creature left as it is, for a string that is not a modifier list.
        public static bool RestoreModifierState(Character character, string state)
        {
            if (state == null || !state.StartsWith(Header)) return false;
            string modifiers = state.Substring(Header.Length);
            if (modifiers.Split(',', StringSplitOptions.RemoveEmptyEntries).Any(modifier => !CreatureModifierManager.Modifiers.Contains(modifier))) return false;
            CreatureModifierManager.Set(character, modifiers);
            return true;
        }
    }

    [BepInPlugin("CreatureManager", "CreatureManager", "1.0.0")]
    public class CreatureManagerPlugin : BaseUnityPlugin
    {
        private readonly Harmony _harmony = new Harmony("CreatureManager");
        private void Awake() => _harmony.PatchAll(typeof(CreatureManagerPlugin).Assembly);
        private void OnDestroy() => _harmony.UnpatchSelf();
    }

    [HarmonyPatch(typeof(Character), "Awake")]
    internal static class RollModifiersOnSpawn
    {
        private static void Postfix(Character __instance)
        {
            if (__instance is not Player) CreatureModifierManager.Roll(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    internal static class ShowModifiers
    {
        private static void Postfix(Character __instance, ref string __result)
        {
            if (CreatureModifierManager.Get(__instance) is { Length: > 0 } modifiers) __result += "\nModifiers: " + modifiers.Replace(",", ", ");
        }
    }
}
