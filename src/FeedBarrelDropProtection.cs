using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace FeedLikeGrandma
{
    /// <summary>
    /// Items dropped out of a feed barrel (when it is destroyed, or as food it hands out) carry a mark in their ZDO. Marked
    /// drops are never stacked onto or merged by ItemDrop.AutoStackItems, and the AzuAutoStore bridge
    /// refuses to store them. With EpicLoot replacing AutoStackItems, the same filter is handed to
    /// FeedEpicLootStackCompatibility.
    /// </summary>
    internal static class FeedBarrelDropProtection
    {
        private const string HarmonyId = "zenritor.FeedLikeGrandma.FeedBarrelDrops";
        private const string ProtectedKey = "flg.barrelDrop";
        private static readonly MethodInfo AutoStackItems =
            AccessTools.DeclaredMethod(typeof(ItemDrop), "AutoStackItems", Type.EmptyTypes);
        private static readonly MethodInfo FilterMethod =
            AccessTools.DeclaredMethod(typeof(FeedBarrelDropProtection), nameof(FilterStackCandidate));
        private static Harmony _harmony;
        [ThreadStatic] private static int _barrelDropDepth;

        internal static void Initialize()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(HarmonyId);
            _harmony.Patch(AccessTools.DeclaredMethod(typeof(Container), "DropAllItems", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(FeedBarrelDropProtection), nameof(BeforeDropAll)),
                finalizer: new HarmonyMethod(typeof(FeedBarrelDropProtection), nameof(AfterDropAll)));
            _harmony.Patch(AccessTools.DeclaredMethod(typeof(ItemDrop), nameof(ItemDrop.DropItem)),
                postfix: new HarmonyMethod(typeof(FeedBarrelDropProtection), nameof(MarkDrop)));
            _harmony.Patch(AutoStackItems, transpiler: new HarmonyMethod(typeof(FeedBarrelDropProtection), nameof(Transpiler)));
            try
            {
                FeedEpicLootStackCompatibility.Ensure(Harmony.GetPatchInfo(AutoStackItems), FilterMethod, requireExpiry: false);
            }
            catch (Exception e)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("Feed barrel drop protection does not cover EpicLoot stacking: " + e.Message);
            }
        }

        internal static void Shutdown()
        {
            FeedEpicLootStackCompatibility.Shutdown();
            _harmony?.UnpatchSelf();
            _harmony = null;
            _barrelDropDepth = 0;
        }

        internal static bool IsProtected(ItemDrop drop)
        {
            ZDO zdo = drop ? drop.GetComponent<ZNetView>()?.GetZDO() : null;
            return zdo != null && zdo.GetBool(ProtectedKey);
        }

        /// <summary>
        /// Called with the candidate found by AutoStackItems and the dropping item itself; a null
        /// result makes AutoStackItems skip the candidate.
        /// </summary>
        private static ItemDrop FilterStackCandidate(ItemDrop candidate, ItemDrop instance)
        {
            return IsProtected(candidate) || IsProtected(instance) ? null : candidate;
        }

        private static void BeforeDropAll(Container __instance)
        {
            if (FeedBarrelSystem.IsFeedBarrel(__instance)) _barrelDropDepth++;
        }

        private static Exception AfterDropAll(Container __instance, Exception __exception)
        {
            if (_barrelDropDepth > 0 && FeedBarrelSystem.IsFeedBarrel(__instance)) _barrelDropDepth--;
            return __exception;
        }

        private static void MarkDrop(ItemDrop __result)
        {
            if (_barrelDropDepth > 0 && __result) Protect(__result);
        }

        internal static void Protect(ItemDrop drop) => drop.GetComponent<ZNetView>()?.GetZDO()?.Set(ProtectedKey, true);

        /// <summary>
        /// Puts the filter right after the GetComponent&lt;ItemDrop&gt; candidate lookup, with
        /// __instance as its second argument.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            int lookup = code.FindIndex(instruction => instruction.operand is MethodInfo method &&
                method.Name == "GetComponent" && method.IsGenericMethod &&
                method.GetGenericArguments().SequenceEqual(new[] { typeof(ItemDrop) }));
            if (lookup < 0)
            {
                FeedLikeGrandmaPlugin.Log.LogWarning("ItemDrop.AutoStackItems has no candidate lookup; feed barrel drops may stack.");
                return code;
            }
            code.InsertRange(lookup + 1, new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Call, FilterMethod) });
            return code;
        }
    }
}
