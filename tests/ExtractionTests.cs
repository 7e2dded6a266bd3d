/*
 * Drives an active extraction point through its goal check. A met goal must keep the point in the
 * Active state until the guest sends event 176 naming the point's view, and the point must then
 * move straight to SuccessDelay. The round director is given the point through its
 * extractionPointCurrent field, and the state is read back through a Harmony field reference after
 * each step.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using HostEssentials;
using Photon.Pun;
using UnityEngine;
using Xunit;

public class ExtractionTests : PluginTest
{
    [Fact]
    public void MetGoalIsHeldUntilAnotherPlayerConfirmsThenSucceedsAtOnce()
    {
        PhotonNetwork.OpenRoom();
        var guest = PhotonNetwork.AddPlayer("Guest");
        new GameObject("Run").AddComponent<RunManager>();
        var round = new GameObject("Round", typeof(PhotonView), typeof(RoundDirector)).GetComponent<RoundDirector>();
        var point = new GameObject("Extraction", typeof(PhotonView), typeof(ExtractionPoint)).GetComponent<ExtractionPoint>();
        var view = point.GetComponent<PhotonView>().Allocate();
        AccessTools.FieldRefAccess<RoundDirector, ExtractionPoint>("extractionPointCurrent")(round) = point;
        AccessTools.Method(typeof(ExtractionPoint), "StateSet").Invoke(point, new object[] { ExtractionPoint.State.Active });
        var state = AccessTools.FieldRefAccess<ExtractionPoint, ExtractionPoint.State>("currentState");
        PlayerAvatar.instance = new GameObject("Host", typeof(PhotonView), typeof(PlayerAvatar)).GetComponent<PlayerAvatar>();
        var guestAvatar = new GameObject("Guest", typeof(PhotonView), typeof(PlayerAvatar)).GetComponent<PlayerAvatar>();
        // Feeds the networking client a raw event 176 as if it came from the guest, carrying the
        // point's view ID as its data.
        void Confirm() => PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 176, Sender = guest.ActorNumber, CustomData = view.ViewID });

        // A haul of 50 against a goal of 100 is unmet, so the confirm sent right after it must be
        // dropped and not count later.
        point.GoalSet(100, 50);
        Engine.Step();
        Confirm(); // an unmet goal is never confirmed
        point.GoalSet(100, 150);
        // Fifty steps of 0.1 seconds give five seconds with the goal met, and the point must still
        // be Active with no valid confirm.
        for (var frame = 0; frame < 50; frame++) Engine.Step(0.1f);
        Assert.Equal(ExtractionPoint.State.Active, state(point));
        guestAvatar.ChatMessageSpeak("go"); // only the host's own chat word confirms
        Engine.Step();
        Assert.Equal(ExtractionPoint.State.Active, state(point));

        // With the goal met, the same guest event now moves the point on within a single step.
        Confirm();
        Engine.Step();
        Assert.Equal(ExtractionPoint.State.SuccessDelay, state(point));
        // The whole path must log no error.
        Assert.Empty(Errors);
    }
}
