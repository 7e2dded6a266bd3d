/*
 * Holds the single list of features, in the order they are refreshed and later driven, and keeps
 * each feature in step with the configuration. Any changed setting triggers a full refresh, and a
 * setting changed during a refresh is not handled by a nested refresh; it is caught by the two
 * flags and the pass is repeated.
 */
namespace HostEssentials;

using BepInEx.Configuration;

internal static class Features
{
    private static bool refreshing;
    private static bool refreshAgain;

    internal static readonly Loadout Loadout = new Loadout();

    internal static readonly Feature[] All =
    {
        new PlayerLimit(),
        new LateJoin(),
        new Batteries(),
        Loadout,
        new SaveProtection(),
        new PublicSaves(),
        new ShopStock(),
        new LevelItems(),
        new HealthPackDrops(),
        new LevelItemsOnMap(),
        new ExtractionConfirm(),
        new SmallCart(),
        new RespawnDelay(),
        new Minimap(),
        new EnemyHealthDisplay(),
    };

    internal static void Start(ConfigFile config)
    {
        config.SettingChanged += (_, _) => RefreshAll();
        RefreshAll();
    }

    internal static void RefreshAll()
    {
        // A changing setting can change other settings by itself.
        if (refreshing)
        {
            refreshAgain = true;
            return;
        }

        refreshing = true;
        try
        {
            // Loops until a whole pass ends without a nested change request, so every feature sees
            // the final settings.
            do
            {
                refreshAgain = false;
                foreach (var feature in All)
                    feature.Refresh();
            }
            while (refreshAgain);
        }
        finally
        {
            refreshing = false;
        }
    }
}
