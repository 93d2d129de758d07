/*
 * Drives feeding, taming, levelling, breeding and growth through the shared game host, writing
 * rules text over the rules file at the start of each test. Hand-feeding tests use Beside to stand
 * the player next to a single creature at a distinct coordinate so the feed command targets it,
 * and Leave to remove it and reset the player. Assertions read the creature's Tameable,
 * Procreation and Character values or the taming timer in its ZDO. Settings changed by a test are
 * set back in finally to the values the other tests expect.
 */
using System.Linq;
using FeedLikeGrandma;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class FeedingTests
{
    /// <summary>
    /// The Wolf entry lists a food but no tame line, which the test on omitted tame values relies
    /// on.
    /// </summary>
    private const string Rules = "Boar:\n  consumeItems:\n    - Raspberry\n  tame: [45, 900, false, true]\nWolf:\n  consumeItems:\n    - RawMeat\n";
    private readonly GameFixture _game;
    public FeedingTests(GameFixture game) => _game = game;

    /// <summary>
    /// Sums every stack in the player's inventory whose drop prefab has the given name.
    /// </summary>
    private int Count(string item) => _game.Host.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab?.name == item).Sum(i => i.m_stack);

    // A creature where the player stands, away from the others, so it is the one the player faces.
    private GameObject Beside(string prefab, float at)
    {
        _game.Host.Player.transform.position = new Vector3(at, 0f, at);
        return _game.Host.Spawn(prefab, new Vector3(at, 0f, at + 1f));
    }

    // Takes the creature away and puts the player back, with nothing in hand.
    private void Leave(GameObject creature)
    {
        ZNetScene.instance.Destroy(creature);
        _game.Host.Player.transform.position = Vector3.zero;
        _game.Host.Player.GetInventory().GetAllItems().Clear();
    }

    [Fact]
    public void FeedingByHandTakesTheFoodOnceFeedsTheCreatureAndAdvancesItsTaming()
    {
        _game.Rewrite(_game.Rules, Rules);
        GameObject boar = Beside("Boar", 60f);
        try
        {
            _game.Host.Give("Raspberry", 3);
            _game.Host.Run("feed Raspberry");

            Assert.Equal(0, Count("Raspberry"));
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            // The default 900 is returned when the timer was never written, so the assert passes
            // only if feeding wrote a lower value.
            Assert.True(boar.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, 900f) < 900f);
        }
        finally
        {
            Leave(boar);
        }
    }

    [Fact]
    public void WithTheDefaultRulesABoarAndItsPiggyTakeTheGamesFoodByHandAndTheirTamingAdvances()
    {
        // The plug-in's default rules replace the test rules, so this checks the shipped values
        // and not ones written here.
        _game.Rewrite(_game.Rules, FeedReferenceWriter.BuildDefaultOverrideYaml());
        foreach (string prefab in new[] { "Boar", "Boar_piggy" })
        {
            // Both creatures use the same spot in turn; Leave removes each before the next is
            // spawned.
            GameObject creature = Beside(prefab, 65f);
            try
            {
                _game.Host.Give("Raspberry", 1);
                _game.Host.Run("feed Raspberry");
                Assert.Equal(0, Count("Raspberry"));
                Assert.True(creature.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, 1800f) < 1800f);
            }
            finally
            {
                Leave(creature);
            }
        }
    }

    [Fact]
    public void AFoodACreatureEatsFromTheGroundTamesHealsAndFeedsItByTheRule()
    {
        _game.Rewrite(_game.Rules, "Boar:\n  consumeItems:\n    - Raspberry\n  tame: [45, 900, false, true]\n  feed: [20, 15, 30, 25, 120]\n");
        GameObject boar = Beside("Boar", 90f);
        Character character = boar.GetComponent<Character>();
        character.SetHealth(5f);
        // Dropped two metres from the Boar, so it has to go and eat the food from the ground.
        ItemDrop raspberry = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData, 1, boar.transform.position + Vector3.right * 2f, Quaternion.identity);
        try
        {
            _game.Host.Step(30, 0.5f);
            // The drop's object is destroyed once eaten, so Unity's bool conversion is false.
            Assert.False(raspberry);
            Assert.False(boar.GetComponent<Tameable>().IsHungry());
            // Raspberry's food number 1 times the rule's taming 15 and heal 25 (percent of 10).
            Assert.Equal(885f, boar.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, 900f), 1);
            // Precision 1 compares after rounding to one decimal place, so 5 + 2.5 must come out
            // as 7.5.
            Assert.Equal(7.5f, character.GetHealth(), 1);
        }
        finally
        {
            if (raspberry) ZNetScene.instance.Destroy(raspberry.gameObject);
            Leave(boar);
        }
    }

    [Fact]
    public void AFoodTheRuleDoesNotListAndASecondFeedWithinTheCooldownAreRefused()
    {
        _game.Rewrite(_game.Rules, Rules);
        GameObject boar = Beside("Boar", 70f);
        try
        {
            _game.Host.Give("RawMeat", 1);
            _game.Host.Run("feed RawMeat");
            Assert.Equal(1, Count("RawMeat"));
            // RawMeat is not in the Boar's list, so it stays in the inventory and the game's
            // cannot-use message is shown.
            Assert.Equal("$msg_cantuseon", _game.Host.Player.LastMessage);

            _game.Host.Give("Raspberry", 2);
            _game.Host.Run("feed Raspberry");
            _game.Host.Give("Raspberry", 1);
            _game.Host.Run("feed Raspberry");
            // The refused second feed is the only thing that can leave one Raspberry here: the
            // first feed used the two given, and the third one given stayed.
            Assert.Equal(1, Count("Raspberry"));
            Assert.Equal("Wait 3 s before feeding again.", _game.Host.Player.LastMessage);
        }
        finally
        {
            Leave(boar);
        }
    }

    [Fact]
    public void ARuleThatOmitsItsTameValuesKeepsTheGamesOwn()
    {
        _game.Rewrite(_game.Rules, Rules);
        GameObject wolf = _game.Host.Spawn("Wolf", new Vector3(40f, 0f, 40f));
        try
        {
            Tameable tameable = wolf.GetComponent<Tameable>();
            // The Wolf rule has no tame line, so the game's own 30 and 1800 stay.
            Assert.Equal(30f, tameable.m_fedDuration);
            Assert.Equal(1800f, tameable.m_tamingTime);
        }
        finally
        {
            ZNetScene.instance.Destroy(wolf);
        }
    }

    [Fact]
    public void LevelUpFoodRaisesATameCreatureUpToTheLevelUpLimitSetting()
    {
        _game.Rewrite(_game.Rules, "Boar:\n  consumeItems:\n    - Raspberry\n  levelUpItems:\n    1:\n      - RawMeat, 5000\n");
        GameObject boar = Beside("Boar", 80f);
        try
        {
            boar.GetComponent<Character>().SetTamed(true);
            FeedLikeGrandmaPlugin.LevelUpLimitMode.Value = FeedLikeGrandmaPlugin.LevelUpLimit.Level;
            FeedLikeGrandmaPlugin.LevelUpMaxLevel.Value = 1;
            _game.Host.Give("RawMeat", 1);
            _game.Host.Run("feed RawMeat");
            // With the Level limit at 1 a level-1 Boar is refused: it stays at level 1 and the
            // RawMeat stays.
            Assert.Equal(1, boar.GetComponent<Character>().GetLevel());
            Assert.Equal(1, Count("RawMeat"));

            FeedLikeGrandmaPlugin.LevelUpLimitMode.Value = FeedLikeGrandmaPlugin.LevelUpLimit.Vanilla;
            _game.Host.Run("feed RawMeat");
            // Vanilla mode lifts the limit, so the same RawMeat raises the Boar to level 2.
            Assert.Equal(2, boar.GetComponent<Character>().GetLevel());
        }
        finally
        {
            FeedLikeGrandmaPlugin.LevelUpLimitMode.Value = FeedLikeGrandmaPlugin.LevelUpLimit.Vanilla;
            FeedLikeGrandmaPlugin.LevelUpMaxLevel.Value = 3;
            Leave(boar);
        }
    }

    [Fact]
    public void ANewCreatureTakesThePassiveTameMultiplierSetting()
    {
        _game.Rewrite(_game.Rules, Rules);
        // Set before spawning, since the multiplier is read when a creature is created; it is
        // restored to 2 in finally.
        FeedLikeGrandmaPlugin.MeadTamerTameMultiplier.Value = 3f;
        GameObject boar = _game.Host.Spawn("Boar", new Vector3(95f, 0f, 95f));
        try
        {
            Assert.Equal(3f, boar.GetComponent<Tameable>().m_tamingBoostMultiplier);
        }
        finally
        {
            FeedLikeGrandmaPlugin.MeadTamerTameMultiplier.Value = 2f;
            ZNetScene.instance.Destroy(boar);
        }
    }

    [Fact]
    public void TheRulesSetProcreationOnNewCreatures()
    {
        // Replace adds the procreation line after the Boar's tame line, giving 7 as the creature
        // limit and 12 as the check range.
        _game.Rewrite(_game.Rules, Rules.Replace("  tame: [45, 900, false, true]\n", "  tame: [45, 900, false, true]\n  procreation: [7, 12]\n"));
        GameObject boar = _game.Host.Spawn("Boar", new Vector3(90f, 0f, 90f));
        try
        {
            Procreation procreation = boar.GetComponent<Procreation>();
            Assert.Equal(7, procreation.m_maxCreatures);
            Assert.Equal(12f, procreation.m_totalCheckRange);
        }
        finally
        {
            ZNetScene.instance.Destroy(boar);
        }
    }

    // A tame boar, which breeds into the host's piggies, at the point.
    private Procreation Breeder(Vector3 at)
    {
        GameObject boar = _game.Host.Spawn("Boar", at);
        boar.GetComponent<Character>().SetTamed(true);
        return boar.GetComponent<Procreation>();
    }

    [Fact]
    public void BreedersStackedAboveEachOtherCountTowardTheLimitOnlyWithTheHorizontalLimitOn()
    {
        // A limit of 2 within 10 m; the first breeder at 140,140 is about 28 m from 160,160 (the
        // square root of 20² + 20²), so it counts toward neither of the later two.
        _game.Rewrite(_game.Rules, Rules.Replace("  tame: [45, 900, false, true]\n", "  tame: [45, 900, false, true]\n  procreation: [2, 10]\n"));
        Procreation first = Breeder(new Vector3(140f, 0f, 140f));
        // The first breeder steps alone, so it is not held back by any other breeder and becomes
        // pregnant.
        _game.Host.Step(25, 0.5f);
        // Spawned after the first count: one breeder and another thirty metres above it.
        Procreation below = Breeder(new Vector3(160f, 0f, 160f)), above = Breeder(new Vector3(160f, 30f, 160f));
        try
        {
            _game.Host.Step(25, 0.5f);
            Assert.True(GameAccess.IsPregnant(first));
            // With the horizontal limit On the breeder 30 m up counts as in range, so the one
            // below reaches the limit and stays unpregnant.
            Assert.False(GameAccess.IsPregnant(below));

            FeedLikeGrandmaPlugin.HorizontalProcreationLimit.Value = FeedLikeGrandmaPlugin.Toggle.Off;
            _game.Host.Step(25, 0.5f);
            // Off, the 30 m height puts it beyond the 10 m range, so the breeder below can become
            // pregnant.
            Assert.True(GameAccess.IsPregnant(below));
        }
        finally
        {
            FeedLikeGrandmaPlugin.HorizontalProcreationLimit.Value = FeedLikeGrandmaPlugin.Toggle.On;
            foreach (Procreation breeder in new[] { first, below, above }) ZNetScene.instance.Destroy(breeder.gameObject);
        }
    }

    [Fact]
    public void ATameYoungCreatureGrowsUpByItsRulesGrowTimeAndAWildOneDoesNot()
    {
        // Adds a grow rule for Boar_piggy only, so the wild piggy next to it is covered by the
        // same rule.
        _game.Rewrite(_game.Rules, Rules + "Boar_piggy:\n  grow: [5]\n");
        Vector3 here = new Vector3(100f, 0f, 100f);
        GameObject tame = _game.Host.Spawn("Boar_piggy", here);
        GameObject wild = _game.Host.Spawn("Boar_piggy", here + Vector3.right * 5f);
        tame.GetComponent<Character>().SetTamed(true);

        _game.Host.Step(250, 0.1f);

        // A grown tame piggy is replaced by an adult Boar, so its own object is destroyed; the
        // wild one is still there.
        Assert.False(tame);
        Assert.True(wild);
        // The name starting "Boar(" excludes piggies, and the 0.1 m check picks the adult that
        // took the tame piggy's place.
        Character grown = Character.GetAllCharacters().Single(c => c && c.name.StartsWith("Boar(") && Vector3.Distance(c.transform.position, here) < 0.1f);
        Assert.True(grown.IsTamed());
        ZNetScene.instance.Destroy(grown.gameObject);
        ZNetScene.instance.Destroy(wild);
    }
}
