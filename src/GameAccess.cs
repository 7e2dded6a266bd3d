/*
 * Collects typed accessors for private game fields, plus small checks on game objects that
 * features share. Each field reference is built by name once, when the class is first initialized;
 * a name that does not resolve makes that initialization throw, and the class then stays unusable.
 * A feature can list this class in Requires, so that such a failure happens before any of its
 * patches are applied.
 */
namespace HostEssentials;

using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Fields the game does not expose.
internal static class GameAccess
{
    /// <summary>
    /// FieldRef delegates return the field by reference, so callers can both read it and assign
    /// through it, for example GameAccess.Disabled(avatar) = true.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> Disabled = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isDisabled");
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> DeadSet = AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    internal static readonly AccessTools.FieldRef<RoomVolumeCheck, bool> InTruck = AccessTools.FieldRefAccess<RoomVolumeCheck, bool>("inTruck");
    internal static readonly AccessTools.FieldRef<ItemBattery, int> BatteryBars = AccessTools.FieldRefAccess<ItemBattery, int>("batteryLifeInt");
    internal static readonly AccessTools.FieldRef<EnemyParent, Enemy> ParentEnemy = AccessTools.FieldRefAccess<EnemyParent, Enemy>("Enemy");
    internal static readonly AccessTools.FieldRef<Enemy, EnemyHealth> EnemyHealthOf = AccessTools.FieldRefAccess<Enemy, EnemyHealth>("Health");
    internal static readonly AccessTools.FieldRef<EnemyHealth, int> HealthCurrent = AccessTools.FieldRefAccess<EnemyHealth, int>("healthCurrent");
    internal static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointState = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
    internal static readonly AccessTools.FieldRef<ExtractionPoint, ExtractionPoint.State> PointStateNext = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("stateSetTo");
    internal static readonly AccessTools.FieldRef<ExtractionPoint, bool> PointIsShop = AccessTools.FieldRefAccess<ExtractionPoint, bool>("isShop");
    internal static readonly AccessTools.FieldRef<ExtractionPoint, int> PointHaul = AccessTools.FieldRefAccess<ExtractionPoint, int>("haulCurrent");
    internal static readonly AccessTools.FieldRef<RoundDirector, ExtractionPoint> PointCurrent = AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent");
    internal static readonly AccessTools.FieldRef<ValuableObject, float> ValueCurrent = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    internal static readonly AccessTools.FieldRef<RunManager, bool> Restarting = AccessTools.FieldRefAccess<RunManager, bool>("restarting");
    internal static readonly AccessTools.FieldRef<AssetManager, Vector3> PhysDisabledPosition = AccessTools.FieldRefAccess<AssetManager, Vector3>("physDisabledPosition");
    internal static readonly AccessTools.FieldRef<ChatManager, bool> ChatActive = AccessTools.FieldRefAccess<ChatManager, bool>("chatActive");

    // Chat is open, so the keyboard belongs to the typing.
    internal static bool IsChatOpen => ChatManager.instance && ChatActive(ChatManager.instance);

    // Whether the item can be spawned.
    internal static bool Spawnable(Item item) =>
        item && !item.disabled && item.physicalItem && item.prefab != null && item.prefab.IsValid();

    // The game uses this prefix for the prefabs of items.
    internal static bool IsNamed(this Item item, string name) => item.name == name || item.name == $"Item {name}";

    /// <summary>
    /// Unity's bool conversion treats destroyed objects as false, so a missing or destroyed parent
    /// or enemy gives null instead of throwing.
    /// </summary>
    internal static EnemyHealth? HealthOf(EnemyParent parent)
    {
        var enemy = parent ? ParentEnemy(parent) : null;
        return enemy ? EnemyHealthOf(enemy) : null;
    }

    /// <summary>
    /// Turns a failed reflection lookup into a MissingMemberException named after the member, so
    /// Require(null, "x") throws with the message x at the point of lookup.
    /// </summary>
    internal static T Require<T>(T? member, string name) where T : MemberInfo =>
        member ?? throw new MissingMemberException(name);
}
