/*
 * Chooses and spawns the items placed in level hiding spots. Pick draws one item of a type by
 * weight, and Spawn creates it over the network in multiplayer or locally otherwise, tagging the
 * local copy with FoundItem. Roll turns a percent into a yes or no.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HostEssentials
{
    internal static class LevelItemSpawner
    {
        internal sealed class FoundItem : MonoBehaviour
        {
        }

        internal static Item Pick(SemiFunc.itemType type, bool cheaperMoreOften)
        {
            // ExcludedItems is a semicolon-separated list; names are trimmed and blanks dropped.
            var excluded = Settings.ExcludedItems.Value.Split(';').Select(name => name.Trim())
                .Where(name => name.Length > 0).ToList();

            candidates.Clear();
            var total = 0f;
            foreach (var item in StatsManager.instance.itemDictionary.Values)
            {
                // Requiring valueMin above zero keeps Weight from dividing by zero.
                if (!GameAccess.Spawnable(item) || item.itemType != type || !item.value ||
                    item.value.valueMin <= 0f || excluded.Any(item.IsNamed)) continue;

                candidates.Add(item);
                total += Weight(item, cheaperMoreOften);
            }

            if (candidates.Count == 0) return null;

            // Example: with cheaperMoreOften, valueMin 1000 and 4000 weigh 0.001 and 0.00025, so
            // the cheaper item is picked four times in five.
            var roll = UnityEngine.Random.Range(0f, total);
            foreach (var item in candidates)
            {
                roll -= Weight(item, cheaperMoreOften);
                if (roll <= 0f) return item;
            }

            // Floating point leaves the roll a hair above the final step.
            return candidates[candidates.Count - 1];
        }

        internal static void Spawn(Item item, Vector3 position, Quaternion rotation)
        {
            var spawned = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, position, rotation)
                : Object.Instantiate(item.prefab.Prefab, position, rotation);

            // Only the local copy gets FoundItem, and the host-only extraction check looks for
            // exactly that marker.
            if (spawned) spawned.AddComponent<FoundItem>();
        }

        internal static bool Roll(float percent)
        {
            // A percent of 0 or less never passes.
            return UnityEngine.Random.Range(0f, 100f) < percent;
        }

        private static float Weight(Item item, bool cheaperMoreOften)
        {
            return cheaperMoreOften ? 1f / item.value.valueMin : 1f;
        }

        /// <summary>
        /// Reused across calls and cleared at the start of each Pick.
        /// </summary>
        private static readonly List<Item> candidates = new List<Item>();
    }
}
