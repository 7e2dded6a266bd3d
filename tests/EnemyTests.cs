/*
 * Builds enemies the way the game's hierarchy lays them out and checks three behaviours. A kill
 * may drop a small health pack, depending on Settings.HealthPackChance. A killed enemy's respawn
 * delay is held at or above DespawnedTimeMin until it spawns again. Hurting an enemy shows styled
 * damage text and a health label that is gone once EnemyHealthSeconds have passed. MakeEnemy is
 * shared with LobbyTests, and Kill drains the whole health before despawning so the despawn counts
 * as a death.
 */
using HostEssentials;
using UnityEngine;
using Xunit;

public class EnemyTests : PluginTest
{
    // An enemy as the game builds it: the parent over a body with its health.
    internal static EnemyParent MakeEnemy()
    {
        // The parent stays inactive while its children and components are added, so Unity holds
        // back their Awake calls until SetActive(true), when the body is already in place under
        // the parent.
        var parent = new GameObject("Enemy Parent");
        parent.SetActive(false);
        var body = new GameObject("Enemy");
        body.transform.SetParent(parent.transform);
        body.AddComponent<EnemyHealth>();
        body.AddComponent<Enemy>().CenterTransform = body.transform;
        var enemyParent = parent.AddComponent<EnemyParent>();
        parent.SetActive(true);
        return enemyParent;
    }

    private static EnemyHealth Kill(EnemyParent parent)
    {
        var health = parent.GetComponentInChildren<EnemyHealth>();
        // Hurting by exactly the current health brings it to zero. That makes the following
        // Despawn a death, unlike the despawn of a live enemy further down.
        health.Hurt(health.health, Vector3.zero);
        parent.Despawn();
        return health;
    }

    [Fact]
    public void KilledEnemyDropsAHealthPackByChance()
    {
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        var pack = LoadoutPageTests.MakeItem("Health Pack Small", SemiFunc.itemType.healthPack);
        stats.itemDictionary[pack.name] = pack;
        // Counts instantiated packs by the name Unity gives a clone: the prefab name plus (Clone).
        int Drops() => UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(found => found.name == "Item Health Pack Small(Clone)");

        Kill(MakeEnemy());
        Assert.Equal(1, Drops());

        // With a zero chance the second kill must not drop a pack, and the live despawn must not
        // roll at all, so the count stays at one.
        Settings.HealthPackChance.Value = 0f;
        Kill(MakeEnemy());
        MakeEnemy().Despawn(); // alive: no orb, no roll
        Assert.Equal(1, Drops());
    }

    [Fact]
    public void DeadEnemyKeepsAFullRespawnDelayUntilItSpawns()
    {
        new GameObject("Director").AddComponent<EnemyDirector>();
        var enemy = MakeEnemy();
        Kill(enemy);
        var held = enemy.DespawnedTimer;
        Assert.True(held >= enemy.DespawnedTimeMin); // the game's own roll is a tenth of that

        // Neither a shorter timer of 5 nor a DisableDecrease of 30 seconds may lower the held
        // delay; the 0.01 band only allows for float rounding.
        enemy.DespawnedTimerSet(5f);
        enemy.DisableDecrease(30f);
        Assert.InRange(enemy.DespawnedTimer, held - 0.01f, held + 0.01f);

        // Once spawned, the enemy is no longer held, so the timer setter applies as usual and the
        // timer reads exactly 5.
        enemy.Spawn();
        enemy.DespawnedTimerSet(5f);
        Assert.Equal(5f, enemy.DespawnedTimer);
    }

    [Fact]
    public void HurtEnemyShowsStyledDamageAndAHealthLabelThatExpires()
    {
        new GameObject("Run").AddComponent<RunManager>();
        var ui = new GameObject("UI").AddComponent<WorldSpaceUIParent>();
        ui.TTSPrefab = new GameObject("TTS");
        new GameObject("Text", typeof(TMPro.TextMeshProUGUI)).transform.SetParent(ui.TTSPrefab.transform);
        ui.TTSPrefab.AddComponent<WorldSpaceUITTS>();
        Settings.EnemyDamageColor.Value = "no colour"; // falls back to orange
        var health = MakeEnemy().GetComponentInChildren<EnemyHealth>();

        // 30 damage from the enemy's health of 100 gives the "-30" popup and the "70/100" label
        // checked below.
        health.Hurt(30, Vector3.zero);
        Engine.Step();

        var damage = ui.GetComponentInChildren<WorldSpaceUIValueLost>().GetComponent<TMPro.TextMeshProUGUI>();
        Assert.Equal("-30", damage.text);
        Assert.Equal(Settings.EnemyDamageFontSize.Value, damage.fontSize);
        Assert.Equal(new Color(1f, 0.5f, 0f), damage.color);
        var label = ui.GetComponentInChildren<EnemyHealthLabel>();
        Assert.Equal("70/100", label.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);

        // One second past the label's lifetime it must be destroyed; a destroyed Unity object
        // compares as false.
        Engine.Step(Settings.EnemyHealthSeconds.Value + 1f);
        Assert.False(label);
    }
}
