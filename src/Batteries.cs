/*
 * Keeps item batteries from draining by setting the round director's infinite-battery debug flag
 * on the host and by skipping bar removal there. In multiplayer, the host queues each battery
 * whose removal it skipped. Tick then sends that battery's current bars and life to the other
 * players by RPC 0.3 seconds of real time later. The queue and the due list are static, shared by
 * the patch and Tick. OnDisable clears the flag and the queue.
 */
namespace HostEssentials;

using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

// Item batteries that never run out.
internal sealed class Batteries : Feature
{
    // Delay before the battery state is sent again.
    private const float ResendDelay = 0.3f;

    // Batteries whose state is sent again, with the time it is due.
    private static readonly Dictionary<ItemBattery, float> resends = new Dictionary<ItemBattery, float>();
    /// <summary>
    /// Reused on every tick to collect the due batteries, since entries cannot be removed from
    /// resends while it is being iterated.
    /// </summary>
    private static readonly List<ItemBattery> due = new List<ItemBattery>();
    private static class Game
    {
        internal static readonly AccessTools.FieldRef<RoundDirector, bool> InfiniteBattery =
            AccessTools.FieldRefAccess<RoundDirector, bool>("debugInfiniteBattery");
    }

    internal Batteries()
        : base("Batteries")
    {
    }

    protected override bool Wanted => Settings.InfiniteBatteries.Value;

    protected override System.Type[] Patches => new[]
    {
        typeof(RoundDirectorAwakePatch),
        typeof(RemoveFullBarPatch),
    };

    protected override void OnEnable() => SetInfinite(RoundDirector.instance, true);

    protected override void OnDisable()
    {
        SetInfinite(RoundDirector.instance, false);
        resends.Clear();
    }

    // Sends the state of the batteries that are due to the other players.
    internal override void Tick()
    {
        if (resends.Count == 0)
            return;

        var now = Time.realtimeSinceStartup;

        due.Clear();
        foreach (var pair in resends)
        {
            // Destroyed batteries are also collected, but only so that they are removed from the
            // queue.
            if (now >= pair.Value || !pair.Key)
                due.Add(pair.Key);
        }

        foreach (var battery in due)
        {
            resends.Remove(battery);

            var view = battery ? battery.GetComponent<PhotonView>() : null;
            if (view && SemiFunc.IsMasterClient())
                view.RPC("BatteryFullPercentChangeRPC", RpcTarget.Others, GameAccess.BatteryBars(battery), false, battery.batteryLife, false);
        }
    }

    private static void SetInfinite(RoundDirector round, bool infinite)
    {
        if (round && SemiFunc.IsMasterClientOrSingleplayer())
            Game.InfiniteBattery(round) = infinite;
    }

    // A new round director starts with infinite batteries.
    [HarmonyPatch(typeof(RoundDirector), "Awake")]
    private static class RoundDirectorAwakePatch
    {
        private static void Postfix(RoundDirector __instance) => SetInfinite(__instance, true);
    }

    // The host skips the bar removal and sends the battery state again shortly after.
    [HarmonyPatch(typeof(ItemBattery), "RemoveFullBar")]
    private static class RemoveFullBarPatch
    {
        private static bool Prefix(ItemBattery __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return true;

            // Each skipped removal before the delay passes overwrites the due time, so a battery
            // drained steadily is sent 0.3 seconds after its last skipped removal.
            if (SemiFunc.IsMultiplayer())
                resends[__instance] = Time.realtimeSinceStartup + ResendDelay;

            // Returning false skips the game's RemoveFullBar on the host and in singleplayer,
            // while other players run it as usual.
            return false;
        }
    }
}
