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
}
