/*
 * Adds configured starting items to the truck's purchased list each time the game asks the item
 * manager for purchased items, but only on the host during a level. The setting string is parsed
 * into name and count pairs. Each name is matched against the stats manager's item dictionary, and
 * its count is topped up against what is already purchased. Free slots are counted per item
 * volume, minus the purchased items. They are then filled in rounds that give each wanted item at
 * most one slot per pass, so every item gets a share before any takes a second. Items left without
 * a slot are logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Puts the configured items onto the truck when a level is loaded on the master client.
/// </summary>
internal sealed class Loadout : Feature
{
    /// <summary>
    /// Upper bound on an explicit count in Parse, so "X#50" is stored as 20.
    /// </summary>
    internal const int MaxCount = 20;

    /// <summary>
    /// Count marker meaning one copy per player in the room. Parse stores it for entries with no
    /// valid count, and Supply swaps it for the player count.
    /// </summary>
    internal const int PerPlayer = -1;

    /// <summary>
    /// Names already warned about, so each unknown name is logged only the first time it is met.
    /// </summary>
    private static readonly HashSet<string> reportedUnknown = new();

    internal Loadout() : base("Loadout") { }

    protected override bool Wanted => Settings.Loadout.Value;

    protected override Type[] Patches => new[] { typeof(PurchasedItemsPatch) };

    /// <summary>
    /// Entries are split on ';' and the count on '#'. Anything after a second '#' is ignored.
    /// Example: "A#3;B;;C#0;D#x;E#-2" gives A→3, B→-1, D→-1 and E→-1, because a count that fails to
    /// parse or is negative falls back to -1. The empty entry and C, with its explicit zero, are
    /// dropped.
    /// </summary>
    internal static List<KeyValuePair<string, int>> Parse(string value)
    {
        var entries = new List<KeyValuePair<string, int>>();
        foreach (var raw in value.Split(';'))
        {
            var parts = raw.Split('#');

            var id = parts[0].Trim();
            if (id.Length == 0)
                continue;

            var count = PerPlayer;
            if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out var parsed) && parsed >= 0)
            {
                if (parsed == 0)
                    continue;
                count = Mathf.Min(parsed, MaxCount);
            }

            entries.Add(new(id, count));
        }

        return entries;
    }

    /// <summary>
    /// Inverse of Parse. An entry with -1 is written as the bare name, and any other entry as
    /// "name#count".
    /// </summary>
    internal static string Serialize(IEnumerable<KeyValuePair<string, int>> entries)
        => string.Join(";", entries.Select(entry => entry.Value == PerPlayer ? entry.Key : $"{entry.Key}#{entry.Value}"));

    /// <summary>
    /// Destroyed items are skipped by Unity's bool check. Returns null when nothing matches, and
    /// the dictionary's order decides which item wins if several match.
    /// </summary>
    private static Item Find(string name)
    {
        return StatsManager.instance.itemDictionary.Values.FirstOrDefault(item => item && GameAccess.IsNamed(item, name));
    }

    private static void Supply(ItemManager manager)
    {
        var purchased = manager.purchasedItems;
        // Falls back to 1 without a room and never goes below 1, so per-player entries always ask
        // for at least one item.
        var players = Mathf.Max(1, PhotonNetwork.CurrentRoom?.PlayerCount ?? 1);

        var wanted = new List<Item>();
        // wanted keeps the config order without duplicates. missing holds how many more of each
        // item are needed, and can reach zero or below when enough are already owned.
        var missing = new Dictionary<Item, int>();
        foreach (var (name, value) in Parse(Settings.LoadoutItems.Value))
        {
            var item = Find(name);
            if (!GameAccess.Spawnable(item))
            {
                if (reportedUnknown.Add(name))
                    Plugin.Log.LogWarning($"Loadout item \"{name}\" does not exist.");
                continue;
            }

            if (!missing.ContainsKey(item))
                wanted.Add(item);
            // A repeated name overwrites the earlier target instead of adding to it. Example: four
            // players, an entry "X" and one X already purchased give 4 - 1 = 3.
            missing[item] = (value == PerPlayer ? players : value) - purchased.Count(owned => owned == item);
        }

        // Counts slots per volume type from the manager's volume list. Each purchased item then
        // uses one slot of its volume, so 5 slots with 2 owned items leaves 3.
        var free = manager.itemVolumes.Where(volume => volume != null).GroupBy(volume => volume.itemVolume).ToDictionary(group => group.Key, group => group.Count());
        foreach (var item in purchased)
        {
            if (free.TryGetValue(item.itemVolume, out var left))
                free[item.itemVolume] = left - 1;
        }

        var placed = true;
        // Repeats passes until a whole pass places nothing, which happens once every item is
        // satisfied or has no free slot of its volume.
        while (placed)
        {
            placed = false;
            foreach (var item in wanted)
            {
                if (missing[item] > 0 && free.TryGetValue(item.itemVolume, out var left) && left > 0)
                {
                    purchased.Add(item);
                    missing[item]--;
                    free[item.itemVolume] = left - 1;
                    placed = true;
                }
            }
        }

        // Lists each shortfall as "name xN" for the warning.
        var leftOut = wanted.Where(item => missing[item] > 0).Select(item => $"{item.itemName} x{missing[item]}").ToList();
        if (leftOut.Count > 0)
            Plugin.Log.LogWarning("No room in the truck for these loadout items: " + string.Join(", ", leftOut));
    }

    [HarmonyPatch(typeof(ItemManager), nameof(ItemManager.GetPurchasedItems))]
    private static class PurchasedItemsPatch
    {
        /// <summary>
        /// Acts only on the master client or in single player, in a level, and with a stats manager
        /// present.
        /// </summary>
        private static void Postfix(ItemManager __instance)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel() && StatsManager.instance)
                Supply(__instance);
        }
    }
}
