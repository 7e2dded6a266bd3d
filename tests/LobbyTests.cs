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
        Assert.Equal(10, manager.maxPlayers);
        Settings.MaxPlayers.Value = 12; // a refresh applies it through SetMaxPlayers
        Assert.Equal(12, manager.maxPlayers);

        PhotonNetwork.Matchmaking.Clear();
        PhotonNetwork.JoinRandomRoom(null, 6, MatchmakingMode.FillRoom, null, null);
        PhotonNetwork.JoinRandomRoom(null, 4, MatchmakingMode.FillRoom, null, null);
        PhotonNetwork.JoinRandomOrCreateRoom(null, 6);
        Assert.Equal(new[] { 12, 4, 12 }, PhotonNetwork.Matchmaking.Select(call => call.expectedMaxPlayers));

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
        Assert.Equal(new[] { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Public, GameManager.LobbyTypes.PublicLAN }, stats.savedLobbyTypes);

        Settings.SavePublicGames.Value = false;
        Assert.Equal(new[] { GameManager.LobbyTypes.Private, GameManager.LobbyTypes.Public }, stats.savedLobbyTypes);
    }
}
