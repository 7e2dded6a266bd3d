/*
 * On the host, this sometimes spawns a health item when a killed enemy's despawn produces a
 * valuable orb. DespawnPatch reads the enemy health's spawnValuableCurrent before and after
 * EnemyParent.Despawn, and passes the first count through Harmony's __state. Only a rise in that
 * count calls Drop, which rolls the configured chance, picks a health item and spawns it.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HostEssentials;

// Sometimes drops a health pack when a killed enemy spawns its valuable orb. The orb count is
// compared before and after the despawn, so a despawn that spawns no orb drops nothing.
internal sealed class HealthPackDrops : Feature
{
    internal HealthPackDrops() : base("HealthPackDrops") { }

    protected override bool Wanted => Settings.HealthPackDrops.Value;

    protected override Type[] Patches => new[] { typeof(DespawnPatch) };

    private static class Game
    {
        internal static readonly AccessTools.FieldRef<EnemyHealth, int> SpawnedValuables =
            AccessTools.FieldRefAccess<EnemyHealth, int>("spawnValuableCurrent");
    }

    private static void Drop(Enemy? enemy)
    {
        // Nothing happens for a null enemy or a failed roll, and the same is true later when no
        // health item is picked.
        if (!enemy || !LevelItemSpawner.Roll(Settings.HealthPackChance.Value))
        {
            return;
        }

        var item = LevelItemSpawner.Pick(SemiFunc.itemType.healthPack, true);
        if (!item)
        {
            return;
        }

        var source = enemy.CustomValuableSpawnTransform ? enemy.CustomValuableSpawnTransform : enemy.CenterTransform;
        // The item appears one unit above the enemy's custom valuable spawn point, or above its
        // centre when that point is not set.
        LevelItemSpawner.Spawn(item, source.position + Vector3.up, Quaternion.identity);
    }

    private static int SpawnedOrbs(EnemyParent parent)
    {
        var health = GameAccess.HealthOf(parent);
        // An enemy without health counts as 0, so both counts match and nothing drops.
        return health ? Game.SpawnedValuables(health) : 0;
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class DespawnPatch
    {
        private static void Prefix(EnemyParent __instance, out int __state)
        {
            // The count is taken on every client, but only the host's postfix acts on it.
            __state = SpawnedOrbs(__instance);
        }

        private static void Postfix(EnemyParent __instance, int __state)
        {
            if (SemiFunc.IsMasterClientOrSingleplayer() && SpawnedOrbs(__instance) > __state)
            {
                Drop(GameAccess.ParentEnemy(__instance));
            }
        }
    }
}
