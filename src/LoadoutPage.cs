/*
 * Builds the loadout rows from the saved setting and writes the setting back on every change. Fill
 * parses the saved entries and matches each to an available item or keeps it aside. It then walks
 * the groups in order, with a final Other group taking every item not yet placed, and adds a
 * header plus one row per member, sorted by display name. OptionOf and Changed map between option
 * indexes and stored values: 0 is Off and absent from the dictionary, 1 is -1 for per player, and
 * any index n above 1 is the count n - 1.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.Localization;
using Object = UnityEngine.Object;

namespace HostEssentials;

/// <summary>
/// The loadout page: one row per spawnable item, grouped by item type, choosing Off, one per player, or a fixed
/// count from 1 to 20. The choices persist in <see cref="Settings.LoadoutItems"/>.
/// </summary>
internal sealed class LoadoutPage : ListPage
{
    /// <summary>
    /// Indexes into the array Options builds; the counts occupy indexes 2 to 21.
    /// </summary>
    private const int OffOption = 0;
    private const int PerPlayerOption = 1;

    // The item groups, in display order; items matching no group end up in Other.
    private static readonly (Text header, SemiFunc.itemType[]? types)[] Groups =
    [
        (Text.Guns, new[] { SemiFunc.itemType.gun, SemiFunc.itemType.gun_shotgun }),
        (Text.Melee, new[] { SemiFunc.itemType.melee }),
        (Text.Grenades, new[] { SemiFunc.itemType.grenade }),
        (Text.Mines, new[] { SemiFunc.itemType.mine }),
        (Text.Drones, new[] { SemiFunc.itemType.drone }),
        (Text.Orbs, new[] { SemiFunc.itemType.orb }),
        (Text.HealthPacks, new[] { SemiFunc.itemType.healthPack }),
        (Text.Carts, new[] { SemiFunc.itemType.cart, SemiFunc.itemType.pocket_cart }),
        (Text.Trackers, new[] { SemiFunc.itemType.tracker }),
        (Text.Tools, new[] { SemiFunc.itemType.tool }),
        (Text.Vehicles, new[] { SemiFunc.itemType.vehicle }),
        (Text.Upgrades, new[] { SemiFunc.itemType.item_upgrade, SemiFunc.itemType.player_upgrade })
    ];

    // The items shown, in row order, so a change writes the choices back in that order.
    private readonly List<Item> shown = new();

    // The current choices per item, and the saved entries no available item matches, kept after them.
    private readonly Dictionary<Item, int> chosen = new(); // -1 is one per player; anything else is a fixed count 1-20
    private readonly List<KeyValuePair<string, int>> kept = new();

    protected override void Fill()
    {
        (string label, int count)[] modes = Options();
        List<Item> available = Available();
        Dictionary<Item, string> names = available.ToDictionary(item => item, DisplayName);

        foreach (KeyValuePair<string, int> entry in Loadout.Parse(Settings.LoadoutItems.Value))
        {
            // The first available item matching the saved name wins; if two entries match one
            // item, the later one overwrites the earlier.
            Item? item = available.FirstOrDefault(candidate => GameAccess.IsNamed(candidate, entry.Key));
            if (item) { chosen[item] = entry.Value; }
            else { kept.Add(entry); } // nothing here recognises the name, kept as it is
        }

        HashSet<Item> placed = new();
        // Other has no type list, so it collects whatever the earlier groups left unplaced; a
        // group with no members gets no header.
        foreach ((Text header, SemiFunc.itemType[]? types) in Groups.Append((Text.Other, null)))
        {
            List<Item> members = available
                .Where(item => types == null ? !placed.Contains(item) : types.Contains(item.itemType))
                .OrderBy(item => names[item]).ToList();
            if (members.Count == 0) { continue; }
            placed.UnionWith(members);
            AddHeader(header);
            foreach (Item item in members)
            {
                shown.Add(item);
                // Every row shares one options array; the callback captures its item so Changed
                // knows which choice to rewrite.
                AddRow(names[item], modes, OptionOf(item), option => Changed(item, option));
            }
            EndGroup();
        }
    }

    /// <summary>
    /// The row options: Off, Per player, then the counts 1 to 20.
    /// </summary>
    private static (string label, int count)[] Options()
    {
        List<(string label, int count)> options = new()
        {
            (Texts.Get(Text.Off), 0),
            (Texts.Get(Text.PerPlayer), 100)
        };
        for (int count = 1; count <= Loadout.MaxCount; count++)
        {
            // The bar fill is count * 5 percent, e.g. 7 gives 35 and 20 gives 100, the same fill
            // Per player shows.
            options.Add((count.ToString(CultureInfo.InvariantCulture), count * 100 / Loadout.MaxCount));
        }
        return options.ToArray();
    }

    /// <summary>
    /// Every spawnable item: the stats manager's item dictionary, or the items in its folder while that is empty,
    /// filtered by <see cref="GameAccess.Spawnable"/>, power crystals excluded.
    /// </summary>
    private static List<Item> Available()
    {
        StatsManager? stats = StatsManager.instance;
        // Without a stats manager there are no items, and Fill adds no groups.
        if (!stats) { return new List<Item>(); }

        // Falls back to loading the items from the folder while the dictionary is still empty.
        IEnumerable<Item> pool = stats.itemDictionary.Count > 0
            ? stats.itemDictionary.Values
            : Resources.LoadAll<Item>(stats.folderPath);
        // Distinct keeps repeated items out of the name dictionary in Fill, whose ToDictionary
        // would throw on a duplicate key.
        return pool.Distinct()
            .Where(item => GameAccess.Spawnable(item) && item.itemType != SemiFunc.itemType.power_crystal)
            .ToList();
    }

    /// <summary>
    /// The item's localized name when it has one, else its item name.
    /// </summary>
    private static string DisplayName(Item item)
    {
        string? localized = item.itemNameLocalized ? item.itemNameLocalized.GetLocalizedString() : null;
        return string.IsNullOrEmpty(localized) ? item.itemName : localized;
    }

    /// <summary>
    /// The option index an item's choice shows as: Off, Per player, or its count.
    /// </summary>
    private int OptionOf(Item item)
    {
        if (!chosen.TryGetValue(item, out int count)) { return OffOption; }
        // A saved count of 3 maps to index 4, labelled 3; a count above 20 maps past the end, and
        // AddRow's clamp shows it as 20.
        return count == Loadout.PerPlayer ? PerPlayerOption : PerPlayerOption + count;
    }

    /// <summary>
    /// A change: rewrites this item's choice and saves every shown choice in row order, followed by the kept entries.
    /// </summary>
    private void Changed(Item item, int option)
    {
        if (option == OffOption) { chosen.Remove(item); }
        else { chosen[item] = option == PerPlayerOption ? Loadout.PerPlayer : option - 1; }
        // Only shown items with a choice are written, in row order, followed unchanged by the
        // entries no available item matched, so those entries survive a change.
        Settings.LoadoutItems.Value = Loadout.Serialize(
            shown.Where(chosen.ContainsKey)
                .Select(shownItem => new KeyValuePair<string, int>(shownItem.name, chosen[shownItem]))
                .Concat(kept));
    }
}
