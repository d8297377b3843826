/*
 * Checks that loading the plugin registers every catalog prefab with the network manager and every
 * catalog item in the round's item list, using game state from the shared fixture.
 */
using System.Linq;
using Presents;
using Unity.Netcode;
using Xunit;

namespace Tests;

[Collection("game")]
public class StartTests
{
    readonly GameFixture _game;
    public StartTests(GameFixture game) => _game = game;

    [Fact]
    public void Plugin_loads_and_builds_its_eight_prefabs_into_the_game()
    {
        var prefabs = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).ToList();
        Assert.All(Catalog.Items, d => Assert.Contains(d.Prefab, prefabs));
        // Duplicates collapse under Distinct, so this needs eight different prefabs.
        Assert.Equal(8, Catalog.Items.Select(d => d.Prefab).Distinct().Count());
        var items = StartOfRound.Instance.allItemsList.itemsList;
        Assert.All(Catalog.Items, d => Assert.Contains(d.Item, items));
        // CrewCrate's prefab must carry a PresentItem component.
        Assert.NotNull(Catalog.Of(Presents.Rules.PresentKind.CrewCrate).Prefab.GetComponent<PresentItem>());
    }
}
