/*
 * On the host, when a dead enemy despawns, its timer is raised to at least a freshly rolled hold,
 * and heldUntil records when that hold ends. Later calls that set or shorten the timer are clamped
 * against the time left, and a spawn deletes the record. Both clamps read heldUntil, so they
 * change only enemies recorded by the despawn patch. Disabling the feature clears every record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// Keeps a killed enemy off the level for its full despawn time, so the game cannot cut the
/// hold short.
/// </summary>
internal sealed class RespawnDelay : Feature
{
    internal RespawnDelay() : base("RespawnDelay") { }

    protected override bool Wanted => Settings.RespawnDelay.Value;

    protected override Type[] Patches => new[]
    {
        typeof(DespawnPatch),
        typeof(SpawnPatch),
        typeof(TimerSetPatch),
        typeof(DecreasePatch),
    };

    /// <summary>
    /// Until when each held enemy stays off the level, in Time.time.
    /// </summary>
    private static readonly Dictionary<EnemyParent, float> heldUntil = new();

    protected override void OnDisable() => heldUntil.Clear();

    private static class Game
    {
        internal static readonly AccessTools.FieldRef<EnemyDirector, float> TimeMultiplier = AccessTools.FieldRefAccess<EnemyDirector, float>("despawnedTimeMultiplier");
    }

    /// <summary>
    /// Seconds left on a held enemy's off level hold.
    /// </summary>
    private static float Remaining(EnemyParent parent) => heldUntil.TryGetValue(parent, out var until) ? until - Time.time : 0f;

    /// <summary>
    /// Whether the enemy is actually dead, since Despawn also runs for living enemies.
    /// </summary>
    private static bool Killed(EnemyParent parent)
    {
        var health = GameAccess.HealthOf(parent);
        // A missing health component counts as not killed.
        return health && GameAccess.HealthCurrent(health) <= 0;
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class DespawnPatch
    {
        private static void Postfix(EnemyParent __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnemyDirector.instance || !Killed(__instance))
                return;

            // Rolls between the enemy's min and max and scales by the director's multiplier. For
            // example, a roll of 90 with multiplier 0.5 gives 45, and the timer keeps the largest
            // of its current value, 45 and 1 second.
            var hold = UnityEngine.Random.Range(__instance.DespawnedTimeMin, __instance.DespawnedTimeMax) * Game.TimeMultiplier(EnemyDirector.instance);
            __instance.DespawnedTimer = Mathf.Max(__instance.DespawnedTimer, hold, 1f);

            // Entries for destroyed enemies are pruned on each kill, so the dictionary does not
            // keep them.
            heldUntil.RemoveWhere(entry => !entry.Key);
            heldUntil[__instance] = Time.time + __instance.DespawnedTimer;
        }
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    private static class SpawnPatch
    {
        private static void Postfix(EnemyParent __instance) => heldUntil.Remove(__instance);
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.DespawnedTimerSet))]
    private static class TimerSetPatch
    {
        /// <summary>
        /// A new timer value is raised to the seconds left, so with 30 left a request for 10
        /// becomes 30. Unheld enemies give 0, so their values of 0 or more pass unchanged.
        /// </summary>
        private static void Prefix(EnemyParent __instance, ref float _time) => _time = Mathf.Max(_time, Remaining(__instance));
    }

    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.DisableDecrease))]
    private static class DecreasePatch
    {
        private static void Prefix(EnemyParent __instance, ref float _time)
        {
            var remaining = Remaining(__instance);
            // Limits the decrease to how far the timer sits above the remaining hold. With timer
            // 45 and 30 remaining, at most 15 is taken off.
            if (remaining > 0f)
                _time = Mathf.Min(_time, Mathf.Max(0f, __instance.DespawnedTimer - remaining));
        }
    }
}
