/*
 * Hold feeding rules after their raw form has been matched to a prefab: food entries carry a
 * concrete Value and an optional icon, and every constant is a plain float rather than a nullable.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FeedLikeGrandma;

internal sealed class ResolvedFeedingRule
{
    /// <summary>
    /// Prefab and MountStamina default to null!, so they must be set in the object initializer;
    /// nothing in these types checks them.
    /// </summary>
    public GameObject Prefab { get; init; } = null!;
    public Dictionary<int, List<ResolvedFoodEntry>> LevelUpItems { get; init; } = new();
    public List<ResolvedFoodEntry> Foods { get; init; } = new();
    public float LevelUpConstant { get; init; }
    public float TamingConstant { get; init; }
    public float GrowthConstant { get; init; }
    public float HealConstant { get; init; }
    public float FedConstant { get; init; }
    public ResolvedMountStaminaValues MountStamina { get; init; } = null!;
    public bool HasRestrictedBiomeOverride { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers need no null check.
    /// </summary>
    public IReadOnlyList<string> RestrictedBiomes { get; init; } = Array.Empty<string>();
}

internal sealed class ResolvedFoodEntry
{
    public string PrefabName { get; init; } = string.Empty;
    public int? RequiredQuality { get; init; }
    public float Value { get; init; }
    public Sprite? Icon { get; init; }
}

internal sealed class ResolvedMountStaminaValues
{
    public float AttackStaminaCost { get; init; }
    public float JumpStaminaCost { get; init; }
    public float AttackCooldown { get; init; }
}
