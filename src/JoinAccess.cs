/*
 * This gives the rest of the mod access to non-public members: Photon internals for persistent
 * objects, ownership and view serialization, the Steam lobby id, and private fields of game
 * classes. Photon and Steam members are resolved once into static readonly reflection handles,
 * each passed through GameAccess.Require with a label naming the member. The wrappers at the top
 * call those handles by reflection. Game fields are exposed as Harmony FieldRefs, which read and
 * write the field in place on the instance given.
 */
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostEssentials;

// Reaches PhotonNetwork, PhotonView and Steam lobby members that are not public, and game fields.
internal static class JoinAccess
{
    internal static bool PersistentRoomClosed
    {
        // The field is static, so it is read with a null target and unboxed to bool.
        get => (bool)PersistentRoomClosedField.GetValue(null);
    }

    internal static bool PersistentObjectsSupported
    {
        // This is a static method with no parameters; its boxed bool result is unboxed.
        get => (bool)PersistentObjectsSupportedMethod.Invoke(null, null);
    }

    /// <summary>
    /// This passes false as the single argument of the bool overload resolved below.
    /// </summary>
    internal static void DestroyNonPersistent() => DestroyNonPersistentMethod.Invoke(null, new object[] { false });

    internal static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor)
    {
        // The arguments are boxed in the order of the (int[], int) overload that
        // OwnershipUpdateMethod is bound to.
        OwnershipUpdateMethod.Invoke(null, new object[] { viewOwnerPairs, targetActor });
    }

    internal static void ResetPhotonViewsOnSerialize() => ResetSerializeMethod.Invoke(null, null);

    internal static void PersistAcrossSceneReset(PhotonView view, bool persist)
    {
        // This calls the property's non-public setter on the given view instance.
        PersistSetter.Invoke(view, new object[] { persist });
    }

    // The Steam lobby's id, or nothing when Steam gave no valid one.
    internal static string? SteamLobbyId()
    {
        // This follows SteamLobbyManager.instance to its current lobby and then to that lobby's
        // Id, then asks the id's IsValid whether it can be turned into text.
        var id = LobbyIdProperty.GetValue(CurrentLobbyField.GetValue(SteamLobbyManager.instance));
        return (bool)SteamIdValidProperty.GetValue(id) ? id.ToString() : null;
    }

    /// <summary>
    /// Static initializers run in the order they are written, so the Steam handles below can build
    /// on CurrentLobbyField and LobbyIdProperty, which come before them.
    /// </summary>
    private static readonly FieldInfo PersistentRoomClosedField = GameAccess.Require<FieldInfo>(
        AccessTools.Field(typeof(PhotonNetwork), "persistentObjectsRoomClosed"),
        $"{nameof(PhotonNetwork)}.persistentObjectsRoomClosed");

    private static readonly MethodInfo PersistentObjectsSupportedMethod = GameAccess.Require<MethodInfo>(
        AccessTools.Method(typeof(PhotonNetwork), "PersistentObjectsSupported"),
        $"{nameof(PhotonNetwork)}.PersistentObjectsSupported");

    private static readonly MethodInfo DestroyNonPersistentMethod = GameAccess.Require<MethodInfo>(
        AccessTools.Method(typeof(PhotonNetwork), "DestroyNonPersistent", new[] { typeof(bool) }),
        $"{nameof(PhotonNetwork)}.DestroyNonPersistent(bool)");

    private static readonly MethodInfo OwnershipUpdateMethod = GameAccess.Require<MethodInfo>(
        AccessTools.Method(typeof(PhotonNetwork), "OwnershipUpdate",
            new[] { typeof(int[]), typeof(int) }),
        $"{nameof(PhotonNetwork)}.OwnershipUpdate(int[], int)");

    private static readonly MethodInfo ResetSerializeMethod = GameAccess.Require<MethodInfo>(
        AccessTools.Method(typeof(PhotonNetwork), "ResetPhotonViewsOnSerialize"),
        $"{nameof(PhotonNetwork)}.ResetPhotonViewsOnSerialize");

    private static readonly MethodInfo PersistSetter = GameAccess.Require<MethodInfo>(
        AccessTools.PropertySetter(typeof(PhotonView), "PersistAcrossSceneReset"),
        $"{nameof(PhotonView)}.PersistAcrossSceneReset");

    private static readonly FieldInfo CurrentLobbyField = GameAccess.Require<FieldInfo>(
        AccessTools.Field(typeof(SteamLobbyManager), "currentLobby"),
        $"{nameof(SteamLobbyManager)}.currentLobby");

    /// <summary>
    /// The property is found on the declared type of currentLobby, so this code never names the
    /// Steam lobby type.
    /// </summary>
    private static readonly PropertyInfo LobbyIdProperty = GameAccess.Require<PropertyInfo>(
        AccessTools.Property(CurrentLobbyField.FieldType, "Id"), "Lobby.Id");

    /// <summary>
    /// IsValid is looked up on the type that Id returns.
    /// </summary>
    private static readonly PropertyInfo SteamIdValidProperty = GameAccess.Require<PropertyInfo>(
        AccessTools.Property(LobbyIdProperty.PropertyType, "IsValid"), "SteamId.IsValid");

    /// <summary>
    /// Each FieldRef from here down takes an instance and returns a reference to that instance's
    /// private field; assigning through it changes the game object itself.
    /// </summary>
    internal static readonly AccessTools.FieldRef<PlayerAvatar, bool> OutroDone =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("outroDone");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerDeathHead> DeathHead =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerDeathHead>("playerDeathHead");

    internal static readonly AccessTools.FieldRef<PlayerAvatar, PlayerTumble> Tumble =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerTumble>("tumble");

    internal static readonly AccessTools.FieldRef<TruckDoor, bool> TruckIntroDone =
        AccessTools.FieldRefAccess<TruckDoor, bool>("introActivationDone");

    internal static readonly AccessTools.FieldRef<ItemEquippable, int> ItemSpot =
        AccessTools.FieldRefAccess<ItemEquippable, int>("inventorySpotIndex");

    internal static readonly AccessTools.FieldRef<ItemEquippable, bool> ItemForceUnequipping =
        AccessTools.FieldRefAccess<ItemEquippable, bool>("isForceUnequipping");

    internal static readonly AccessTools.FieldRef<ItemEquippable, Vector3> ItemTeleportPosition =
        AccessTools.FieldRefAccess<ItemEquippable, Vector3>("teleportPosition");

    internal static readonly AccessTools.FieldRef<ItemEquippable, float> ItemTeleportTimer =
        AccessTools.FieldRefAccess<ItemEquippable, float>("teleportPositionForcedTimer");

    internal static readonly AccessTools.FieldRef<ItemAttributes, int> ItemValue =
        AccessTools.FieldRefAccess<ItemAttributes, int>("value");

    internal static readonly AccessTools.FieldRef<EnemyParent, bool> EnemySpawned =
        AccessTools.FieldRefAccess<EnemyParent, bool>("Spawned");

    internal static readonly AccessTools.FieldRef<ExtractionPoint, bool> TaxReturn =
        AccessTools.FieldRefAccess<ExtractionPoint, bool>("taxReturn");

    internal static readonly AccessTools.FieldRef<RoundDirector, bool> PointActive =
        AccessTools.FieldRefAccess<RoundDirector, bool>("extractionPointActive");

    internal static readonly AccessTools.FieldRef<RoundDirector, bool> AllPointsCompleted =
        AccessTools.FieldRefAccess<RoundDirector, bool>("allExtractionPointsCompleted");

    internal static readonly AccessTools.FieldRef<RoundDirector, int> PointSurplus =
        AccessTools.FieldRefAccess<RoundDirector, int>("extractionPointSurplus");

    internal static readonly AccessTools.FieldRef<ValuableObject, bool> ValueSet =
        AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

    internal static readonly AccessTools.FieldRef<ValuableObject, bool> Discovered =
        AccessTools.FieldRefAccess<ValuableObject, bool>("discovered");

    /// <summary>
    /// The reference has the door's own State enum type, so reads and writes need no cast.
    /// </summary>
    internal static readonly AccessTools.FieldRef<ShopKeycardDoor, ShopKeycardDoor.State> KeycardState =
        AccessTools.FieldRefAccess<ShopKeycardDoor, ShopKeycardDoor.State>("currentState");

    internal static readonly AccessTools.FieldRef<UpgradeStand, int> Rerolls =
        AccessTools.FieldRefAccess<UpgradeStand, int>("rerollCount");

    internal static readonly AccessTools.FieldRef<UpgradeStand, int> MaxRerolls =
        AccessTools.FieldRefAccess<UpgradeStand, int>("maxRerollCount");

    internal static readonly AccessTools.FieldRef<RunManager, bool> RestartingDone =
        AccessTools.FieldRefAccess<RunManager, bool>("restartingDone");

    /// <summary>
    /// Through this reference the run manager's RunManagerPUN component can be read or replaced.
    /// </summary>
    internal static readonly AccessTools.FieldRef<RunManager, RunManagerPUN> RunManagerPun =
        AccessTools.FieldRefAccess<RunManager, RunManagerPUN>("runManagerPUN");

    internal static readonly AccessTools.FieldRef<GameManager, bool> ConnectRandom =
        AccessTools.FieldRefAccess<GameManager, bool>("connectRandom");
}
