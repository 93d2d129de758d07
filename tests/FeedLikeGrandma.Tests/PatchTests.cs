/*
 * Applies only the TameableAwakePatch class, under its own Harmony id, with a fresh ZRoutedRpc in
 * place, then checks that FLG_FeedPrepareServer's stable hash is missing from the private function
 * table until a new Tameable object runs Awake, and present after; the finally unpatches and puts
 * the game's ZRoutedRpc back.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using FeedLikeGrandma;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class PatchTests
{
    [Fact]
    public void TameableAwakeTakesTheModsPatchAndRegistersTheFeedRpcs()
    {
        ZRoutedRpc game = ZRoutedRpc.instance;
        var rpc = new ZRoutedRpc(1L, 1L);
        var functions = (IDictionary)typeof(ZRoutedRpc).GetField("m_functions", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(rpc);
        var harmony = new Harmony("test.TameableAwakePatch");
        try
        {
            harmony.CreateClassProcessor(typeof(TameableAwakePatch)).Patch();
            Assert.DoesNotContain("FLG_FeedPrepareServer".GetStableHashCode(), functions.Keys.Cast<int>());

            new GameObject("Boar", typeof(ZNetView), typeof(Character), typeof(Tameable));

            Assert.Contains("FLG_FeedPrepareServer".GetStableHashCode(), functions.Keys.Cast<int>());
        }
        finally
        {
            harmony.UnpatchAll(harmony.Id);
            ZRoutedRpc.instance = game;
        }
    }
}
