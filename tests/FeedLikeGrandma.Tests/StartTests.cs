/*
 * Runs the plugin inside a shared game host and checks the whole path from a file to its effect.
 * It covers writing the settings and rules files, reloading either file when it changes, and
 * applying the rules to spawned creatures. It also covers syncing rules between server and client,
 * the reference export command, and removing the patches on shutdown. Tests that change shared
 * state put it back, because every test in the "Game" collection uses the same fixture.
 */
using System.IO;
using System.Linq;
using FeedLikeGrandma;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using Xunit;

/// <summary>
/// xUnit doesn't run tests of the same collection in parallel, which these tests need because they
/// share one host and one rules file.
/// </summary>
[Collection("Game")]
public class StartTests
{
    /// <summary>
    /// The four tame values map, in order, to fed duration 45, taming time 900 and, in fourth
    /// place, commandable = true, as checked below.
    /// </summary>
    private const string BoarRule = "Boar:\n  consumeItems:\n    - Raspberry\n  tame: [45, 900, false, true]\n";
    private readonly GameFixture _game;
    public StartTests(GameFixture game) => _game = game;

    [Fact]
    public void AwakeBindsTheSettingsAndCreatesAndLoadsTheRulesFile()
    {
        string cfg = File.ReadAllText(Path.Combine(_game.Host.Folder, "config", "zenritor.FeedLikeGrandma.cfg"));
        Assert.Contains("[02 - Feeding]", cfg);
        Assert.Contains("Feed Cooldown Seconds = ", cfg);
        Assert.True(File.Exists(_game.Rules));
        Assert.True(GameFixture.Logged("from local fallback"));
    }

    [Fact]
    public void ChangedRulesFileIsReloadedAndAppliedToCreaturesAndABrokenOneKeepsTheLastGoodRules()
    {
        GameObject boar = _game.Host.Spawn("Boar", new Vector3(30f, 0f, 30f));
        _game.Rewrite(_game.Rules, BoarRule);
        Tameable tameable = boar.GetComponent<Tameable>();
        // The boar was spawned before the rewrite, so these checks show that a reload also updates
        // creatures that already exist.
        Assert.Equal(45f, tameable.m_fedDuration);
        Assert.Equal(900f, tameable.m_tamingTime);
        Assert.True(tameable.m_commandable);

        _game.Rewrite(_game.Rules, "Boar:\n  tame: [45, soon, false, true]\n");
        Assert.True(GameFixture.Logged("Line 2"));
        Assert.Equal(900f, _game.Host.Spawn("Boar", new Vector3(32f, 0f, 30f)).GetComponent<Tameable>().m_tamingTime);
    }

    [Fact]
    public void ChangedSettingsFileIsReloaded()
    {
        string path = Path.Combine(_game.Host.Folder, "config", "zenritor.FeedLikeGrandma.cfg");
        string text = File.ReadAllText(path);
        _game.Rewrite(path, text.Replace("Feed Cooldown Seconds = 3", "Feed Cooldown Seconds = 7"));
        Assert.Equal(7f, FeedLikeGrandmaPlugin.FeedCooldownSeconds.Value);
        // Writing the original text back returns the cooldown to 3 for the other tests that share
        // this fixture.
        _game.Rewrite(path, text);
    }

    [Fact]
    public void TheServerPublishesItsRulesAndAClientTakesTheServers()
    {
        var client = new ConfigSync("zenritor.FeedLikeGrandma") { IsServer = false };
        var clientYaml = new CustomSyncedValue<string>(client, "YamlText", string.Empty);
        _game.Rewrite(_game.Rules, BoarRule);
        Assert.Equal(BoarRule, clientYaml.Value);

        // The plugin is switched to client mode so that it takes the rules from this second,
        // server-side instance. The 600 then appearing on a new boar shows that synced rules are
        // applied.
        var server = new ConfigSync("zenritor.FeedLikeGrandma") { IsServer = true };
        var serverYaml = new CustomSyncedValue<string>(server, "YamlText", string.Empty);
        FeedLikeGrandmaPlugin.ConfigSync.IsServer = false;
        try
        {
            serverYaml.Value = BoarRule.Replace("900", "600");
            Assert.Equal(600f, _game.Host.Spawn("Boar", new Vector3(34f, 0f, 30f)).GetComponent<Tameable>().m_tamingTime);
        }
        finally
        {
            FeedLikeGrandmaPlugin.ConfigSync.IsServer = true;
            FeedLikeGrandmaPlugin.ConfigSync.IsSourceOfTruth = true;
            server.IsServer = false;
            _game.Rewrite(_game.Rules, BoarRule);
        }
    }

    [Fact]
    public void TheReferenceExportCommandWritesNextToTheRules()
    {
        string reply = _game.Host.Run("flg_writereference");
        string path = Path.Combine(Path.GetDirectoryName(_game.Rules), "feed.reference.yml");
        Assert.Contains(path, reply);
        Assert.Contains("Boar:", File.ReadAllText(path));
    }

    [Fact]
    public void OnDestroyUndoesThePatches()
    {
        // Tameable.Awake having a postfix before the stop is what makes the empty check after it
        // meaningful.
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), "Awake")).Postfixes);
        _game.Host.Stop();
        try
        {
            // GetPatchInfo can return null once a method has no patches left, so null counts the
            // same as an empty list.
            Assert.Empty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Tameable), "Awake"))?.Postfixes ?? Enumerable.Empty<Patch>());
        }
        finally
        {
            // The plugin is restarted even if the assertion fails, so later tests in the
            // collection still find it running.
            _game.Host.StartPlugin();
        }
    }
}
