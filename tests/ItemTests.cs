using HarmonyLib;
using HostEssentials;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ItemTests : PluginTest
{
    [Fact]
    public void BatteriesKeepTheirBarsAndTheOthersHearOfThem()
    {
        PhotonNetwork.OpenRoom();
        var guest = PhotonNetwork.AddPlayer("Guest");
        var round = new GameObject("Round", typeof(PhotonView), typeof(RoundDirector)).GetComponent<RoundDirector>();
        Assert.True(AccessTools.FieldRefAccess<RoundDirector, bool>("debugInfiniteBattery")(round));
        new GameObject("Run").AddComponent<RunManager>();
        var battery = new GameObject("Flashlight", typeof(PhotonView), typeof(ItemBattery)).GetComponent<ItemBattery>();
        var view = battery.GetComponent<PhotonView>().Allocate();

        battery.RemoveFullBar();
        Assert.Equal(100f, battery.batteryLife);
        Engine.Step(0.2f);
        Assert.Empty(guest.Received);
        Engine.Step(0.2f);
        Assert.Equal($"{view.ViewID}:BatteryFullPercentChangeRPC", Assert.Single(guest.Received).name);

        Settings.InfiniteBatteries.Value = false;
        battery.RemoveFullBar();
        Assert.True(battery.batteryLife < 100f);
    }
}
