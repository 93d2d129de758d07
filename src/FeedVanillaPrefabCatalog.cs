using System;
using System.Collections.Generic;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Names of the base game's creature and egg prefabs that carry Tameable, Procreation, Growup or
    /// EggGrow, compared case-insensitively.
    /// </summary>
    internal static class FeedVanillaPrefabCatalog
    {
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Boar", "Boar_piggy", "Wolf", "Wolf_cub", "Lox", "Lox_Calf", "Hen", "Chicken", "ChickenEgg",
            "Asksvin", "Asksvin_hatchling", "AsksvinEgg", "Deer", "Neck", "Greyling", "Hare",
            "Serpent", "Dragon", "DragonEgg", "Fenring", "Ulv", "Troll", "Goblin", "Skeleton"
        };

        internal static bool IsVanilla(string prefabName) => prefabName != null && Names.Contains(prefabName);
    }
}
