/*
 * Places upgrade and drone items in free hiding spots of a level, removes those items once they
 * reach extraction, and can hide their map markers. On the host or in singleplayer, after the game
 * sets up valuable volumes in a level, SpawnInHidingSpots walks each volume that got no valuable
 * and sits under no prop switch. SpawnValuablePatch tags used volumes with an empty UsedVolume
 * component so that check can see them. After an extraction point destroys its haul, each spawned
 * item standing in an extraction room is passed to ItemPurchase and destroyed. LevelItemsOnMap
 * keeps the markers it hides in a static list and shows them again when disabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostEssentials
{
    internal sealed class LevelItems : Feature
    {
        internal LevelItems() : base("LevelItems")
        {
        }

        protected override bool Wanted => Settings.UpgradeItems.Value || Settings.DroneItems.Value;

        protected override System.Type[] Patches { get; } =
        {
            typeof(SpawnValuablePatch),
            typeof(VolumesSetupPatch),
            typeof(ExtractionPatch)
        };

        private static class Game
        {
            internal static readonly AccessTools.FieldRef<ItemAttributes, string> AssetName =
                AccessTools.FieldRefAccess<ItemAttributes, string>("itemAssetName");
        }

        private sealed class UsedVolume : MonoBehaviour
        {
        }

        private static void SpawnInHidingSpots()
        {
            foreach (var volume in Object.FindObjectsByType<ValuableVolume>(FindObjectsSortMode.None))
            {
                if (volume.GetComponent<UsedVolume>() || volume.GetComponentInParent<ValuablePropSwitch>()) continue;

                SemiFunc.itemType type;
                // Tiny volumes can hold an upgrade and Small ones a drone, each only with its
                // setting on; Roll is drawn only after the first two checks pass. Example:
                // UpgradeChance 25 gives each free tiny volume about a one-in-four chance.
                if (volume.VolumeType == ValuableVolume.Type.Tiny && Settings.UpgradeItems.Value &&
                    LevelItemSpawner.Roll(Settings.UpgradeChance.Value)) type = SemiFunc.itemType.item_upgrade;
                else if (volume.VolumeType == ValuableVolume.Type.Small && Settings.DroneItems.Value &&
                         LevelItemSpawner.Roll(Settings.DroneChance.Value)) type = SemiFunc.itemType.drone;
                else continue;

                // Pick returns null when no item qualifies, and the volume is then left empty.
                var item = LevelItemSpawner.Pick(type, Settings.CheaperItemsMoreOften.Value);
                if (item) LevelItemSpawner.Spawn(item, volume.transform.position, volume.transform.rotation);
            }
        }

        [HarmonyPatch(typeof(ValuableDirector), "SpawnValuable")]
        private static class SpawnValuablePatch
        {
            // Marks volumes that already received a valuable.
            private static void Prefix(ValuableVolume _volume)
            {
                // The check keeps a volume from getting a second UsedVolume.
                if (_volume && !_volume.GetComponent<UsedVolume>())
                    _volume.gameObject.AddComponent<UsedVolume>();
            }
        }

        [HarmonyPatch(typeof(ValuableDirector), "VolumesAndSwitchSetup")]
        private static class VolumesSetupPatch
        {
            private static void Postfix()
            {
                // Items are spawned only on the host or in singleplayer, and only inside a level.
                if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

                SpawnInHidingSpots();
            }
        }

        [HarmonyPatch(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList")]
        private static class ExtractionPatch
        {
            private static void Postfix()
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer()) return;

                foreach (var found in Object.FindObjectsByType<LevelItemSpawner.FoundItem>(FindObjectsSortMode.None))
                {
                    var roomCheck = found.GetComponent<RoomVolumeCheck>();
                    var attributes = found.GetComponent<ItemAttributes>();
                    var physics = found.GetComponent<PhysGrabObject>();

                    // An item counts when it has all three components and any of its current rooms
                    // is an extraction room; it is then logged through ItemPurchase under its
                    // asset name and destroyed.
                    if (roomCheck && attributes && physics &&
                        roomCheck.CurrentRooms.Exists(room => room && room.Extraction))
                    {
                        StatsManager.instance.ItemPurchase(Game.AssetName(attributes));
                        physics.DestroyPhysGrabObject();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Hides the map markers of upgrade and drone items in levels.
    /// </summary>
    internal sealed class LevelItemsOnMap : Feature
    {
        internal LevelItemsOnMap() : base("LevelItemsOnMap")
        {
        }

        protected override bool Wanted => Settings.HideLevelItemsOnMap.Value;

        protected override System.Type[] Patches { get; } = { typeof(MapPatch) };

        /// <summary>
        /// Shared across all hides; destroyed entries are pruned on each add.
        /// </summary>
        private static readonly List<MapCustomEntity> hidden = new List<MapCustomEntity>();

        private static class Game
        {
            internal static readonly AccessTools.FieldRef<MapCustom, MapCustomEntity> MapEntity =
                AccessTools.FieldRefAccess<MapCustom, MapCustomEntity>("mapCustomEntity");
        }

        protected override void OnDisable()
        {
            // Deactivating a GameObject stops its coroutines, so each surviving marker is
            // reactivated and its Logic coroutine started again before the list is cleared.
            foreach (var entity in hidden)
            {
                if (!entity) continue;
                entity.gameObject.SetActive(true);
                entity.StartCoroutine(entity.Logic());
            }

            hidden.Clear();
        }

        [HarmonyPatch(typeof(Map), "AddCustom")]
        private static class MapPatch
        {
            private static void Postfix(MapCustom mapCustom)
            {
                // Acts only in levels, and only on map entries whose object carries ItemAttributes
                // with an item set.
                if (!SemiFunc.RunIsLevel() || !mapCustom || !mapCustom.TryGetComponent(out ItemAttributes item) ||
                    !item.item) return;

                var type = item.item.itemType;
                var entity = Game.MapEntity(mapCustom);
                if ((type == SemiFunc.itemType.item_upgrade || type == SemiFunc.itemType.drone) && entity)
                {
                    hidden.RemoveAll(existing => !existing);
                    entity.gameObject.SetActive(false);
                    hidden.Add(entity);
                }
            }
        }
    }
}
