/*
 * Declares every configuration entry as a static field and binds all of them to the plugin's
 * config file under named sections. The fields stay null until Bind runs, so Bind has to come
 * before anything reads them, including the Wanted check of a feature during the first refresh.
 * BepInEx clamps entries that have an AcceptableValueRange to that range, whether the value is set
 * in code or read from a hand-edited file. ParseColor turns the free-text color settings into
 * Unity colors, with a fallback the caller supplies.
 */
namespace HostEssentials;

using BepInEx.Configuration;
using UnityEngine;

// All configuration entries.
internal static class Settings
{
    internal static ConfigEntry<int> MaxPlayers;
    internal static ConfigEntry<bool> LateJoin;
    internal static ConfigEntry<bool> LateJoinPublic;
    internal static ConfigEntry<bool> InfiniteBatteries;
    internal static ConfigEntry<bool> Loadout;
    internal static ConfigEntry<string> LoadoutItems;
    internal static ConfigEntry<bool> KeepSave;
    internal static ConfigEntry<bool> SkipArena;
    internal static ConfigEntry<bool> SavePublicGames;
    internal static ConfigEntry<bool> FullShopStock;
    internal static ConfigEntry<bool> UpgradeItems;
    internal static ConfigEntry<float> UpgradeChance;
    internal static ConfigEntry<bool> DroneItems;
    internal static ConfigEntry<float> DroneChance;
    internal static ConfigEntry<bool> CheaperItemsMoreOften;
    internal static ConfigEntry<bool> HealthPackDrops;
    internal static ConfigEntry<float> HealthPackChance;
    internal static ConfigEntry<bool> HideLevelItemsOnMap;
    internal static ConfigEntry<string> ExcludedItems;
    internal static ConfigEntry<bool> ExtractionConfirm;
    internal static ConfigEntry<string> ConfirmWord;
    internal static ConfigEntry<string> CancelWord;
    internal static ConfigEntry<KeyboardShortcut> ConfirmKey;
    internal static ConfigEntry<bool> SmallCart;
    internal static ConfigEntry<bool> RespawnDelay;
    internal static ConfigEntry<bool> Minimap;
    internal static ConfigEntry<MinimapCorner> MinimapCorner;
    internal static ConfigEntry<int> MinimapWidth;
    internal static ConfigEntry<int> MinimapHeight;
    internal static ConfigEntry<int> MinimapMargin;
    internal static ConfigEntry<float> MinimapZoom;
    internal static ConfigEntry<float> MinimapOpacity;
    internal static ConfigEntry<KeyboardShortcut> MinimapToggleKey;
    internal static ConfigEntry<KeyboardShortcut> MinimapZoomInKey;
    internal static ConfigEntry<KeyboardShortcut> MinimapZoomOutKey;
    internal static ConfigEntry<bool> EnemyHealth;
    internal static ConfigEntry<bool> EnemyDamage;
    internal static ConfigEntry<float> EnemyHealthSeconds;
    internal static ConfigEntry<int> EnemyHealthFontSize;
    internal static ConfigEntry<string> EnemyHealthColor;
    internal static ConfigEntry<int> EnemyDamageFontSize;
    internal static ConfigEntry<string> EnemyDamageColor;

    /// <summary>
    /// Appended to the descriptions of settings that change only what this player sees, such as the
    /// minimap and the enemy health display.
    /// </summary>
    private const string OwnScreen = " Own screen only.";

    /// <summary>
    /// Each Bind call loads the stored value when the section and key already exist in the file,
    /// and otherwise writes the default. The section and key pair identifies the entry, so renaming
    /// either one starts again from the default.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // Defaults to 10 and is clamped to 1 through 20, so a file value of 30 loads as 20.
        MaxPlayers = config.Bind("Players", "MaxPlayers", 10, new ConfigDescription(
            "Maximum players in a lobby you host.",
            new AcceptableValueRange<int>(1, 20)));
        LateJoin = config.Bind("Late join", "Enabled", true,
            "Players can join during a level, the shop or the truck, even without the mod.");
        LateJoinPublic = config.Bind("Late join", "PublicLobbies", false,
            "Also allow late join in public games.");
        InfiniteBatteries = config.Bind("Batteries", "Infinite", true,
            "Item batteries never run out.");
        Loadout = config.Bind("Loadout", "Enabled", true,
            "Every level starts with these items in the truck.");
        // Stored as one string with no acceptable values, so the semicolons and #number counts
        // described here are not checked at bind time.
        LoadoutItems = config.Bind("Loadout", "Items", "Item Gun Handgun",
            "Item names separated by semicolons. #number sets a fixed amount (max 20), otherwise one per player. Also set in the LOADOUT menu.");
        KeepSave = config.Bind("Saves", "KeepSaveOnTeamWipe", true,
            "Keep the save when the whole team dies.");
        SkipArena = config.Bind("Saves", "SkipArena", false,
            "After a team wipe, restart the level instead of going to the arena.");
        SavePublicGames = config.Bind("Saves", "SavePublicGames", true,
            "Save public games too.");
        FullShopStock = config.Bind("Shop", "FullStock", true,
            "The shop sells every item at once.");
        UpgradeItems = config.Bind("Items in levels", "UpgradeItems", true,
            "Upgrades can be found in levels.");
        // A percentage, not a fraction: the default 2.5 means 2.5 in 100, clamped to 0 through
        // 100.
        UpgradeChance = config.Bind("Items in levels", "UpgradeChance", 2.5f, new ConfigDescription(
            "Chance in percent per tiny hiding spot.", new AcceptableValueRange<float>(0f, 100f)));
        DroneItems = config.Bind("Items in levels", "DroneItems", true,
            "Drones can be found in levels.");
        // The default is below one percent, 0.95 in 100 per small spot.
        DroneChance = config.Bind("Items in levels", "DroneChance", 0.95f, new ConfigDescription(
            "Chance in percent per small hiding spot.", new AcceptableValueRange<float>(0f, 100f)));
        CheaperItemsMoreOften = config.Bind("Items in levels", "CheaperItemsMoreOften", true,
            "Cheaper items are found more often.");
        HealthPackDrops = config.Bind("Items in levels", "HealthPackDrops", true,
            "Killed enemies can drop a health pack.");
        HealthPackChance = config.Bind("Items in levels", "HealthPackChance", 100f, new ConfigDescription(
            "Chance in percent per killed enemy.", new AcceptableValueRange<float>(0f, 100f)));
        HideLevelItemsOnMap = config.Bind("Items in levels", "HideOnMap", true,
            "Hide upgrades and drones in levels on the map." + OwnScreen);
        // Empty by default, and like the loadout list it is a single string that is not validated
        // when it is bound.
        ExcludedItems = config.Bind("Items in levels", "ExcludedItems", "",
            "Item names that never appear in levels, separated by semicolons.");
        ExtractionConfirm = config.Bind("Extraction confirm", "Enabled", true,
            "A full extraction point starts after the confirm word or its button. The cancel word stops it.");
        ConfirmWord = config.Bind("Extraction confirm", "ConfirmWord", "go",
            "Chat word that starts the extraction.");
        CancelWord = config.Bind("Extraction confirm", "CancelWord", "cancel",
            "Chat word that stops a starting extraction.");
        // A shortcut of KeyCode.None is the empty BepInEx shortcut, so no key is bound until the
        // host sets one.
        ConfirmKey = config.Bind("Extraction confirm", "HostConfirmKey", new KeyboardShortcut(KeyCode.None),
            "Key the host can press instead of the confirm word.");
        SmallCart = config.Bind("Small cart", "Enabled", true,
            "The small cart stores valuables of any size. They are extracted with the cart.");
        RespawnDelay = config.Bind("Enemy respawn", "Enabled", true,
            "Killed enemies wait their full respawn time.");
        Minimap = config.Bind("Minimap", "Enabled", true,
            "Show the level map in a corner." + OwnScreen);
        // The type is written with its namespace because inside this class the bare name
        // MinimapCorner refers to the entry field declared above.
        MinimapCorner = config.Bind("Minimap", "Position", HostEssentials.MinimapCorner.TopRight,
            "Screen position.");
        // Width and height have separate 100 to 1500 pixel ranges, so the map can be non-square.
        // Both default to 468.
        MinimapWidth = config.Bind("Minimap", "Width", 468, new ConfigDescription(
            "Width in pixels.", new AcceptableValueRange<int>(100, 1500)));
        MinimapHeight = config.Bind("Minimap", "Height", 468, new ConfigDescription(
            "Height in pixels.", new AcceptableValueRange<int>(100, 1500)));
        MinimapMargin = config.Bind("Minimap", "Margin", 12, new ConfigDescription(
            "Distance from the screen edge in pixels.", new AcceptableValueRange<int>(0, 500)));
        // Clamped to 1 through 30 whenever the value is set, so code that steps the zoom up or
        // down stays inside that range.
        MinimapZoom = config.Bind("Minimap", "Zoom", 5.71f, new ConfigDescription(
            "Map zoom.", new AcceptableValueRange<float>(1f, 30f)));
        // The lower bound of 0.1 keeps the map from being made fully transparent.
        MinimapOpacity = config.Bind("Minimap", "Opacity", 0.85f, new ConfigDescription(
            "Opacity.", new AcceptableValueRange<float>(0.1f, 1f)));
        MinimapToggleKey = config.Bind("Minimap", "ToggleKey", new KeyboardShortcut(KeyCode.M),
            "Shows or hides the minimap.");
        MinimapZoomInKey = config.Bind("Minimap", "ZoomInKey", new KeyboardShortcut(KeyCode.Equals),
            "Zooms in.");
        MinimapZoomOutKey = config.Bind("Minimap", "ZoomOutKey", new KeyboardShortcut(KeyCode.Minus),
            "Zooms out.");
        EnemyHealth = config.Bind("Enemy health", "Enabled", true,
            "Show the health of hit enemies." + OwnScreen);
        EnemyDamage = config.Bind("Enemy health", "ShowDamage", true,
            "Show the damage dealt." + OwnScreen);
        // Seconds, clamped to 1 through 600, with a default of two minutes.
        EnemyHealthSeconds = config.Bind("Enemy health", "ShowSeconds", 120f, new ConfigDescription(
            "Seconds the health stays visible after the last hit.", new AcceptableValueRange<float>(1f, 600f)));
        EnemyHealthFontSize = config.Bind("Enemy health", "HealthFontSize", 15, new ConfigDescription(
            "Health font size.", new AcceptableValueRange<int>(6, 60)));
        // Colors are plain strings, so a misspelled name is accepted here and only turns into the
        // fallback when it is passed to ParseColor.
        EnemyHealthColor = config.Bind("Enemy health", "HealthColor", "grey",
            "Health color name or #RRGGBB.");
        EnemyDamageFontSize = config.Bind("Enemy health", "DamageFontSize", 25, new ConfigDescription(
            "Damage font size.", new AcceptableValueRange<int>(6, 80)));
        EnemyDamageColor = config.Bind("Enemy health", "DamageColor", "orange",
            "Damage color name or #RRGGBB.");
    }

    // A color name or a #RRGGBB value.
    internal static Color ParseColor(string value, Color fallback)
    {
        // Uses Unity's HTML color parser, which accepts its named colors and hex forms such as
        // #FF0000. A failed parse, for example of "ornage", returns the caller's fallback instead
        // of the zeroed color left in the out parameter.
        return ColorUtility.TryParseHtmlString(value, out var color) ? color : fallback;
    }
}
