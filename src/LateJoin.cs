/*
 * Lets players join a run that is already under way and brings them up to date with the level.
 * LateJoin is a Feature whose Harmony patches hook these points: level generation, player arrival
 * and departure, level changes, scene loads, outgoing RPCs, truck screen departure messages and
 * extraction activation. Each hook hands the call to JoinSession, which for several hooks decides
 * whether the game's own code runs at all. Replay holds the messages that rebuild a joiner's view.
 * Loading replays the shop keycard door, and World replays the level's live state through a fixed
 * series of steps, each addressed to that one player.
 */
using System;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostEssentials
{
    internal sealed class LateJoin : Feature
    {
        internal LateJoin() : base("LateJoin")
        {
        }

        /// <summary>
        /// Wanted is true while JoinSession reports Busy, even with the LateJoin setting off; Tick
        /// keeps checking it and calls Refresh once both are false.
        /// </summary>
        protected override bool Wanted => Settings.LateJoin.Value || JoinSession.Busy;

        protected override Type[] Patches { get; } =
        {
            typeof(LevelStartPatch),
            typeof(PlayerSpawnPatch),
            typeof(PlayerEnteredPatch),
            typeof(PlayerLeftPatch),
            typeof(DestroyRunObjectsPatch),
            typeof(ChangeLevelPatch),
            typeof(RestartScenePatch),
            typeof(LoadLevelPatch),
            typeof(RpcPatch),
            typeof(TruckLevelDeparturePatch),
            typeof(TruckShopDeparturePatch),
            typeof(TeamWipeCheckPatch),
            typeof(ModulesReadyPatch),
            typeof(LoadingFinishedPatch),
            typeof(ExtractionRequestPatch),
            typeof(TruckIntroExtractionPatch)
        };

        protected override Type[] Requires { get; } = { typeof(JoinAccess) };

        protected override void OnDisable() => JoinSession.Stop();

        /// <summary>
        /// JoinSession.Tick runs before the Wanted check, so any change it makes to Busy is seen in
        /// the same call.
        /// </summary>
        internal override void Tick()
        {
            JoinSession.Tick();
            if (!Wanted) Refresh();
        }

        [HarmonyPatch(typeof(LevelGenerator), "Start")]
        private static class LevelStartPatch
        {
            /// <summary>
            /// Runs as a prefix, so JoinSession hears of a new level before the game's Start code
            /// runs.
            /// </summary>
            private static void Prefix() => JoinSession.OnLevelStart();
        }

        [HarmonyPatch(typeof(LevelGenerator), "PlayerSpawn")]
        private static class PlayerSpawnPatch
        {
            /// <summary>
            /// A false return skips the game's PlayerSpawn entirely, which happens whenever
            /// SuppressNativeSpawn is true.
            /// </summary>
            private static bool Prefix() => !JoinSession.SuppressNativeSpawn;
        }

        [HarmonyPatch(typeof(NetworkManager), "OnPlayerEnteredRoom")]
        private static class PlayerEnteredPatch
        {
            /// <summary>
            /// A postfix, so the game handles the new player first and JoinSession is told
            /// afterwards.
            /// </summary>
            private static void Postfix(Player newPlayer) => JoinSession.OnPlayerEntered(newPlayer);
        }

        [HarmonyPatch(typeof(NetworkManager), "OnPlayerLeftRoom")]
        private static class PlayerLeftPatch
        {
            /// <summary>
            /// A prefix, so JoinSession sees the leaving player before the game's own handler runs.
            /// </summary>
            private static void Prefix(Player otherPlayer) => JoinSession.OnPlayerLeft(otherPlayer);
        }

        [HarmonyPatch(typeof(NetworkManager), "DestroyRunObjects")]
        private static class DestroyRunObjectsPatch
        {
            /// <summary>
            /// The game's DestroyRunObjects runs only when JoinSession allows it; a false return
            /// skips it.
            /// </summary>
            private static bool Prefix() => JoinSession.AllowNativeRunObjectCleanup();
        }

        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        [HarmonyPriority(Priority.First)]
        private static class ChangeLevelPatch
        {
            /// <summary>
            /// Priority.First puts this prefix ahead of other patches' prefixes on ChangeLevel, so
            /// JoinSession sees the three arguments first; a false return skips the game's
            /// ChangeLevel.
            /// </summary>
            private static bool Prefix(RunManager __instance, bool _completedLevel, bool _levelFailed,
                RunManager.ChangeLevelType _changeLevelType) =>
                JoinSession.OnChangeLevel(__instance, _completedLevel, _levelFailed, _changeLevelType);
        }

        [HarmonyPatch(typeof(RunManager), "RestartScene")]
        private static class RestartScenePatch
        {
            /// <summary>
            /// Never blocks RestartScene; it only passes the RunManager to JoinSession beforehand.
            /// </summary>
            private static void Prefix(RunManager __instance) => JoinSession.OnRestartScene(__instance);
        }

        [HarmonyPatch(typeof(PhotonNetwork), "LoadLevel", new[] { typeof(string) })]
        private static class LoadLevelPatch
        {
            // Only the string overload of PhotonNetwork.LoadLevel is patched, and JoinSession gets
            // the scene name before the load starts.
            private static void Prefix(string levelName) => JoinSession.OnLoadLevel(levelName);
        }

        /// <summary>
        /// Matches the PhotonNetwork.RPC overload that takes both an RpcTarget and a single Player
        /// by its full parameter list.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), "RPC", new[]
        {
            typeof(PhotonView), typeof(string), typeof(RpcTarget), typeof(Player), typeof(bool), typeof(object[])
        })]
        private static class RpcPatch
        {
            private static void Prefix(PhotonView view, string methodName, ref RpcTarget target, Player player)
            {
                // Only sends with no single Player reach OnRpcSending, which can rewrite target
                // through the ref parameter before PUN uses it; sends aimed at one player pass
                // untouched.
                if (player == null) JoinSession.OnRpcSending(view, methodName, ref target);
            }

            // As a Finalizer it runs after every call to this overload, including those with a
            // player and those that throw, so OnRpcSent follows each call whether or not
            // OnRpcSending ran.
            private static void Finalizer() => JoinSession.OnRpcSent();
        }

        [HarmonyPatch(typeof(TruckScreenText), "ChatMessageLevel")]
        private static class TruckLevelDeparturePatch
        {
            /// <summary>
            /// While HoldTransitions is true the truck screen's ChatMessageLevel is skipped;
            /// ChatMessageShop below follows the same rule.
            /// </summary>
            private static bool Prefix() => !JoinSession.HoldTransitions;
        }

        [HarmonyPatch(typeof(TruckScreenText), "ChatMessageShop")]
        private static class TruckShopDeparturePatch
        {
            private static bool Prefix() => !JoinSession.HoldTransitions;
        }

        [HarmonyPatch(typeof(RunManager), "Update")]
        private static class TeamWipeCheckPatch
        {
            /// <summary>
            /// The Prefix and Finalizer bracket every RunManager.Update; the Finalizer runs even
            /// when Update throws, so BeforeTeamWipeCheck is paired with AfterTeamWipeCheck.
            /// </summary>
            private static void Prefix() => JoinSession.BeforeTeamWipeCheck();
            private static void Finalizer() => JoinSession.AfterTeamWipeCheck();
        }

        [HarmonyPatch(typeof(LevelGenerator), "ModulesReadyRPC")]
        private static class ModulesReadyPatch
        {
            /// <summary>
            /// Reports the client that sent ModulesReadyRPC, after the game has handled the
            /// message.
            /// </summary>
            private static void Postfix(PhotonMessageInfo _info) => JoinSession.OnModulesReady(_info.Sender);
        }

        [HarmonyPatch(typeof(PlayerAvatar), "LoadingLevelAnimationCompletedRPC")]
        private static class LoadingFinishedPatch
        {
            private static void Postfix(PlayerAvatar __instance, PhotonMessageInfo _info)
            {
                // Counts only when the message comes from the owner of that avatar's view; a
                // report with no sender, or from any other client about this avatar, is ignored.
                if (__instance.photonView && _info.Sender != null && _info.Sender == __instance.photonView.Owner)
                    JoinSession.OnLoadingFinished(__instance);
            }
        }

        [HarmonyPatch(typeof(RoundDirector), "RequestExtractionPointActivationRPC")]
        private static class ExtractionRequestPatch
        {
            /// <summary>
            /// A false return drops the activation request for that view ID before the game handles
            /// it.
            /// </summary>
            private static bool Prefix(int photonViewID) => JoinSession.AllowExtractionRequest(photonViewID);
        }

        [HarmonyPatch(typeof(ExtractionPoint), "ActivateTheFirstExtractionPointAutomaticallyWhenAPlayerLeaveTruck")]
        private static class TruckIntroExtractionPatch
        {
            /// <summary>
            /// JoinSession can block the game's automatic activation of the first extraction point
            /// when a player leaves the truck.
            /// </summary>
            private static bool Prefix() => JoinSession.AllowIntroExtraction();
        }
    }

    /// <summary>
    /// Replays the level's current state to a player arriving mid-run: enemies, valuable prices,
    /// the haul lists, the extraction points, dead players and item states.
    /// Each message goes only to the recipient.
    /// </summary>
    internal static class Replay
    {
        /// <summary>
        /// Sends StateSetRPC with the fixed value 1 when the door exists and is in any state other
        /// than Closed, whereas KeycardDoor below acts only on Open.
        /// </summary>
        internal static void Loading(Player player)
        {
            var shopDoor = ShopKeycardDoor.instance;
            if (shopDoor && JoinAccess.KeycardState(shopDoor) != ShopKeycardDoor.State.Closed)
                shopDoor.GetComponent<PhotonView>().RPC("StateSetRPC", player, 1);
        }

        /// <summary>
        /// Runs the replay steps in this order for one recipient, then calls
        /// SemiFunc.ShopUpdateCost when the run is in the shop.
        /// </summary>
        internal static void World(Player player)
        {
            Enemies(player);
            Valuables(player);
            ValuableBoxes(player);
            HaulLists(player);
            Extraction(player);
            DeadPlayers(player);
            EquippedItems(player);
            Batteries(player);
            ItemValues(player);
            KeycardDoor(player);
            UpgradeStands(player);
            BrokenMelee(player);

            if (SemiFunc.RunIsShop()) SemiFunc.ShopUpdateCost();
        }

        private static void Enemies(Player player)
        {
            var director = EnemyDirector.instance;
            // Does nothing without a director or its spawned list.
            if (!director || director.enemiesSpawned == null) return;

            foreach (var enemy in director.enemiesSpawned)
            {
                if (!enemy) continue;
                // Each entry that EnemySpawned reports false for gets DespawnRPC sent to the
                // joiner; destroyed entries are skipped.
                if (!JoinAccess.EnemySpawned(enemy))
                    enemy.photonView.RPC("DespawnRPC", player);
            }
        }

        private static void Valuables(Player player)
        {
            if (!ValuableDirector.instance) return;

            foreach (var valuable in ValuableDirector.instance.valuableList)
            {
                var view = valuable ? valuable.GetComponent<PhotonView>() : null;
                // A ViewID of 0 means the view has no network ID yet and cannot be addressed.
                if (!view || view.ViewID == 0) continue;
                if (!JoinAccess.ValueSet(valuable)) continue;

                // The current dollar value goes first, then DiscoverRPC only for valuables already
                // discovered.
                view.RPC("DollarValueSetRPC", player, GameAccess.ValueCurrent(valuable));
                if (JoinAccess.Discovered(valuable)) view.RPC("DiscoverRPC", player);
            }
        }

        private static void ValuableBoxes(Player player)
        {
            foreach (var box in UnityEngine.Object.FindObjectsByType<ItemValuableBox>(FindObjectsSortMode.None))
            {
                var view = box.GetComponent<PhotonView>();
                // Boxes at zero or below send nothing.
                if (view && box.CurrentValue > 0f)
                    view.RPC("UpdateValueRPC", player, box.CurrentValue);
            }
        }

        private static void HaulLists(Player player)
        {
            var round = RoundDirector.instance;
            if (!round) return;

            // Re-adds each object in both haul lists, skipping destroyed entries and those without
            // a PhotonView.
            foreach (var valuable in round.dollarHaulList)
            {
                var view = valuable ? valuable.GetComponent<PhotonView>() : null;
                if (view) view.RPC("AddToDollarHaulListRPC", player);
            }

            foreach (var box in round.valuableBoxHaulList)
            {
                var view = box ? box.GetComponent<PhotonView>() : null;
                if (view) view.RPC("AddToExtractionHaulRPC", player);
            }
        }

        /// <summary>
        /// Replays every extraction point, then the active point, the surplus and the all-completed
        /// flag.
        /// </summary>
        private static void Extraction(Player player)
        {
            var round = RoundDirector.instance;
            if (!round) return;

            // In the shop, completed points are replayed as idle.
            var shop = SemiFunc.RunIsShop();

            // The head is skipped in the loop and replayed last, so its view becomes replayed
            // whenever it has one.
            var head = GameAccess.PointCurrent(round);
            // Holds the last non-null view from ReplayPoint; the surplus message goes through it.
            PhotonView replayed = null;
            var anyCompleted = false;

            // Branch points keep their own settled state; only the single head is told where we are.
            foreach (var point in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                // Checked before the head test, so every point, the head included, is tested for
                // the Complete state.
                anyCompleted |= GameAccess.PointState(point) == ExtractionPoint.State.Complete;
                if (point == head) continue;

                replayed = ReplayPoint(point, shop, player) ?? replayed;
            }

            if (head)
            {
                replayed = ReplayPoint(head, shop, player) ?? replayed;

                // Sent after the head's own state, naming the head by view ID, and only when
                // PointActive reports true.
                if (JoinAccess.PointActive(round))
                {
                    round.GetComponent<PhotonView>()
                        .RPC("ExtractionPointActivateRPC", player, head.GetComponent<PhotonView>().ViewID);
                }
            }

            var surplus = JoinAccess.PointSurplus(round);
            // Example: a surplus of 500, no point Complete and at least one point with a view
            // sends ExtractionPointSurplusRPC(500) through the last replayed view; a surplus of 0
            // or any Complete point sends nothing.
            if (surplus != 0 && replayed && !anyCompleted) replayed.RPC("ExtractionPointSurplusRPC", player, surplus);

            if (JoinAccess.AllPointsCompleted(round))
                round.GetComponent<PhotonView>().RPC("ExtractionCompletedAllRPC", player);
        }

        private static PhotonView ReplayPoint(ExtractionPoint point, bool shop, Player player)
        {
            var view = point.GetComponent<PhotonView>();
            if (!view) return null;

            // A point that settles to Idle sends nothing, yet its view is still returned and can
            // carry the surplus; only a point without a PhotonView returns null.
            var state = Settled(point, shop);
            if (state != ExtractionPoint.State.Idle)
            {
                // The haul goal goes before the state, and only when above zero.
                if (point.haulGoal > 0) view.RPC("HaulGoalSetRPC", player, point.haulGoal);
                view.RPC("StateSetRPC", player, state);
            }

            return view;
        }

        /// <summary>
        /// Maps the live state to the replayed one. Active, Extracting and LastPoint become
        /// LastPoint when TaxReturn holds and Failed otherwise. Failed, Finished and HaulComplete
        /// become Failed. Completed stays Completed except in the shop, where it becomes Idle, and
        /// any other state becomes Idle. Example: an Extracting point with TaxReturn false is
        /// replayed as Failed.
        /// </summary>
        private static ExtractionPoint.State Settled(ExtractionPoint point, bool shop)
        {
            switch (GameAccess.PointState(point))
            {
                case ExtractionPoint.State.Active:
                case ExtractionPoint.State.Extracting:
                case ExtractionPoint.State.LastPoint:
                    return JoinAccess.TaxReturn(point)
                        ? ExtractionPoint.State.LastPoint
                        : ExtractionPoint.State.Failed;

                case ExtractionPoint.State.Failed:
                case ExtractionPoint.State.Finished:
                case ExtractionPoint.State.HaulComplete:
                    return ExtractionPoint.State.Failed;

                case ExtractionPoint.State.Completed:
                    return shop ? ExtractionPoint.State.Idle : ExtractionPoint.State.Completed;

                default:
                    return ExtractionPoint.State.Idle;
            }
        }

        private static void DeadPlayers(Player player)
        {
            foreach (var other in GameDirector.instance.PlayerList)
            {
                // Skips the joiner's own avatar by owner actor number and sends PlayerDeathRPC
                // with -1 for each other player that DeadSet reports dead.
                if (!other || other.photonView.OwnerActorNr == player.ActorNumber) continue;
                if (GameAccess.DeadSet(other)) other.photonView.RPC("PlayerDeathRPC", player, -1);
            }
        }

        private static void EquippedItems(Player player)
        {
            foreach (var item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
            {
                // Only equipped items with a live owner other than the joiner are sent, as the
                // Equipped state, the ItemSpot value and the owner's view ID.
                if (!item.IsEquipped()) continue;
                var owner = item.GetOwnerPlayerAvatar();
                if (owner && owner.photonView.OwnerActorNr != player.ActorNumber)
                {
                    item.photonView.RPC("RPC_UpdateItemState", player, (int)ItemEquippable.ItemState.Equipped,
                        JoinAccess.ItemSpot(item), owner.photonView.ViewID);
                }
            }
        }

        private static void Batteries(Player player)
        {
            foreach (var battery in UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None))
            {
                var view = battery.GetComponent<PhotonView>();
                // Sends the bar count and batteryLife, with both flag arguments false, for every
                // battery that has a PhotonView.
                if (view)
                    view.RPC("BatteryFullPercentChangeRPC", player, GameAccess.BatteryBars(battery), false,
                        battery.batteryLife, false);
            }
        }

        private static void ItemValues(Player player)
        {
            foreach (var item in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            {
                var view = item.GetComponent<PhotonView>();
                // Items whose view has no network ID yet are skipped.
                if (view && view.ViewID != 0) view.RPC("GetValueRPC", player, JoinAccess.ItemValue(item));
            }
        }

        private static void KeycardDoor(Player player)
        {
            var shopDoor = ShopKeycardDoor.instance;
            // Only the Open state is replayed here, sent as its int value.
            if (shopDoor && JoinAccess.KeycardState(shopDoor) == ShopKeycardDoor.State.Open)
                shopDoor.GetComponent<PhotonView>().RPC("StateSetRPC", player, (int)ShopKeycardDoor.State.Open);
        }

        private static void UpgradeStands(Player player)
        {
            foreach (var stand in UnityEngine.Object.FindObjectsByType<UpgradeStand>(FindObjectsSortMode.None))
            {
                var view = stand.GetComponent<PhotonView>();
                if (!view) continue;

                var max = JoinAccess.MaxRerolls(stand);
                // A maximum of 0 is sent and a negative one is not, while the reroll count is sent
                // only when above zero.
                if (max >= 0) view.RPC("SyncMaxRerollCountRPC", player, max);

                var rerolls = JoinAccess.Rerolls(stand);
                if (rerolls > 0) view.RPC("SyncRerollCountRPC", player, rerolls);
            }
        }

        private static void BrokenMelee(Player player)
        {
            foreach (var melee in UnityEngine.Object.FindObjectsByType<ItemMelee>(FindObjectsSortMode.None))
            {
                var view = melee.GetComponent<PhotonView>();
                // Only melee items in the Broken state send MeleeBreakRPC.
                if (view && melee.currentState == ItemMelee.State.Broken)
                    view.RPC("MeleeBreakRPC", player);
            }
        }
    }
}
