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
