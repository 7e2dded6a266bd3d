/*
 * Raises the room's player limit from the MaxPlayers setting, applying it when the game manager
 * wakes, on enable and on reconfigure, and putting back the vanilla six on disable. Random
 * matchmaking calls that ask for a six-player room are rewritten to ask for the configured size
 * instead, so matching uses the same limit as rooms this host creates.
 */
using System;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using ExitGames.Client.Photon;

namespace HostEssentials;

/// <summary>
/// Lets the room hold more than the vanilla six players.
/// </summary>
internal sealed class PlayerLimit : Feature
{
    internal const int VanillaMaxPlayers = 6;

    /// <summary>
    /// The limit last applied to the game manager.
    /// </summary>
    private int applied = -1;

    internal PlayerLimit() : base("PlayerLimit") { }

    /// <summary>
    /// The feature is active only when the setting differs from six.
    /// </summary>
    protected override bool Wanted => Settings.MaxPlayers.Value != VanillaMaxPlayers;

    protected override Type[] Patches => new[]
    {
        typeof(GameManagerAwakePatch),
        typeof(JoinRandomRoomPatch),
        typeof(JoinRandomOrCreateRoomPatch),
    };

    protected override void OnEnable() => Apply(Settings.MaxPlayers.Value);

    protected override void Reconfigure() => Apply(Settings.MaxPlayers.Value);

    protected override void OnDisable() => Apply(VanillaMaxPlayers);

    /// <summary>
    /// Does nothing without a game manager or when the same limit is already applied. A missing
    /// manager leaves applied unchanged, so a later call retries. maxPlayersPhoton only ever grows,
    /// so dropping the limit to 4 leaves it at its earlier value while SetMaxPlayers still gets 4.
    /// </summary>
    private void Apply(int maxPlayers)
    {
        var manager = GameManager.instance;
        if (!manager || applied == maxPlayers)
            return;

        applied = maxPlayers;
        manager.maxPlayersPhoton = Mathf.Max(manager.maxPlayersPhoton, maxPlayers);
        manager.SetMaxPlayers(maxPlayers);
    }

    /// <summary>
    /// Only the vanilla value is replaced: 6 becomes the setting, and any other number, such as 4,
    /// passes through.
    /// </summary>
    private static int ExpectedMaxPlayers(int expected) => expected == VanillaMaxPlayers ? Settings.MaxPlayers.Value : expected;

    [HarmonyPatch(typeof(GameManager), "Awake")]
    private static class GameManagerAwakePatch
    {
        private static void Postfix(GameManager __instance)
        {
            var maxPlayers = Settings.MaxPlayers.Value;
            // Same one-way raise of maxPlayersPhoton as in Apply.
            __instance.maxPlayersPhoton = Mathf.Max(__instance.maxPlayersPhoton, maxPlayers);
            __instance.maxPlayers = maxPlayers;
        }
    }

    /// <summary>
    /// Makes random room matching ask for as many players as the mod allows.
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.JoinRandomRoom),
        new[] { typeof(Hashtable), typeof(int), typeof(MatchmakingMode), typeof(TypedLobby), typeof(string), typeof(string[]) })]
    private static class JoinRandomRoomPatch
    {
        private static void Prefix(ref int expectedMaxPlayers) => expectedMaxPlayers = ExpectedMaxPlayers(expectedMaxPlayers);
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.JoinRandomOrCreateRoom))]
    private static class JoinRandomOrCreateRoomPatch
    {
        /// <summary>
        /// Same mapping for the overload that takes the count as a byte.
        /// </summary>
        private static void Prefix(ref byte expectedMaxPlayers) => expectedMaxPlayers = (byte)ExpectedMaxPlayers(expectedMaxPlayers);
    }
}
