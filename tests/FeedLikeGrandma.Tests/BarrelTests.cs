using System.Linq;
using FeedLikeGrandma;
using UnityEngine;
using Xunit;

[Collection("Game")]
public class BarrelTests
{
    private readonly GameFixture _game;
    public BarrelTests(GameFixture game) => _game = game;

    [Fact]
    public void TheBarrelIsABuildablePieceWithItsRecipeTokensAndSize()
    {
        GameObject prefab = ZNetScene.instance.GetPrefab(FeedBarrelSystem.PrefabName);
        Piece piece = prefab.GetComponent<Piece>();
        Assert.Contains(prefab, ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces);
        Assert.True(piece.m_enabled);
        Assert.Equal("$flg_feed_barrel", piece.m_name);
        Assert.Equal("$flg_feed_barrel_description", piece.m_description);
        Assert.Equal(new[] { "BarrelRings:1", "Ectoplasm:3", "RoundLog:6", "ElderBark:9" }, piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
        Container container = prefab.GetComponent<Container>();
        Assert.Equal((6, 2), (container.m_width, container.m_height));
    }

    [Fact]
    public void DropsFromABrokenBarrelAreMarkedAndStackingNeverTakesThem()
    {
        Vector3 at = new Vector3(-40f, 0f, -40f);
        GameObject barrel = Barrel(at, "Raspberry", 5);
        barrel.GetComponent<WearNTear>().Destroy();
        ItemDrop loose = ItemDrop.DropItem(Item("Raspberry", 1), 1, at + Vector3.up, Quaternion.identity);
        _game.Host.Step(2);
        ItemDrop[] drops = _game.Host.Around<ItemDrop>(at, 3f).ToArray();
        try
        {
            ItemDrop dropped = Assert.Single(drops, d => d != loose);
            Assert.True(FeedBarrelDropProtection.IsProtected(dropped));
            Assert.False(FeedBarrelDropProtection.IsProtected(loose));
            Assert.Equal((5, 1), (dropped.m_itemData.m_stack, loose.m_itemData.m_stack));
        }
        finally
        {
            foreach (ItemDrop drop in drops) ZNetScene.instance.Destroy(drop.gameObject);
        }
    }

    private GameObject Barrel(Vector3 at, string food, int count)
    {
        GameObject barrel = _game.Host.Place(FeedBarrelSystem.PrefabName, at);
        barrel.GetComponent<Container>().GetInventory().AddItem(Item(food, count));
        return barrel;
    }

    private static ItemDrop.ItemData Item(string name, int count)
    {
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = count;
        return item;
    }
}
