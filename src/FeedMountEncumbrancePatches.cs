/*
 * Harmony postfixes forward saddle riding updates, encumbrance checks, inventory changes and
 * doodad control start to FeedRidingSystem, and a small data type holds consumable items. The
 * encumbrance postfix can only raise a false result to true, never lower it. Inventory changes
 * refresh the cached state only while riding.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;

namespace FeedLikeGrandma;

[HarmonyPatch(typeof(Sadle), nameof(Sadle.UpdateRiding))]
internal static class SaddleUpdateRidingPatch {
  /// <summary>
  /// Receives the original UpdateRiding result and forwards it to stamina draining without changing
  /// it.
  /// </summary>
  private static void Postfix(Sadle __instance, float dt, bool __result) {
    FeedRidingSystem.DrainEncumberedWalkStamina(__instance, dt, __result);
  }
}

// Force IsEncumbered on the mount while its rider is encumbered.
[HarmonyPatch(typeof(Character), nameof(Character.IsEncumbered))]
internal static class CharacterIsEncumberedForMountPatch {
  private static void Postfix(Character __instance, ref bool __result) {
    if (FeedRidingSystem.ShouldTreatMountAsEncumbered(__instance))
      __result = true;
  }
}

// Refresh cached player encumbered state while riding.
[HarmonyPatch(typeof(Player), nameof(Player.OnInventoryChanged))]
internal static class PlayerOnInventoryChangedEncumberedCachePatch {
  private static void Postfix(Player __instance) {
    if (__instance.IsRiding())
      FeedRidingSystem.RefreshPlayerEncumbered(__instance);
  }
}

[HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
internal static class PlayerStartDoodadControlEncumberedCachePatch {
  /// <summary>
  /// Refreshes without the IsRiding check that the inventory postfix applies.
  /// </summary>
  private static void Postfix(Player __instance) {
    FeedRidingSystem.RefreshPlayerEncumbered(__instance);
  }
}

internal sealed class FeedConsumeData {
  /// <summary>
  /// Empty list by default when an initializer leaves it unset.
  /// </summary>
  public List<ItemDrop> ConsumeItems { get; init; } = new();
  public bool InheritedConsumeItems { get; init; }
}
