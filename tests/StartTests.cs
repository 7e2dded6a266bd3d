/*
 * Checks two run-time behaviours of the started plug-in: the max-player setting from the config
 * file patches GameManager.Awake and unpatches when changed, and a tick that throws every frame is
 * logged once while later ticks keep running.
 */
using System.Reflection;
using HarmonyLib;
using HostEssentials;
using UnityEngine;
using Xunit;

public class StartTests : PluginTest
{
    private static readonly MethodBase ManagerAwake = AccessTools.Method(typeof(GameManager), "Awake");

    /// <summary>
    /// GetPatchInfo gives null for a method with no patches, so the null-conditional and == true
    /// turn that case into false.
    /// </summary>
    private static bool Patched(MethodBase method) =>
        Harmony.GetPatchInfo(method)?.Owners.Contains("HostEssentials.PlayerLimit") == true;

    [Fact]
    public void FileValueStartsItsFeatureAndTurningItOffUnpatches()
    {
        Assert.Equal(20, Settings.MaxPlayers.Value); // 30 in the file, clamped
        Assert.True(Patched(ManagerAwake));
        Assert.Equal(20, new GameObject("Manager").AddComponent<GameManager>().maxPlayers);

        // Changing the setting at run time must remove the patch, after which a new manager
        // reports 6.
        Settings.MaxPlayers.Value = 6;

        Assert.False(Patched(ManagerAwake));
        Assert.Equal(6, new GameObject("Manager").AddComponent<GameManager>().maxPlayers);
        Assert.Empty(Errors);
    }

    [Fact]
    public void RunnerLogsAThrowingTickOnceAndRunsTheOthers()
    {
        new GameObject("Run").AddComponent<RunManager>();
        new GameObject("Stats").AddComponent<StatsManager>().savedLobbyTypes = null; // PublicSaves throws
        var zoom = Settings.MinimapZoom.Value;

        for (var frame = 0; frame < 3; frame++)
        {
            Input.Press(KeyCode.Equals); // Minimap, after PublicSaves, zooms in each frame
            Engine.Step();
        }

        // Three frames with a throwing tick must yield exactly one error, and the smaller zoom
        // shows Minimap still ran.
        Assert.Single(Errors);
        Assert.Contains("NullReferenceException", Errors[0]);
        Assert.True(Settings.MinimapZoom.Value < zoom);
    }
}
