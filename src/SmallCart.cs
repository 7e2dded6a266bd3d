/*
 * Makes the host's small carts absorb loose valuables and cosmetics during a level. Each time the
 * game counts a small cart's contents, Store finds the items within reach of its basket, parks
 * them as kinematic objects in a distant row, links their room checks to the cart and publishes
 * their summed value. The value goes into storedValue, which the value screen patch adds to what
 * the screen shows. Other players receive it through a Photon event that OnEvent writes into their
 * own storedValue. The room and extraction patches make parked items count where their cart
 * stands, while Prune trims the static tables and OnDisable clears them.
 */
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostEssentials;

/// <summary>
/// In a level, the host's small carts take in the loose valuables and
/// cosmetics lying in them: the items are parked out of the way, their value
/// is added to the cart's value screen and shared with the other players,
/// their rooms follow the cart, and extraction pulls them back to the cart.
/// Disabling the feature puts the parked items back into their carts.
/// </summary>
internal sealed class SmallCart : Feature
{
    internal SmallCart() : base("SmallCart") { }

    protected override bool Wanted => Settings.SmallCart.Value;

    protected override System.Type[] Patches => new[]
    {
        typeof(ObjectsInCartPatch),
        typeof(ValueScreenPatch),
        typeof(RoomCheckPatch),
        typeof(ExtractingVisualsPatch)
    };

    /// <summary>
    /// Photon event code for the stored value; the payload is the cart's view ID and the value.
    /// </summary>
    private const byte StoredValueEventCode = 177;
    // How long a parked item stays kinematic.
    private const float KeepParked = 1_000_000f;
    // Pitch between parked items along the row.
    private const float ParkingSpacing = 2f;
    /// <summary>
    /// ReleaseGap is the space left between items stacked on release, and ReleaseFallbackHeight is
    /// the thickness assumed for an item without solid colliders.
    /// </summary>
    private const float ReleaseGap = 0.05f;
    private const float ReleaseFallbackHeight = 0.3f;
    // Pausing impact detection when an item goes back down, so the item does
    // not bounce around where it lands.
    private const float ReleaseImpactGrace = 3f;
    // Seconds before an unchanged count is sent again.
    private const float ResendInterval = 2f;
    // Running index of parking spots, so parked items do not overlap.
    private static int parkingSlot;

    // How far the take-in box reaches relative to the cart's basket, per axis.
    private static readonly Vector3 ReachScale = new(1.4f, 3f, 1.4f);

    /// <summary>
    /// The items each cart has taken in, in parking order; only Store adds to it, so it fills only
    /// on the host or in singleplayer.
    /// </summary>
    private static readonly Dictionary<PhysGrabCart, List<PhysGrabObject>> parked = [];
    // The cart each stored item's rooms follow, each cart's last sent count
    // and when it went out, and the stored value added to each screen.
    private static readonly Dictionary<RoomVolumeCheck, PhysGrabCart> carried = [];
    private static readonly Dictionary<PhysGrabCart, int> sentValue = [];
    private static readonly Dictionary<PhysGrabCart, float> sentTime = [];
    private static readonly Dictionary<ValueScreen, int> storedValue = [];
    /// <summary>
    /// A shared overlap buffer, so Park sees at most 64 colliders per call.
    /// </summary>
    private static readonly Collider[] hits = new Collider[64];

    // Game fields that are not public.
    private static class Game
    {
        /// <summary>
        /// Field references into private game fields, read and written like ordinary fields.
        /// </summary>
        internal static readonly AccessTools.FieldRef<PhysGrabCart, Transform> InCart =
            AccessTools.FieldRefAccess<PhysGrabCart, Transform>("inCart");
        internal static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InExtractionPoint =
            AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inExtractionPoint");
        internal static readonly AccessTools.FieldRef<ValuableObject, RoomVolumeCheck> ValuableRooms =
            AccessTools.FieldRefAccess<ValuableObject, RoomVolumeCheck>("roomVolumeCheck");
        internal static readonly AccessTools.FieldRef<CosmeticWorldObject, RoomVolumeCheck> CosmeticRooms =
            AccessTools.FieldRefAccess<CosmeticWorldObject, RoomVolumeCheck>("roomVolumeCheck");
    }

    protected override void OnDisable()
    {
        foreach (var group in parked)
        {
            var cart = group.Key;
            if (!cart)
                continue;
            var basket = Game.InCart(cart);
            // Items are stacked along the basket's up axis, starting at the basket's floor, half
            // its height below its center.
            var height = -basket.lossyScale.y * 0.5f;
            foreach (var item in group.Value)
                if (item)
                {
                    var extent = Extent(item);
                    var thickness = extent?.size.y ?? ReleaseFallbackHeight;
                    // The center above the lift point, so the lowest point of
                    // anything not centered on its pivot is what comes to rest
                    // on the basket instead of being sunk into it.
                    var centerHeight = extent.HasValue ? item.transform.position.y - extent.Value.center.y : 0f;
                    if (item.GetComponent<PhysGrabObjectImpactDetector>() is { } detector)
                        detector.ImpactDisable(ReleaseImpactGrace);
                    // A zero-length kinematic override replaces the long one Park set, so the item
                    // falls under physics again.
                    item.OverrideKinematic(0f);
                    item.Teleport(basket.position + basket.up * (height + thickness * 0.5f + centerHeight), basket.rotation);
                    // Each item raises the next start by its thickness plus ReleaseGap. With a
                    // basket 1 unit tall, a centered first item 0.4 thick lands 0.3 below the
                    // basket center, and the next item starts at -0.05.
                    height += thickness + ReleaseGap;
                }
            // Publishing zero clears the screen's added value and, in multiplayer, tells the
            // others, unless zero was already the last value sent.
            Publish(cart, 0);
        }
        // Clearing every table stops the patches from redirecting rooms or adding screen value
        // once the feature is off.
        parked.Clear();
        carried.Clear();
        sentValue.Clear();
        sentTime.Clear();
        storedValue.Clear();
    }

    internal override void OnEvent(EventData photonEvent)
    {
        // Net.FromHost is given this event code and a count of 2, and events it rejects are
        // ignored; data[0] is the cart's view ID and data[1] is its value.
        if (!Net.FromHost(photonEvent, StoredValueEventCode, 2, out var data))
            return;
        var view = PhotonView.Find(data[0]);
        var cart = view ? view.GetComponent<PhysGrabCart>() : null;
        if (!cart || !cart.valueScreen)
            return;
        // Prune runs only when a new screen is about to be added, which keeps screens of destroyed
        // carts from piling up.
        if (!storedValue.ContainsKey(cart.valueScreen))
            Prune();
        // A negative value is stored as 0.
        storedValue[cart.valueScreen] = Mathf.Max(0, data[1]);
    }

    /// <summary>
    /// Takes in what lies in the cart and publishes the value of everything
    /// the cart holds.
    /// </summary>
    private static void Store(PhysGrabCart cart)
    {
        // A cart seen for the first time triggers a Prune and gets an empty list.
        if (!parked.TryGetValue(cart, out var held))
        {
            Prune();
            held = [];
            parked[cart] = held;
        }
        // Destroyed items are dropped before parking and summing.
        held.RemoveAll(item => !item);
        Park(cart, held);
        // Only valuables add value, and each is rounded first: current values of 120.6 and 79.4
        // give 121 + 79 = 200. Cosmetics add nothing.
        Publish(cart, held
            .Select(item => item.GetComponent<ValuableObject>())
            .Where(valuable => valuable)
            .Sum(valuable => Mathf.RoundToInt(GameAccess.ValueCurrent(valuable))));
    }

    /// <summary>
    /// The combined extent of an item's colliders, centered where they are -
    /// the rendered mesh is no guide to a model whose pivot is off to a side.
    /// </summary>
    private static Bounds? Extent(PhysGrabObject item)
    {
        // The first solid collider seeds the box, and each enabled non-trigger collider widens it;
        // an item with none returns null.
        Bounds? combined = null;
        foreach (var collider in item.GetComponentsInChildren<Collider>())
            if (collider.enabled && !collider.isTrigger)
            {
                var box = combined ?? collider.bounds;
                box.Encapsulate(collider.bounds);
                combined = box;
            }
        return combined;
    }

    /// <summary>
    /// Whether the cart takes an item in: valuables and cosmetics.
    /// </summary>
    private static bool TakesIn(PhysGrabObject item) =>
        item.GetComponent<ValuableObject>() || item.GetComponent<CosmeticWorldObject>();

    /// <summary>
    /// The room volumes an item counts in, valuables and cosmetics alike.
    /// </summary>
    private static RoomVolumeCheck RoomsOf(PhysGrabObject item)
    {
        // A valuable's room check wins over a cosmetic's, and an item with neither returns null.
        if (item.GetComponent<ValuableObject>() is { } valuable)
            return Game.ValuableRooms(valuable);
        return item.GetComponent<CosmeticWorldObject>() is { } cosmetic ? Game.CosmeticRooms(cosmetic) : null;
    }

    /// <summary>
    /// Takes in every loose item within reach of the cart's basket that
    /// nobody holds: plays the absorb effect, lets its rooms follow the cart,
    /// keeps it kinematic and moves it to a parking spot of its own.
    /// </summary>
    private static void Park(PhysGrabCart cart, List<PhysGrabObject> held)
    {
        var basket = Game.InCart(cart);
        var size = basket.lossyScale;
        // The half extents are half the basket's world size scaled by ReachScale, and the center
        // is raised so the box's bottom meets the basket's bottom. For a 1x1x1 basket, the half
        // extents are (0.7, 1.5, 0.7) and the center sits 1.0 up, so the box spans from 0.5 below
        // to 2.5 above the basket center.
        var scale = Vector3.Scale(size * 0.5f, ReachScale);
        // Only colliders on the PhysGrabObject layer are found, and triggers are ignored.
        var count = Physics.OverlapBoxNonAlloc(
            basket.position + basket.up * (scale.y - size.y * 0.5f),
            scale,
            hits,
            basket.rotation,
            1 << LayerMask.NameToLayer("PhysGrabObject"),
            QueryTriggerInteraction.Ignore);
        // A set, because one item with several colliders is hit several times.
        var loose = new HashSet<PhysGrabObject>();
        for (var i = 0; i < count; i++)
        {
            if (!hits[i])
                continue;
            var item = hits[i].GetComponentInParent<PhysGrabObject>();
            // Items someone is grabbing, items this cart already holds, and items that are neither
            // valuable nor cosmetic stay where they are.
            if (item != null && item.playerGrabbing.Count == 0 && !held.Contains(item) && TakesIn(item))
                loose.Add(item);
        }
        foreach (var item in loose)
        {
            AbsorbEffect.Play(item, basket);
            held.Add(item);
            if (RoomsOf(item) is { } rooms)
                carried[rooms] = cart;
            // Stays kinematic until OnDisable releases it.
            item.OverrideKinematic(KeepParked);
            // Spots run along the x axis from GameAccess.PhysDisabledPosition, 2 units apart, so
            // slot 3 lands 6 units out. The slot count wraps at 500, so slot 500 reuses the spot
            // of slot 0.
            item.Teleport(GameAccess.PhysDisabledPosition(AssetManager.instance) + Vector3.right * ParkingSpacing * (parkingSlot++ % 500), Quaternion.identity);
        }
    }

    /// <summary>
    /// Sets the cart's screen to what the cart owns and, in multiplayer,
    /// tells the other players' patched counters about it.
    /// </summary>
    private static void Publish(PhysGrabCart cart, int value)
    {
        // The local screen always takes the new value, and singleplayer stops here.
        if (cart.valueScreen)
            storedValue[cart.valueScreen] = value;
        if (!SemiFunc.IsMultiplayer())
            return;
        // Example: 200 sent at 10 s is skipped when it comes again at 11 s and sent again at 12.5
        // s. A cart's first 0 is sent, but a repeated 0 never is.
        if (sentValue.TryGetValue(cart, out var previous) && previous == value)
        {
            // An unchanged count is sent again only after the interval, and
            // an unchanged zero not at all.
            if (value == 0 || Time.time < sentTime[cart] + ResendInterval)
                return;
        }
        var photonView = cart.GetComponent<PhotonView>();
        if (!photonView)
            return;
        // The value and time are recorded only when a PhotonView exists and the event actually
        // goes out.
        sentValue[cart] = value;
        sentTime[cart] = Time.time;
        Net.SendToOthers(StoredValueEventCode, photonView.ViewID, value);
    }

    /// <summary>
    /// Drops the entries of destroyed carts, rooms and screens.
    /// </summary>
    private static void Prune()
    {
        // Unity's truth test treats destroyed objects as false, so entries whose cart, screen or
        // room is gone are removed; carried also drops entries whose cart is gone.
        parked.RemoveWhere(entry => !entry.Key);
        sentValue.RemoveWhere(entry => !entry.Key);
        sentTime.RemoveWhere(entry => !entry.Key);
        carried.RemoveWhere(entry => !entry.Key || !entry.Value);
        storedValue.RemoveWhere(entry => !entry.Key);
    }

    /// <summary>
    /// On the host, in a level, a small cart takes in what lies in it
    /// whenever it counts its contents.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabCart), "ObjectsInCart")]
    private static class ObjectsInCartPatch
    {
        private static void Postfix(PhysGrabCart __instance)
        {
            // The postfix follows every count, so a cart takes items in as often as the game
            // counts; clients, runs outside a level and full-size carts are skipped.
            if (__instance.isSmallCart && SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
                Store(__instance);
        }
    }

    /// <summary>
    /// Adds the stored value of the screen's cart to the value it shows.
    /// </summary>
    [HarmonyPatch(typeof(ValueScreen), "UpdateValue")]
    private static class ValueScreenPatch
    {
        private static void Prefix(ValueScreen __instance, ref int newValue)
        {
            // On the host the value comes from Publish, and on other players it comes from
            // OnEvent; screens without an entry show the game's own value.
            if (storedValue.TryGetValue(__instance, out var stored))
                newValue += stored;
        }
    }

    /// <summary>
    /// Gives the rooms of a stored item the rooms, truck and extraction point
    /// state of the cart that holds it.
    /// </summary>
    [HarmonyPatch(typeof(RoomVolumeCheck), "CheckSet")]
    private static class RoomCheckPatch
    {
        private static bool Prefix(RoomVolumeCheck __instance)
        {
            // Returning true runs the game's check for an item that is not carried, whose cart is
            // destroyed, or whose cart has no RoomVolumeCheck.
            if (carried.Count == 0 || !carried.TryGetValue(__instance, out var cart) || !cart)
                return true;
            var cartRooms = cart.GetComponent<RoomVolumeCheck>();
            if (!cartRooms)
                return true;
            // The cart's rooms, truck flag and extraction flag are copied, and returning false
            // skips the game's check, so the item's own position plays no part.
            __instance.CurrentRooms.Clear();
            __instance.CurrentRooms.AddRange(cartRooms.CurrentRooms);
            GameAccess.InTruck(__instance) = GameAccess.InTruck(cartRooms);
            Game.InExtractionPoint(__instance) = Game.InExtractionPoint(cartRooms);
            return false;
        }
    }

    /// <summary>
    /// Moves a stored item to its cart's basket before the extraction visuals
    /// are spawned for it.
    /// </summary>
    [HarmonyPatch(typeof(ExtractionPoint), "SpawnExtractingVisuals")]
    private static class ExtractingVisualsPatch
    {
        private static void Prefix(PhysGrabObject target)
        {
            // Only Park fills carried, on the host or in singleplayer, so elsewhere nothing moves.
            // A carried item is set on its basket before the game's method runs, rather than left
            // at its parking spot.
            if (!target)
                return;
            if (RoomsOf(target) is { } rooms && carried.TryGetValue(rooms, out var cart) && cart)
            {
                var basket = Game.InCart(cart);
                target.transform.SetPositionAndRotation(basket.position, basket.rotation);
            }
        }
    }
}
