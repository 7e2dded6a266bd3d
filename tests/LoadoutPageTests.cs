/*
 * Supplies MakeItem, the item factory the other test classes share, and checks the loadout page
 * opened from the settings menu. Its rows must be grouped under a header for each item type,
 * stepping a row's slider must write the count into Settings.LoadoutItems, and the Back button
 * must close the page and return to settings.
 */
using HostEssentials;
using TMPro;
using UnityEngine;
using Xunit;

public class LoadoutPageTests : PluginTest
{
    internal static Item MakeItem(string name, SemiFunc.itemType type)
    {
        // The dictionary key and prefab name carry the "Item " prefix while itemName stays bare;
        // every item is worth 1000 to 2000.
        var item = new Item { name = "Item " + name, itemName = name, itemType = type, value = new Value { valueMin = 1000, valueMax = 2000 } };
        item.prefab = new PrefabRef { ResourcePath = "Items/" + item.name, Prefab = new GameObject(item.name) };
        // DontDestroyOnLoad keeps the prefab alive across the level loads that other tests start.
        UnityEngine.Object.DontDestroyOnLoad(item.prefab.Prefab);
        return item;
    }

    [Fact]
    public void LoadoutButtonOpensRowsThatWriteTheSetting()
    {
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        foreach (var item in new[] { MakeItem("Gun Handgun", SemiFunc.itemType.gun), MakeItem("Melee Sword", SemiFunc.itemType.melee), MakeItem("Drone Battery", SemiFunc.itemType.drone) })
            stats.itemDictionary[item.name] = item;
        // Gone names no registered item, so it gets no row but must survive in the setting after a
        // row is changed.
        Settings.LoadoutItems.Value = "Gone#2";
        var menu = new GameObject("Menu", typeof(RectTransform), typeof(MenuManager)).GetComponent<MenuManager>();

        var settings = menu.PageOpen(MenuPageIndex.Settings);
        Engine.Step();
        var loadout = settings.transform.Find("Menu Button - Loadout").GetComponent<MenuButton>();
        Assert.Equal("LOADOUT", loadout.GetComponentInChildren<TextMeshProUGUI>().text);
        loadout.Press();

        var page = ListPage.Open;
        var scroller = page.ScrollBox.scroller;
        var pieces = Enumerable.Range(0, scroller.childCount).Select(index => scroller.GetChild(index).name).ToList();
        // Row names use the item's bare name, and each row follows the header for its type, in the
        // order guns, melee, drones.
        Assert.Equal(new[] { "Header Guns", "Row Gun Handgun", "Header Melee", "Row Melee Sword", "Header Drones", "Row Drone Battery" }, pieces);

        var row = scroller.Find("Row Gun Handgun").GetComponent<MenuSlider>();
        for (var step = 0; step < 4; step++) row.Step(1); // Off, per player, 1, 2, 3
        // The changed row's entry is written first, with its prefixed name, and the unknown entry
        // is kept after it.
        Assert.Equal("Item Gun Handgun#3;Gone#2", Settings.LoadoutItems.Value);

        page.transform.Find("Back/Menu Button - Back").GetComponent<MenuButton>().Press();
        // Back destroys the page, so the page compares as false.
        Assert.False(page);
        Assert.Equal(MenuPageIndex.Settings, menu.currentMenuPage.menuPageIndex);
    }
}
