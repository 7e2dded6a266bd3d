/*
 * Checks the lobby and save behaviour in five tests. The player limit must reach GameManager and
 * random matchmaking. Public lobby types must be added to the saved types and taken out again. A
 * team wipe must keep the save and can skip the arena. Late join must open a running level, and a
 * late joiner must be placed and sent the level's state. Each test builds only the managers its
 * path touches and moves time with Engine.Step.
 */
using BepInEx.Logging;
using HostEssentials;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

public class LobbyTests : PluginTest
{
    [Fact]
    public void PlayerLimitRaisesTheManagerAndOnlyVanillaMatchmaking()
    {
        Settings.MaxPlayers.Value = 10;
        var manager = new GameObject("Manager").AddComponent<GameManager>();
        // The limit is applied when GameManager starts and again each time the setting changes.
        Assert.Equal(10, manager.maxPlayers);
        Settings.MaxPlayers.Value = 12; // a refresh applies it through SetMaxPlayers
        Assert.Equal(12, manager.maxPlayers);

        PhotonNetwork.Matchmaking.Clear();
        PhotonNetwork.JoinRandomRoom(null, 6, MatchmakingMode.FillRoom, null, null);
        PhotonNetwork.JoinRandomRoom(null, 4, MatchmakingMode.FillRoom, null, null);
        PhotonNetwork.JoinRandomOrCreateRoom(null, 6);
        // Joins asking for 6 are raised to the limit of 12, while the one asking for 4 is passed
        // on unchanged.
        Assert.Equal(new[] { 12, 4, 12 }, PhotonNetwork.Matchmaking.Select(call => call.expectedMaxPlayers));

        // Lowering the limit is passed on as well.
        Settings.MaxPlayers.Value = 6;
        Assert.Equal(6, manager.maxPlayers);
    }

    [Fact]
    public void PublicSavesAddsPublicTypesOnceAndTakesBackOnlyItsOwn()
    {
        new GameObject("Run").AddComponent<RunManager>();
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        stats.savedLobbyTypes.Add(GameManager.LobbyTypes.Public);

        Engine.Step();
        Engine.Step();
        // The Public entry that was already saved appears only once, and PublicLAN is added.
        Assert.Equal(new[] { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Public, GameManager.LobbyTypes.PublicLAN }, stats.savedLobbyTypes);

        // Switching the setting off removes only PublicLAN and keeps Public, which was saved
        // before.
        Settings.SavePublicGames.Value = false;
        Assert.Equal(new[] { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Public }, stats.savedLobbyTypes);
    }

    [Fact]
    public void TeamWipeKeepsTheSaveAndSkipArenaRestartsTheLevel()
    {
        var folder = Path.Combine(Application.persistentDataPath, "saves", "Run1");
        Directory.CreateDirectory(folder);
        // An empty save file on disk gives LoadGame a run to load.
        File.WriteAllText(Path.Combine(folder, "Run1.es3"), "");
        var stats = new GameObject("Stats").AddComponent<StatsManager>();
        stats.LoadGame("Run1", null);
        var run = RunInLevel();
        var level = run.levelCurrent;
        run.levelArena = new Level("Level - Arena");

        // With these flags the level change is a team wipe: nothing is saved, and the run moves to
        // the arena.
        run.ChangeLevel(false, true);
        Assert.Equal(0, stats.saves);
        Assert.Equal(run.levelArena, run.levelCurrent);

        Settings.SkipArena.Value = true;
        run.levelCurrent = level;
        var loads = stats.loads;
        // With SkipArena on, the save is loaded again, and the last recorded change is a RunLevel
        // change with both flags false that keeps the level.
        run.ChangeLevel(false, true);
        Assert.True(stats.loads > loads);
        Assert.Equal((false, false, RunManager.ChangeLevelType.RunLevel), run.changes[^1]);
        Assert.Equal(level, run.levelCurrent);

        var data = new GameObject("Data").AddComponent<DataDirector>();
        data.SaveDeleteCheck(true);
        Assert.True(data.deleted); // left before any completed level
        data.deleted = false;
        run.levelsCompleted = 1;
        // With one level completed, the same check keeps the save.
        data.SaveDeleteCheck(true);
        Assert.False(data.deleted);
    }

    [Fact]
    public void LateJoinOpensTheRunningLevelAndAPublicGameOnlyWhenAllowed()
    {
        var room = PhotonNetwork.OpenRoom();
        room.IsOpen = false; // the game closes the room for a level
        RunInLevel();
        var manager = new GameObject("Manager").AddComponent<GameManager>();
        HarmonyLib.AccessTools.FieldRefAccess<GameManager, bool>("connectRandom")(manager) = true; // public
        new GameObject("Director").AddComponent<GameDirector>();
        var steam = new GameObject("Steam").AddComponent<SteamLobbyManager>();
        PhotonNetwork.LoadLevel("Reload");
        new GameObject("Level").AddComponent<LevelGenerator>();

        Engine.Step();
        Engine.Step();
        // With the default setting, a public game stays closed after two steps.
        Assert.False(room.IsOpen);

        Settings.LateJoinPublic.Value = true;
        Engine.Step();
        // Once public late join is allowed, the room reopens within a step and the lobby manager's
        // locked flag is false.
        Assert.True(room.IsOpen);
        Assert.False(steam.locked);
    }

    [Fact]
    public void LateJoinerIsPlacedAndSentTheLevelAlone()
    {
        PhotonNetwork.OpenRoom();
        var early = PhotonNetwork.AddPlayer("Early");
        RunInLevel();
        new GameObject("Manager").AddComponent<GameManager>();
        new GameObject("Network").AddComponent<NetworkManager>();
        var director = new GameObject("Director").AddComponent<GameDirector>();
        new GameObject("Steam").AddComponent<SteamLobbyManager>();
        new GameObject("Stats").AddComponent<StatsManager>();
        PhotonNetwork.LoadLevel("Reload");
        var level = new GameObject("Level").AddComponent<LevelGenerator>();
        new GameObject("Assets").AddComponent<AssetManager>();
        level.PlayerDeathHeadPrefab = new GameObject("PlayerDeathHead", typeof(PhotonView), typeof(PlayerDeathHead));
        level.PlayerTumblePrefab = new GameObject("PlayerTumble", typeof(PhotonView), typeof(PlayerTumble));
        // The prefabs are registered with PhotonNetwork under their names, so network
        // instantiation by those names can find them.
        PhotonNetwork.Prefabs[level.PlayerDeathHeadPrefab.name] = level.PlayerDeathHeadPrefab;
        PhotonNetwork.Prefabs[level.PlayerTumblePrefab.name] = level.PlayerTumblePrefab;
        var gone = EnemyTests.MakeEnemy();
        var goneView = gone.gameObject.AddComponent<PhotonView>().Allocate();
        // The enemy is despawned and listed as spawned, which gives the level a state that a late
        // joiner has to be sent.
        gone.DespawnRPC();
        new GameObject("Enemies").AddComponent<EnemyDirector>().enemiesSpawned.Add(gone);
        var spawn = new GameObject("Spawn").AddComponent<SpawnPoint>();
        spawn.transform.position = new Vector3(3f, 0f, 7f);
        Engine.Step();

        var late = PhotonNetwork.AddPlayer("Late");
        // A player added while the level runs must be logged as joining it.
        Assert.Contains(ManualLogSource.Lines, line => line.Contains("Late is joining the running level."));
        var avatar = new GameObject("Player", typeof(PhotonView), typeof(PlayerAvatar)).GetComponent<PlayerAvatar>();
        // Owning the avatar's view by the late player's actor number ties the avatar to that
        // player.
        avatar.GetComponent<PhotonView>().Allocate().OwnerActorNr = late.ActorNumber;
        avatar.steamID = "7656";
        director.PlayerList.Add(avatar);
        Engine.Step();
        // The late avatar is moved onto the only spawn point.
        Assert.Equal(spawn.transform.position, avatar.transform.position);
        // After the late player's loading animation finishes, the early player's inbox is cleared.
        // Then 1.5 seconds and one more step pass, so anything sent from here on is checked
        // against both players.
        avatar.LoadingLevelAnimationCompletedRPC(new PhotonMessageInfo(late));
        early.Received.Clear();
        Engine.Step(1.5f);
        Engine.Step();

        Assert.Contains(late.Received, received => received.name == $"{goneView.ViewID}:DespawnRPC"); // the level's state
        // Nothing may go to the early player.
        Assert.Empty(early.Received);
        Assert.Empty(Errors);
    }
}
