/*
 * Gives the host's shop every spawnable item. When the shop gathers its item pools from the stats
 * manager, the budget is lifted for that call. Catalog items the pools left out are then added,
 * the per-kind amount targets are raised to int.MaxValue, and each pool is trimmed to spawnable
 * items and reordered. When the item volumes are filled, the secret volumes are filled first from
 * their own pools. Any item whose pool count the fill leaves unchanged then gets a spot on the
 * floor at a level path point. Clients restore the budget but otherwise leave the shop as the game
 * builds it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Stocks the shop with every spawnable item: the pools get back the catalog
/// items they left out, lose their amount and budget limits, and keep one
/// copy of each item after their duplicates. Whatever the shelves cannot hold
/// is placed on the floor at level path points away from the truck and the
/// extraction points.
/// </summary>
internal sealed class ShopStock : Feature
{
    /// <summary>
    /// Registers under the name ShopStock; Wanted ties the feature to the FullShopStock setting,
    /// and Patches lists the two Harmony classes below.
    /// </summary>
    internal ShopStock() : base("ShopStock") { }

    protected override bool Wanted => Settings.FullShopStock.Value;

    protected override System.Type[] Patches => new[]
    {
        typeof(ItemPoolPatch),
        typeof(PopulatePatch)
    };

    // Consumables first, upgrades, health, then the rest.
    private static readonly SemiFunc.itemType[] ShelfPriority =
    [
        SemiFunc.itemType.power_crystal,
        SemiFunc.itemType.item_upgrade,
        SemiFunc.itemType.healthPack,
        SemiFunc.itemType.drone,
        SemiFunc.itemType.orb,
        SemiFunc.itemType.grenade,
        SemiFunc.itemType.mine,
        SemiFunc.itemType.melee,
        SemiFunc.itemType.gun,
        SemiFunc.itemType.tracker,
        SemiFunc.itemType.tool,
        SemiFunc.itemType.pocket_cart,
        SemiFunc.itemType.cart,
        SemiFunc.itemType.player_upgrade
    ];

    /// <summary>
    /// Yields the live pool lists in a fixed order: general, consumables, upgrades, health packs,
    /// then each secret pool. A caller that adds to or reorders a yielded list changes the shop's
    /// own pool.
    /// </summary>
    private static IEnumerable<List<Item>> Pools(ShopManager shop)
    {
        yield return shop.potentialItems;
        yield return shop.potentialItemConsumables;
        yield return shop.potentialItemUpgrades;
        yield return shop.potentialItemHealthPacks;
        foreach (var secret in shop.potentialSecretItems.Values)
            yield return secret;
    }

    /// <summary>
    /// Maps each item to its number of entries across all pools; an item listed twice in one pool
    /// and once in another counts 3. Taken before and after the volume fill, it shows which items'
    /// counts the fill left unchanged.
    /// </summary>
    private static Dictionary<Item, int> Count(ShopManager shop) =>
        Pools(shop).SelectMany(pool => pool).GroupBy(item => item).ToDictionary(group => group.Key, group => group.Count());

    /// <summary>
    /// Puts the duplicate entries first, then one copy of each item ordered
    /// by shelf priority.
    /// </summary>
    private static void OneOfEachFirst(List<Item> pool)
    {
        // Example: [A, B, A, C] splits into placed [A, B, C] and reserve [A], so the pool becomes
        // [A] followed by A, B, C sorted by ShelfPriority.
        var seen = new HashSet<Item>();
        var placed = new List<Item>();
        var reserve = new List<Item>();
        foreach (var item in pool)
            (seen.Add(item) ? placed : reserve).Add(item);
        pool.Clear();
        pool.AddRange(reserve);
        // OrderBy is stable, so items of one type keep their relative order. A type absent from
        // ShelfPriority gets index -1 and sorts ahead of every listed type.
        pool.AddRange(placed.OrderBy(item => System.Array.IndexOf(ShelfPriority, item.itemType)));
    }

    /// <summary>
    /// Adds every spawnable catalog item missing from the pools, unless its
    /// purchase limit is reached, to the pool of its kind.
    /// </summary>
    private static void AddLeftOut(ShopManager shop)
    {
        // The set is taken once, before any addition, and the catalog values are made distinct, so
        // each left-out item is added at most once.
        HashSet<Item> inPools = [.. Pools(shop).SelectMany(pool => pool)];
        foreach (var item in StatsManager.instance.itemDictionary.Values.Distinct())
        {
            // Items that fail GameAccess.Spawnable, or already sit in some pool, are skipped.
            if (!GameAccess.Spawnable(item) || inPools.Contains(item))
                continue;
            // An item with a purchase cap stays out once the run's purchased total for its name
            // reaches maxPurchaseAmount; with a cap of 2 and 2 bought, it is not added.
            if (item.maxPurchase && StatsManager.instance.GetItemsUpgradesPurchasedTotal(item.name) >= item.maxPurchaseAmount)
                continue;

            PoolFor(shop, item).Add(item);
        }
    }

    /// <summary>
    /// Upgrades, health packs and power crystals go to their own pools, other items with no secret
    /// shop type go to the general pool, and the rest go to the secret pool of their type. A
    /// missing secret pool is created and stored in potentialSecretItems, so later additions of
    /// that type reach the same list.
    /// </summary>
    private static List<Item> PoolFor(ShopManager shop, Item item) =>
        item.itemType switch
        {
            SemiFunc.itemType.item_upgrade => shop.potentialItemUpgrades,
            SemiFunc.itemType.healthPack => shop.potentialItemHealthPacks,
            SemiFunc.itemType.power_crystal => shop.potentialItemConsumables,
            _ when item.itemSecretShopType == SemiFunc.itemSecretShopType.none => shop.potentialItems,
            _ => shop.potentialSecretItems.TryGetValue(item.itemSecretShopType, out var secret) ? secret
                : shop.potentialSecretItems[item.itemSecretShopType] = new List<Item>()
        };

    /// <summary>
    /// Points where the extra items can stand on the floor: rings around the
    /// level path points outside the truck, away from truck and extraction
    /// rooms.
    /// </summary>
    private static List<Vector3> FloorSpots(int count)
    {
        // A path point counts only if it still exists, is not a truck point and has no truck or
        // extraction room volume within 1.5 units. With none left, the result is empty and no
        // floor item is placed.
        var spots = new List<Vector3>();
        var roomMask = LayerMask.GetMask("RoomVolume");
        var points = LevelGenerator.Instance.LevelPathPoints
            .Where(point => point
                && !point.Truck
                && !Physics.OverlapSphere(point.transform.position, 1.5f, roomMask)
                    .Select(collider => collider.GetComponentInParent<RoomVolume>())
                    .Any(room => room && (room.Truck || room.Extraction)))
            .ToList();
        if (points.Count == 0)
            return spots;

        // Spots cycle through the points, and each full pass starts a ring turned 90 degrees
        // further about the vertical; the integer division ring / 4 lengthens the offset from 0.5
        // to 1.0 units after four rings. With 3 points and 7 items, items 0-2 sit 0.5 forward of
        // points 0-2, items 3-5 sit 0.5 to the side, and item 6 sits 0.5 behind point 0, each
        // lifted 0.5 units.
        for (var i = 0; i < count; i++)
        {
            var ring = i / points.Count;
            var offset = Quaternion.Euler(0f, ring * 90f, 0f) * Vector3.forward * (0.5f * (1 + ring / 4));
            spots.Add(points[i % points.Count].transform.position + offset + Vector3.up * 0.5f);
        }
        return spots;
    }

    /// <summary>
    /// Builds the pools without the budget limit, then adds the left-out
    /// items, lifts the amount limits and orders each pool.
    /// </summary>
    [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
    private static class ItemPoolPatch
    {
        /// <summary>
        /// The budget is saved in __state and set to int.MaxValue while the game's method runs, so
        /// the budget does not limit which items it gathers.
        /// </summary>
        private static void Prefix(ShopManager __instance, out int __state)
        {
            __state = __instance.totalCurrency;
            __instance.totalCurrency = int.MaxValue;
        }

        /// <summary>
        /// A Harmony finalizer runs even when the patched method throws, so the saved budget is
        /// restored in every case; only on the master client are the pools changed afterwards.
        /// </summary>
        private static void Finalizer(ShopManager __instance, int __state)
        {
            __instance.totalCurrency = __state;
            if (SemiFunc.IsNotMasterClient())
                return;

            AddLeftOut(__instance);
            // Each of the four amount targets becomes int.MaxValue, so none of them stays below
            // the pool sizes.
            __instance.itemSpawnTargetAmount = int.MaxValue;
            __instance.itemConsumablesAmount = int.MaxValue;
            __instance.itemUpgradesAmount = int.MaxValue;
            __instance.itemHealthPacksAmount = int.MaxValue;
            foreach (var pool in Pools(__instance))
            {
                // Items from AddLeftOut already pass Spawnable; this filter strips gathered
                // entries that fail it before each pool is reordered.
                pool.RemoveAll(item => !GameAccess.Spawnable(item));
                OneOfEachFirst(pool);
            }
        }
    }

    /// <summary>
    /// Fills the secret shop volumes from their pools before the shelves are
    /// filled, then places every item the fill left untouched on the floor.
    /// </summary>
    [HarmonyPatch]
    private static class PopulatePatch
    {
        /// <summary>
        /// Each reflected member is resolved once, when the class is first used, by passing the
        /// lookup result and a readable name to GameAccess.Require.
        /// </summary>
        private static readonly MethodInfo SpawnShopItem = GameAccess.Require<MethodInfo>(
            AccessTools.Method(typeof(PunManager), "SpawnShopItem"), "PunManager.SpawnShopItem");
        private static readonly MethodInfo ItemSpawnApply = GameAccess.Require<MethodInfo>(
            AccessTools.Method(typeof(PunManager), "ItemSpawnApply"), "PunManager.ItemSpawnApply");
        private static readonly System.Type ItemSpawnType = GameAccess.Require<System.Type>(
            AccessTools.Inner(typeof(PunManager), "ItemSpawn"), "PunManager.ItemSpawn");
        private static readonly FieldInfo SpawnPrefab = GameAccess.Require<FieldInfo>(
            AccessTools.Field(ItemSpawnType, "prefab"), "PunManager.ItemSpawn.prefab");
        private static readonly FieldInfo SpawnPosition = GameAccess.Require<FieldInfo>(
            AccessTools.Field(ItemSpawnType, "position"), "PunManager.ItemSpawn.position");
        private static readonly FieldInfo SpawnRotation = GameAccess.Require<FieldInfo>(
            AccessTools.Field(ItemSpawnType, "rotation"), "PunManager.ItemSpawn.rotation");

        /// <summary>
        /// Picks the ShopPopulateItemVolumes overload that takes one parameter; Harmony binds the
        /// _spawns arguments below to that parameter by name.
        /// </summary>
        private static MethodBase TargetMethod() =>
            AccessTools.GetDeclaredMethods(typeof(PunManager))
                .First(method => method.Name == "ShopPopulateItemVolumes" && method.GetParameters().Length == 1);

        /// <summary>
        /// Runs before the game fills the volumes. A null __state marks a client, and the postfix
        /// then does nothing.
        /// </summary>
        private static void Prefix(object __instance, object _spawns, out Dictionary<Item, int> __state)
        {
            __state = null;
            if (SemiFunc.IsNotMasterClient())
                return;

            var shop = ShopManager.instance;
            // The count is taken before the secret volumes are filled, so changes made while
            // filling them also show in the postfix comparison.
            __state = Count(shop);

            // Each secret shop volume gets an item from its own pool and is
            // then removed.
            foreach (var secret in shop.secretItemVolumes)
            {
                // A secret type without a pool leaves pool null, and its volumes are then
                // destroyed without an item.
                shop.potentialSecretItems.TryGetValue(secret.Key, out var pool);
                foreach (var volume in secret.Value)
                {
                    if (!volume)
                        continue;
                    if (pool is not null)
                        SpawnShopItem.Invoke(__instance, new object[] { volume, pool, 0, true, _spawns });
                    Object.Destroy(volume.gameObject);
                }
                // Emptying each list leaves no secret volumes in the shop's table once the prefix
                // ends.
                secret.Value.Clear();
            }
        }

        private static void Postfix(object __instance, object _spawns, Dictionary<Item, int> __state)
        {
            if (__state is null)
                return;

            var left = Count(ShopManager.instance);
            // Floor items are those whose count across the pools matches the count from before the
            // fill; an item no longer in any pool is left out. With 2 copies before and 2 after,
            // the item goes to the floor; with 2 before and 1 after, it does not.
            var floor = __state.Keys.Where(item => left.TryGetValue(item, out var count) && count == __state[item]).ToList();
            // FloorSpots returns either one spot per item or none at all, and only that many
            // spawns are built.
            var spots = FloorSpots(floor.Count);
            for (var i = 0; i < spots.Count; i++)
            {
                // Each spawn is an instance of the game's inner ItemSpawn type, filled through
                // reflection with the item's prefab, its spot and its spawn rotation offset.
                var spawn = System.Activator.CreateInstance(ItemSpawnType);
                SpawnPrefab.SetValue(spawn, floor[i].prefab);
                SpawnPosition.SetValue(spawn, spots[i]);
                SpawnRotation.SetValue(spawn, floor[i].spawnRotationOffset);
                // When the patched method was given a spawn list, the floor items join that list;
                // otherwise each one is applied at once through ItemSpawnApply.
                if (_spawns is not null)
                    ((System.Collections.IList)_spawns).Add(spawn);
                else
                    ItemSpawnApply.Invoke(__instance, new[] { spawn });
            }

            // The counts are of distinct items: the shelf figure is every counted item minus those
            // meant for the floor.
            Plugin.Log.LogInfo($"Shop stocked with {__state.Count} items: {__state.Count - floor.Count} on shelves, {spots.Count} on the floor.");
            // The warning names the items past the last spot, which happens when FloorSpots found
            // no usable point.
            if (spots.Count < floor.Count)
                Plugin.Log.LogWarning("No place found for: " + string.Join(", ", floor.Skip(spots.Count).Select(item => item.itemName)));
        }
    }
}
