/*
 * Small Photon helpers for forcing a full sync of the player dictionaries, sending int arrays to
 * the other players, and checking that a received event comes from the current host.
 */
namespace HostEssentials;

using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;

internal static class Net
{
    // Sends the player dictionaries. PunManager skips this while stripped.
    internal static void SyncStats()
    {
        if (!PunManager.instance)
            return;

        var stripped = PunManager.instance.syncStripPlayers;
        PunManager.instance.syncStripPlayers = false;

        try
        {
            PunManager.instance.SyncAllDictionaries();
        }
        finally
        {
            // Restored in finally, so an exception during the sync still leaves the stripping flag
            // as it was.
            PunManager.instance.syncStripPlayers = stripped;
        }
    }

    internal static void SendToOthers(byte eventCode, params int[] data) =>
        PhotonNetwork.RaiseEvent(eventCode, data, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);

    // Whether the event came from the host with at least the given length of data.
    internal static bool FromHost(EventData photonEvent, byte eventCode, int length, out int[] data)
    {
        // Null on the host itself, for another event code, for any sender other than the master
        // client, or for data that is not an int array; for example, a two-element array checked
        // against length 3 returns false.
        data = photonEvent.Code == eventCode
            && !PhotonNetwork.IsMasterClient
            && PhotonNetwork.MasterClient != null
            && photonEvent.Sender == PhotonNetwork.MasterClient.ActorNumber
            ? photonEvent.CustomData as int[]
            : null;
        return data != null && data.Length >= length;
    }
}
