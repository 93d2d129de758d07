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
            // Runs after the original Awake so the network view is already set; every tameable
            // animal gets the feed RPC as it spawns.
            FeedSystem.RegisterTargetRpc(__instance.m_nview);
        }
    }

    [HarmonyPatch(typeof(Growup), "Start")]
    internal static class GrowupStartPatch
    {
        private static void Postfix(Growup __instance)
        {
            // Growing young creatures register the same RPC, after Start.
            FeedSystem.RegisterTargetRpc(__instance.m_nview);
        }
    }
}
