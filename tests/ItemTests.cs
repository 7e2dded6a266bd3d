/*
 * Covers the item features: infinite batteries that keep a removed bar and tell the other players
 * shortly after, and the loadout setting that tops up purchased items for each level, together
 * with its parsing and writing. It also covers a shop stocked with every spawnable item without
 * spending the budget, level item markers hidden on the map, and upgrades placed in free hiding
 * spots that count as bought once hauled at extraction. Items come from LoadoutPageTests.MakeItem
 * and are registered in the StatsManager dictionary under their prefixed name.
 */
using HarmonyLib;
using BepInEx.Logging;
using HostEssentials;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ItemTests : PluginTest
{
    [Fact]
    public void BatteriesKeepTheirBarsAndTheOthersHearOfThem()
    {
        PhotonNetwork.OpenRoom();
        var guest = PhotonNetwork.AddPlayer("Guest");
        var round = new GameObject("Round", typeof(PhotonView), typeof(RoundDirector)).GetComponent<RoundDirector>();
        // With the default setting, a newly created RoundDirector must already have its
        // debugInfiniteBattery field switched on.
        Assert.True(AccessTools.FieldRefAccess<RoundDirector, bool>("debugInfiniteBattery")(round));
        new GameObject("Run").AddComponent<RunManager>();
        var battery = new GameObject("Flashlight", typeof(PhotonView), typeof(ItemBattery)).GetComponent<ItemBattery>();
        var view = battery.GetComponent<PhotonView>().Allocate();

        // The charge stays at 100 after a bar is removed. The guest hears of it only after more
        // than 0.2 seconds: nothing after the first 0.2, then exactly one
        // BatteryFullPercentChangeRPC for the battery's view after 0.4.
        battery.RemoveFullBar();
        Assert.Equal(100f, battery.batteryLife);
        Engine.Step(0.2f);
        Assert.Empty(guest.Received);
        Engine.Step(0.2f);
        Assert.Equal($"{view.ViewID}:BatteryFullPercentChangeRPC", Assert.Single(guest.Received).name);

        // With the setting off, removing a bar takes charge away as usual.
        Settings.InfiniteBatteries.Value = false;
        battery.RemoveFullBar();
        Assert.True(battery.batteryLife < 100f);
    }

    [Fact]
    public void LoadoutTopsUpPurchasedItemsForTheLevel()
    {
        PhotonNetwork.OpenRoom();
        PhotonNetwork.AddPlayer("Guest");
        RunInLevel();
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        var a = LoadoutPageTests.MakeItem("A", SemiFunc.itemType.gun);
        var b = LoadoutPageTests.MakeItem("B", SemiFunc.itemType.melee);
        stats.itemDictionary[a.name] = a;
        stats.itemDictionary[b.name] = b;
        stats.itemsPurchased[a.name] = 1;
        var manager = new GameObject("Items").AddComponent<ItemManager>();
        for (var slot = 0; slot < 10; slot++)
            manager.itemVolumes.Add(new GameObject("Volume").AddComponent<ItemVolume>());
        // A#3 asks for three of A, B has no count, and Nowhere names no registered item.
        Settings.LoadoutItems.Value = "A#3;B;Nowhere";

        // Calling twice shows the top-up is not added again. A, bought once, ends at three. B,
        // with no count and two players in the room, ends at two.
        manager.GetPurchasedItems();
        manager.GetPurchasedItems();

        Assert.Equal(3, manager.purchasedItems.Count(item => item == a));
        Assert.Equal(2, manager.purchasedItems.Count(item => item == b));
        // The unknown name is logged exactly once across both calls.
        Assert.Single(ManualLogSource.Lines, line => line.Contains("\"Nowhere\" does not exist"));
    }

    [Fact]
    public void LoadoutParseAndSerializeKeepTheirRules()
    {
        // Parse trims the spaces around A and drops both the empty entry and C with its zero
        // count. It clamps 50 down to 20 and gives a missing or unreadable count, as for B and E,
        // the value -1.
        var parsed = Loadout.Parse(" A #3;B;;C#0;D#50;E#x");
        Assert.Equal(new[] { ("A", 3), ("B", -1), ("D", 20), ("E", -1) }, parsed.Select(entry => (entry.Key, entry.Value)));
        // Serialize writes -1 entries without a count, so B and E lose their suffix, and the order
        // is kept.
        Assert.Equal("A#3;B;D#20;E", Loadout.Serialize(parsed));
    }

    [Fact]
    public void FullShopStocksEverySpawnableItemAndKeepsTheBudget()
    {
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        var gun = LoadoutPageTests.MakeItem("Gun", SemiFunc.itemType.gun);
        var pack = LoadoutPageTests.MakeItem("Health Pack", SemiFunc.itemType.healthPack);
        var broken = LoadoutPageTests.MakeItem("Broken", SemiFunc.itemType.gun);
        // A disabled item must be left out of the stock.
        broken.disabled = true;
        foreach (var item in new[] { gun, pack, broken })
            stats.itemDictionary[item.name] = item;
        var shop = new GameObject("Shop").AddComponent<ShopManager>();
        shop.totalCurrency = 500; // affords nothing

        shop.ShopInitialize();

        // The gun goes to the general list and the pack to the health-pack list. Currency is
        // untouched, and the spawn target is int.MaxValue, so no count limit cuts the stock.
        Assert.Equal(new[] { gun }, shop.potentialItems);
        Assert.Equal(new[] { pack }, shop.potentialItemHealthPacks);
        Assert.Equal(500, shop.totalCurrency);
        Assert.Equal(int.MaxValue, shop.itemSpawnTargetAmount);
    }

    [Fact]
    public void LevelItemMarkersHideOnTheMapAndReturnWhenSwitchedOff()
    {
        RunInLevel();
        var map = new GameObject("Map").AddComponent<Map>();
        // Reads the marker that the map created for each object from MapCustom's mapCustomEntity
        // field.
        var entity = AccessTools.FieldRefAccess<MapCustom, MapCustomEntity>("mapCustomEntity");
        MapCustomEntity Marker(SemiFunc.itemType type)
        {
            var found = new GameObject("Found", typeof(ItemAttributes), typeof(MapCustom));
            found.GetComponent<ItemAttributes>().item = LoadoutPageTests.MakeItem(type.ToString(), type);
            map.AddCustom(found.GetComponent<MapCustom>(), null, Color.white);
            return entity(found.GetComponent<MapCustom>());
        }

        // With the default setting, the drone's marker is hidden while the gun's stays shown.
        var drone = Marker(SemiFunc.itemType.drone);
        var gun = Marker(SemiFunc.itemType.gun);
        Assert.False(drone.gameObject.activeSelf);
        Assert.True(gun.gameObject.activeSelf);

        // Switching the setting off must show the hidden marker again at once, and a new upgrade
        // marker is shown as well.
        Settings.HideLevelItemsOnMap.Value = false;
        Assert.True(drone.gameObject.activeSelf);
        Assert.True(Marker(SemiFunc.itemType.item_upgrade).gameObject.activeSelf);
    }

    [Fact]
    public void FreeHidingSpotsGetUpgradesThatAreBoughtAtExtraction()
    {
        RunInLevel();
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        var upgrade = LoadoutPageTests.MakeItem("Upgrade Strength", SemiFunc.itemType.item_upgrade);
        // The upgrade prefab gets the parts that the spawn and haul code read from the clone.
        foreach (var part in new[] { typeof(ItemAttributes), typeof(RoomVolumeCheck), typeof(PhysGrabObject) })
            upgrade.prefab.Prefab.AddComponent(part);
        stats.itemDictionary[upgrade.name] = upgrade;
        Settings.UpgradeChance.Value = 100f;
        var director = new GameObject("Valuables").AddComponent<ValuableDirector>();
        ValuableVolume Spot(Transform parent = null)
        {
            var spot = new GameObject("Spot").AddComponent<ValuableVolume>();
            spot.transform.SetParent(parent);
            return spot;
        }
        // Three spots: a free one, one filled through SpawnValuable, and one under a
        // ValuablePropSwitch. Even at a chance of 100, only the free spot may get an upgrade, so
        // exactly one clone is expected.
        Spot();
        AccessTools.Method(typeof(ValuableDirector), "SpawnValuable").Invoke(director, new object[] { null, Spot(), "" }); // taken
        Spot(new GameObject("Switch").AddComponent<ValuablePropSwitch>().transform);
        List<GameObject> Found() => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Where(found => found.name == "Item Upgrade Strength(Clone)").ToList();

        AccessTools.Method(typeof(ValuableDirector), "VolumesAndSwitchSetup").Invoke(director, null);

        var spawned = Assert.Single(Found());
        // Putting the clone in a room marked Extraction and emptying the haul list counts as a
        // purchase: itemsPurchased becomes 1 and the clone is destroyed.
        spawned.GetComponent<RoomVolumeCheck>().CurrentRooms.Add(new GameObject("Extraction Room").AddComponent<RoomVolume>());
        spawned.GetComponent<RoomVolumeCheck>().CurrentRooms[0].Extraction = true;
        new GameObject("Extraction").AddComponent<ExtractionPoint>().DestroyAllPhysObjectsInHaulList();
        Assert.Equal(1, stats.itemsPurchased[upgrade.name]);
        Assert.Empty(Found());
    }
}
