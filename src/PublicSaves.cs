/*
 * Each Tick adds the public lobby types to the stats manager's saved lobby list where missing. It
 * records which types it added and to which manager instance. OnDisable removes only those
 * recorded entries, so types the list already held are left in place.
 */
using System;
using System.Collections.Generic;

namespace HostEssentials;

/// <summary>
/// Offers the save options on a public lobby.
/// </summary>
internal sealed class PublicSaves : Feature
{
    /// <summary>
    /// The lobbies that can become saves.
    /// </summary>
    private static readonly GameManager.LobbyTypes[] Types =
    {
        GameManager.LobbyTypes.PublicLAN,
        GameManager.LobbyTypes.Public,
    };

    /// <summary>
    /// Entries this feature added, so turning the feature off does not touch a save's own entries.
    /// </summary>
    private static readonly List<GameManager.LobbyTypes> added = new();
    private static StatsManager addedTo;

    internal PublicSaves() : base("PublicSaves") { }

    protected override bool Wanted => Settings.SavePublicGames.Value;

    protected override Type[] Patches => Type.EmptyTypes;

    internal override void Tick()
    {
        var stats = StatsManager.instance;
        if (!stats)
            return;

        // A new stats manager has its own entries, so the record below belongs to the old one.
        if (addedTo != stats)
        {
            // When the manager instance changes, the old record is dropped without touching the
            // new manager's list.
            added.Clear();
            addedTo = stats;
        }

        foreach (var type in Types)
        {
            // The Contains check stops duplicates across repeated Ticks.
            if (!stats.savedLobbyTypes.Contains(type))
            {
                stats.savedLobbyTypes.Add(type);
                added.Add(type);
            }
        }
    }

    protected override void OnDisable()
    {
        // Takes back only the entries this feature added when it is switched off.
        if (addedTo)
        {
            foreach (var type in added)
                addedTo.savedLobbyTypes.Remove(type);
        }

        added.Clear();
        addedTo = null;
    }
}
