/*
 * The keys of the mod's texts, in the order of each row of Texts.Values: the setting names, then
 * OFF, ON and PER PLAYER, then the item groups.
 */
namespace HostEssentials;

internal enum Text
{
    Loadout,
    Mods,
    Host,
    OwnScreen,
    LateJoin,
    LateJoinInPublicGames,
    MaxPlayers,
    InfiniteBatteries,
    KeepSaveOnTeamWipe,
    SkipArenaOnTeamWipe,
    SavePublicGames,
    FullShop,
    UpgradesInLevels,
    DronesInLevels,
    HealthPackDrops,
    ExtractionConfirm,
    PocketCartStorage,
    FullEnemyRespawnTime,
    Minimap,
    EnemyHealth,
    EnemyDamage,
    HideLevelItemsOnMap,
    Off,
    On,
    PerPlayer,
    Guns,
    Melee,
    Grenades,
    Mines,
    Drones,
    Orbs,
    HealthPacks,
    Carts,
    Trackers,
    Tools,
    Vehicles,
    Upgrades,
    Other,
}
