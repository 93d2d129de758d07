/*
 * Hold feeding settings as parsed, before they are matched to game objects: a config with
 * per-prefab rules, named food numbers and defaults, and per-rule sections that may each be
 * absent. Optional values are nullable, so an unset entry can be told apart from an explicit zero
 * or false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeedLikeGrandma;

internal sealed class RawFeedConfig
{
    /// <summary>
    /// Both dictionaries compare keys with OrdinalIgnoreCase, so "Wolf" and "wolf" refer to the
    /// same slot, and a later write under a case variant replaces the first.
    /// </summary>
    public Dictionary<string, RawFeedingRule> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, float> FoodNumbers { get; } = new(StringComparer.OrdinalIgnoreCase);
    public RawFeedValues Defaults { get; set; } = new();
}

internal sealed class RawFoodEntry
{
    public string PrefabName { get; init; } = string.Empty;
    public int? RequiredQuality { get; init; }
    public float? Value { get; init; }
}

internal sealed class RawFeedValues
{
    /// <summary>
    /// Each constant starts at 1, and FedConstant starts at 60, when nothing sets them.
    /// </summary>
    public float LevelUpConstant { get; init; } = 1f;
    public float TamingConstant { get; init; } = 1f;
    public float GrowthConstant { get; init; } = 1f;
    public float HealConstant { get; init; } = 1f;
    public float FedConstant { get; init; } = 60f;
}

internal sealed class RawTameValues
{
    public float FedDuration { get; init; }
    public float TamingTime { get; init; }
    public bool StartsTamed { get; init; }
    public bool Commandable { get; init; }
}

internal sealed class RawProcreationValues
{
    public int MaxCreatures { get; init; }
    public float TotalCheckRange { get; init; }
}

internal sealed class RawGrowValues
{
    public float GrowTime { get; init; }
}

internal sealed class RawEggGrowValues
{
    public float GrowTime { get; init; }
}

internal sealed class RawMountStaminaValues
{
    public float AttackStaminaCost { get; init; }
    public float JumpStaminaCost { get; init; }
    public float AttackCooldown { get; init; }
}

internal sealed class RawFeedingRule
{
    public string PrefabName { get; init; } = string.Empty;
    public List<RawFoodEntry> Foods { get; } = new();
    /// <summary>
    /// Keyed by an integer level, each key holding its own food list kept apart from Foods.
    /// </summary>
    public Dictionary<int, List<RawFoodEntry>> LevelUpItems { get; } = new();
    public RawFeedValues? Feed { get; set; }
    public RawTameValues? Tame { get; set; }
    public RawProcreationValues? Procreation { get; set; }
    public RawGrowValues? Grow { get; set; }
    public RawEggGrowValues? EggGrow { get; set; }
    public RawMountStaminaValues? MountStamina { get; set; }
    /// <summary>
    /// RestrictedBiomes is never null, so an empty list alone cannot show whether an override was
    /// given; these flags record that.
    /// </summary>
    public bool HasConsumeItemsOverride { get; set; }
    public bool HasRestrictedBiomeOverride { get; set; }
    public List<string> RestrictedBiomes { get; } = new();
}
