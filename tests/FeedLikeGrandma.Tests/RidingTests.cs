/*
 * Tests of the plug-in's riding changes: stamina use and regain by the riding settings, a rider's
 * weight counting against the mount, the stable mount camera, and that none of the BetterRiding
 * patches are present without that plug-in. The in-process tests mount a boar through the host,
 * ride a number of frames with an input, read the saddle's stamina, and in a finally dismount and
 * destroy the mount. The BetterRiding tests run the separate host process and assert on the lines
 * it prints.
 */
using System;
using FeedLikeGrandma;
using HarmonyLib;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class RidingTests
{
    private readonly GameFixture _game;
    public RidingTests(GameFixture game) => _game = game;

    /// <summary>
    /// Control stops before the mount is destroyed, so the player isn't left attached to a
    /// destroyed object.
    /// </summary>
    private void Dismount(Sadle saddle)
    {
        _game.Host.Player.StopDoodadControl();
        UnityEngine.Object.Destroy(saddle.GetCharacter().gameObject);
    }

    [Fact]
    public void ARiddenSaddleUsesAndRegainsStaminaByTheRidingSettingsAndTheCameraDoesNotTilt()
    {
        GameObject camera = new GameObject("Camera", typeof(Camera), typeof(GameCamera));
        Sadle saddle = _game.Host.Mount("Boar");
        try
        {
            // Zero regen isolates the running drain for the first reading.
            saddle.m_staminaRegen = saddle.m_staminaRegenHungry = 0f;
            _game.Host.Ride(10, "run");
            Assert.Equal(98f, saddle.GetStamina(), 3);     // 10 frames of 10/s running drain, x1
            saddle.m_staminaRegen = saddle.m_staminaRegenHungry = 1f;
            _game.Host.Ride(10, "walk");
            Assert.Equal(98.6f, saddle.GetStamina(), 3);   // 10 frames of 1/s regen, x3
            // The multiplier is applied during riding without writing it back into the saddle's
            // field.
            Assert.Equal(1f, saddle.m_staminaRegenHungry);

            // With the player tilted 20 degrees on z, the camera stays level while riding and
            // follows the tilt once control stops.
            _game.Host.Player.transform.rotation = Quaternion.Euler(0f, 0f, 20f);
            _game.Host.Step(1);
            Assert.True(camera.transform.rotation == Quaternion.identity);
            _game.Host.Player.StopDoodadControl();
            _game.Host.Step(1);
            Assert.True(camera.transform.rotation == Quaternion.Euler(0f, 0f, 20f));
        }
        finally
        {
            Dismount(saddle);
            _game.Host.Player.transform.rotation = Quaternion.identity;
            UnityEngine.Object.Destroy(camera);
            // The camera's static instance is cleared here so later tests don't see the destroyed
            // camera.
            GameCamera.instance = null;
        }
    }

    [Fact]
    public void AnOverloadedRiderWeighsTheMountDownUntilTheInventoryIsLightened()
    {
        Inventory inventory = _game.Host.Player.GetInventory();
        // Inventory items are clones sharing this shared data, which is how they are found and
        // removed later.
        var stone = new ItemDrop.ItemData { m_stack = 1 };
        stone.m_shared.m_weight = 400f;
        inventory.AddItem(stone.Clone());
        Sadle saddle = _game.Host.Mount("Boar");
        Character mount = saddle.GetCharacter();
        try
        {
            // A 400-weight item makes the rider overloaded, which shows up as an encumbered mount.
            Assert.True(mount.IsEncumbered());
            _game.Host.Ride(10, "walk");
            Assert.Equal(96f, saddle.GetStamina(), 3);     // walking drains 10/s x2 and regen is x0

            inventory.RemoveItem(inventory.GetAllItems().Find(i => i.m_shared == stone.m_shared), 1);
            Assert.False(mount.IsEncumbered());
        }
        finally
        {
            // Removes every remaining copy, even if the assert failed before the single removal.
            inventory.GetAllItems().RemoveAll(i => i.m_shared == stone.m_shared);
            Dismount(saddle);
        }
    }

    [Fact]
    public void WithStableMountCameraOffTheCameraTiltsWhileRiding()
    {
        GameObject camera = new GameObject("Camera", typeof(Camera), typeof(GameCamera));
        Sadle saddle = _game.Host.Mount("Boar");
        // Turned off after mounting and back on in the finally, since the other tests expect it
        // on.
        FeedLikeGrandmaPlugin.StableMountCamera.Value = FeedLikeGrandmaPlugin.Toggle.Off;
        try
        {
            _game.Host.Player.transform.rotation = Quaternion.Euler(0f, 0f, 20f);
            _game.Host.Step(1);
            Assert.True(camera.transform.rotation == Quaternion.Euler(0f, 0f, 20f));
        }
        finally
        {
            FeedLikeGrandmaPlugin.StableMountCamera.Value = FeedLikeGrandmaPlugin.Toggle.On;
            Dismount(saddle);
            _game.Host.Player.transform.rotation = Quaternion.identity;
            UnityEngine.Object.Destroy(camera);
            GameCamera.instance = null;
        }
    }

    [Fact]
    public void WithoutBetterRidingNothingOfItIsPatched()
    {
        // Checks four player and saddle methods; a method with no patch info counts as having no
        // owners.
        foreach (var method in new[] { AccessTools.Method(typeof(Player), "StopDoodadControl"), AccessTools.Method(typeof(Player), "AddKnownBiome"),
            AccessTools.Method(typeof(Player), "PlayerAttackInput"), AccessTools.Method(typeof(Sadle), "ApplyControlls") })
            Assert.DoesNotContain("zenritor.FeedLikeGrandma", (System.Collections.Generic.IEnumerable<string>)Harmony.GetPatchInfo(method)?.Owners ?? Array.Empty<string>());
    }

    // BetterRiding's types, once loaded, stay in a process: these runs start the host example in one of their own,
    // with the BetterRiding stand-in in its plug-in folder, and type its commands.
    private static string RunHostWithBetterRiding(string rules, params string[] lines) => GameFixture.RunHostWithPlugin("BetterRiding", rules, lines);

    [Fact]
    public void BetterRidingJumpsCostTheRulesMountStaminaAndAreRefusedWithoutIt()
    {
        // Four one-frame jumps on a dragon whose rules entry sets its mount stamina.
        string output = RunHostWithBetterRiding("Dragon:\n  mountStamina: [150, 30, 0.75]\n",
            "mount Dragon", "ride 1 jump", "ride 1 jump", "ride 1 jump", "ride 1 jump");
        Assert.Contains("stamina 70.6/100", output);   // 100 - 30, then a frame of regen 10/s x3
        Assert.Contains("stamina 11.8/100", output);
        Assert.Contains("stamina 12.4/100", output);   // 11.8 is short of 30: no jump, regen only
    }

    [Fact]
    public void DragonFlightEndsOnEnteringARestrictedBiomeIsRefusedThereAndWorksElsewhere()
    {
        string output = RunHostWithBetterRiding(string.Empty,
            "mount Dragon", "ride 1 F", "biome AshLands", "ride 1 F", "dismount", "biome Meadows", "mount Dragon", "ride 1 F");
        // Counting from the "Host ready" line: index 2 is the first flight, 3 the move into
        // AshLands, 4 the refused flight, 5 the dismount, and 8 the flight after mounting again in
        // Meadows.
        string[] replies = output.Substring(output.IndexOf("Host ready")).Split('\n');
        Assert.Contains("flying True", replies[2]);
        // Entering the restricted biome while flying ends the flight and prints the refusal with
        // the rider's state.
        Assert.Equal("Biome AshLands. Riding Dragon: stamina 100.0/100, flying False. Flying is not allowed here.", replies[3].TrimEnd());
        Assert.Contains("flying False", replies[4]);
        Assert.StartsWith("Not riding", replies[5]);
        Assert.Contains("flying True", replies[8]);
    }
}
