/*
 * Checks that saving and loading rebuild presents and Gift boxes as new objects carrying the same
 * seed, look, value and item index. It does this by comparing what was spawned before Game.Save
 * with what is spawned after Game.Load.
 */
using System.Linq;
using Presents;
using Presents.Rules;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Debug = Presents.Debug;
using Object = UnityEngine.Object;

namespace Tests;

[Collection("game")]
public class SaveTests
{
    readonly GameFixture _game;
    public SaveTests(GameFixture game) => _game = game;

    /// <summary>
    /// Every spawned grabbable, which after Reset means what is in the ship.
    /// </summary>
    static GrabbableObject[] ShipItems() => Object.FindObjectsOfType<GrabbableObject>().Where(g => g.IsSpawned).ToArray();

    // Opens the present in hand and returns what it gave.
    static Outcome OpenHeld()
    {
        Outcome? got = null;
        void Seen(OpenedInfo i) => got = i.Outcome;
        // The handler catches the outcome of this one opening and is removed in finally, so a
        // failed open leaves nothing attached to the static event.
        FxHooks.Opened += Seen;
        try { GameFixture.Open(); }
        finally { FxHooks.Opened -= Seen; }
        Assert.NotNull(got);
        return got.Value;
    }

    [Fact]
    public void A_saved_and_loaded_present_keeps_its_seed_look_and_value_and_rolls_the_same()
    {
        GameFixture.Reset();
        Debug.SpawnPresent(PresentKind.KrampusBox);
        Engine.Step();
        var saved = PresentItem.All.Single();
        int seed = saved.Seed, look = saved.LookSeed, value = saved.scrapValue;
        // Saved before opening, so the load brings back an unopened present.
        Assert.StartsWith("saved 1 items", Game.Save());

        Game.Grab(saved.NetworkObjectId);
        var first = OpenHeld();
        Assert.StartsWith("loaded 1 items", Game.Load());
        Engine.Step();
        var loaded = PresentItem.All.Single(p => p.IsSpawned);
        // Loading spawns a new object, which must carry the same seed, look and value.
        Assert.NotSame(saved, loaded);
        Assert.Equal((seed, look, value), (loaded.Seed, loaded.LookSeed, loaded.scrapValue));
        Assert.False(loaded.Opened);

        Game.Grab(loaded.NetworkObjectId);
        // The same seed must roll the same outcome as the first opening.
        Assert.Equal(first, OpenHeld());
    }

    [Fact]
    public void Ship_presents_become_Gift_boxes_worth_the_same_whose_item_index_a_save_keeps()
    {
        GameFixture.Reset();
        var held = GameFixture.Hold(PresentKind.Parcel);
        Debug.SpawnPresent(PresentKind.GoldHatbox);
        Engine.Step();
        var loose = PresentItem.All.Single(p => p != held);
        int value = loose.scrapValue;

        // Only the loose present is turned into a Gift box; the held one is counted separately.
        Assert.Equal("1 turned into Gifts; put down the 1 being held first", Debug.ShipPresentsToGifts());
        Engine.Step();
        Assert.False(loose.IsSpawned);
        Assert.True(held.IsSpawned && held.isHeld);
        var gift = Assert.Single(ShipItems().OfType<GiftBoxItem>());
        Assert.Equal(value, gift.scrapValue);
        Assert.True(gift.isInShipRoom && gift.isInElevator);
        // The index names a piece of moon scrap: never a present, never the Gift box itself.
        var all = StartOfRound.Instance.allItemsList.itemsList;
        // The saved item data is an index into allItemsList.
        int index = gift.GetItemDataToSave();
        Assert.InRange(index, 0, all.Count - 1);
        Assert.True(all[index].isScrap);
        Assert.False(Debug.Ours(all[index]));
        Assert.Null(all[index].spawnPrefab.GetComponent<GiftBoxItem>());

        Game.Drop();
        Engine.Run(0.5f);
        // Two items are saved: the dropped present and the Gift box.
        Assert.Equal("saved 2 items to " + System.IO.Path.Combine(_game.Dir, "save.txt"), Game.Save());
        Game.Load();
        Engine.Step();
        var back = Assert.Single(ShipItems().OfType<GiftBoxItem>());
        Assert.NotSame(gift, back);
        Assert.Equal((value, index), (back.scrapValue, back.GetItemDataToSave()));
        // After loading, the index restores the same item inside the box.
        Assert.Equal(all[index], back.objectInPresentItem);
    }
}
