using System.Linq;
using FeedLikeGrandma;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class OrbTests
{
    private readonly GameFixture _game;
    public OrbTests(GameFixture game) => _game = game;

    private Recipe OrbRecipe => ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.name == "Recipe_FLG_TamingOrb");

    private void SetRecipe(string text)
    {
        FeedLikeGrandmaPlugin.TamingOrbRecipe.Value = text;
        _game.Host.Step(3);
    }

    [Fact]
    public void ASetRecipeInstallsTheOrbItemAndItsRecipeAndTheHostCraftsOne()
    {
        string old = FeedLikeGrandmaPlugin.TamingOrbRecipe.Value;
        try
        {
            SetRecipe("Raspberry:2");
            GameObject prefab = ObjectDB.instance.GetItemPrefab("FLG_TamingOrb");
            Assert.NotNull(prefab);
            Assert.Same(prefab, ZNetScene.instance.GetPrefab("FLG_TamingOrb"));
            Assert.Equal("$flg_taming_orb", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Assert.Equal("$flg_taming_orb_description", prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_description);
            Assert.Equal("Raspberry", OrbRecipe.m_resources.Single().m_resItem.name);
            Assert.Equal(2, OrbRecipe.m_resources.Single().m_amount);

            Assert.Equal("Crafted $flg_taming_orb.", _game.Host.Run("orb_craft"));
            ItemDrop.ItemData orb = _game.Host.Player.GetInventory().GetAllItems().Last();
            _game.Host.Player.GetInventory().RemoveItem(orb, 1);
        }
        finally { SetRecipe(old); }
    }

    [Fact]
    public void ABlankRecipeRemovesTheRecipeButKeepsTheItemForOrbsAlreadyMade()
    {
        string old = FeedLikeGrandmaPlugin.TamingOrbRecipe.Value;
        try
        {
            SetRecipe("Raspberry:2");
            Assert.NotNull(OrbRecipe);
            SetRecipe(" ");
            Assert.Null(OrbRecipe);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("FLG_TamingOrb"));
        }
        finally { SetRecipe(old); }
    }
}
