// Starts the plug-in once per test run as BepInEx does, on a config file that keeps MaxPlayers = 30,
// and after each test puts back the settings as loaded, the scene and the room.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HostEssentials;
using Photon.Pun;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class PluginTest : IDisposable
{
    private static readonly ConfigFile Config = Start();
    private static readonly Dictionary<ConfigEntryBase, object> Loaded = Config.Values.ToDictionary(entry => entry, entry => entry.BoxedValue);

    static PluginTest() { } // starts the plug-in before the first test, not at first use

    protected PluginTest() => ManualLogSource.Lines.Clear();

    private static ConfigFile Start()
    {
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "HostEssentials.cfg"), "[Players]\nMaxPlayers = 30\n");
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        return loader.AddComponent<Plugin>().Config;
    }

    // A run manager in a run level, as the game has it while a level is played.
    protected static RunManager RunInLevel()
    {
        var run = new GameObject("Run").AddComponent<RunManager>();
        run.levelCurrent = new Level("Level - Factory");
        run.levels.Add(run.levelCurrent);
        return run;
    }

    protected static List<string> Errors => ManualLogSource.Lines.Where(line => line.StartsWith("[Error")).ToList();

    public virtual void Dispose()
    {
        foreach (var (entry, value) in Loaded)
            entry.BoxedValue = value;
        PhotonNetwork.LeaveRoom();
        Engine.LoadScene();
    }
}
