/*
 * Coordinates players who join a running level, on the host only. Each player who enters while a
 * generated level is live gets an Arrival keyed by actor number. Tick calls TrackArrivals, which
 * places the avatar at a spawn point once it exists. The arrival completes after a delay set by
 * the loading-finished or spawn hooks, and Arrive then sends world state and either death or
 * inventory state. While any arrival is pending and not timed out, RunManager.ChangeLevel is
 * blocked and later re-run with its stored arguments. RPC hooks buffer level setup RPCs for later
 * joiners, and a Reload load drops the room cache so TryOpenRoom may open joining on the next live
 * level; Reset clears all of this static state once the host is out of the room.
 */
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HostEssentials;

internal static class LateJoinHost
{
    /// <summary>The longest an arrival blocks the level change before being counted as gone.</summary>
    private const float LoadTimeout = 60f;
    /// <summary>
    /// Seconds after the avatar is first seen during which placement waits for a Steam ID before
    /// placing without one.
    /// </summary>
    private const float SteamIdWait = 10f;
    /// <summary>
    /// Seconds between the loading-finished hook and the arrival completing, outside the lobby.
    /// </summary>
    private const float SettleDelay = 1f;
    /// <summary>
    /// Seconds between the spawn hook and the arrival completing, in the lobby only.
    /// </summary>
    private const float LobbySettleDelay = 5f;

    /// <summary>
    /// RPC names that OnRpcSending raises from All to AllBuffered on room views while a level is
    /// tracked, so Photon delivers them to players who join later. StateSetRPC is handled apart
    /// because it is buffered only on BreakableFloor views.
    /// </summary>
    private static readonly HashSet<string> CachedForJoiners = new()
    {
        "ModuleConnectionSetRPC",
        "ModuleConnectionSetMegaRPC",
        "VolumesAndSwitchSetupRPC",
        "StartRoundRPC",
        "DestroyPhysGrabObjectRPC",
        "HingeBreakRPC",
        "DestroyHingeRPC",
        "SetBrokenRPC"
    };

    /// <summary>
    /// Pending arrivals keyed by Photon actor number. A second entry for the same actor overwrites
    /// the first. Entries leave on Arrive or on leaving, and the map is cleared on level start, a
    /// Reload load and Reset.
    /// </summary>
    private static readonly Dictionary<int, Arrival> joining = new();
    /// <summary>
    /// Snapshot of the pending arrivals, so Arrive can remove entries from joining while
    /// TrackArrivals loops.
    /// </summary>
    private static readonly List<Arrival> joiningBuffer = new();
    /// <summary>
    /// Whether each departed player, keyed by Steam ID, was dead on leaving; Arrive reads it for a
    /// rejoining player. It is cleared on level start and Reset but kept through a Reload load.
    /// </summary>
    private static readonly Dictionary<string, bool> departures = new();
    /// <summary>
    /// Avatars present before a restart began; OnRestartScene skips waiting on avatars missing from
    /// it.
    /// </summary>
    private static readonly HashSet<PlayerAvatar> outroAvatars = new();
    private static readonly List<PhotonView> borrowedViews = new();
    /// <summary>
    /// View whose persist flag OnRpcSending turned on for the UpdateLevelRPC send; OnRpcSent turns
    /// it back off.
    /// </summary>
    private static PhotonView persistentRpcView;

    /// <summary>True while the host tracks the current level for joining players.</summary>
    private static bool levelActive;

    /// <summary>True once the level change's room cleanup (a Reload load) has dropped the level cache.</summary>
    private static bool cacheClean;
    /// <summary>
    /// Set only by TryOpenRoom, so joining opens at most once per tracked level; it also gates
    /// closing and AllowNativeRunObjectCleanup.
    /// </summary>
    private static bool roomOpened;
    /// <summary>
    /// A ChangeLevel call was blocked and its arguments are stored in the held fields below.
    /// </summary>
    private static bool changeHeld;
    /// <summary>
    /// True only during ResumeChangeLevel's own ChangeLevel call, so OnChangeLevel lets that call
    /// through.
    /// </summary>
    private static bool resuming;
    private static bool heldCompletedLevel;
    private static bool heldLevelFailed;
    private static RunManager.ChangeLevelType heldChangeLevelType;

    private static bool LevelLive =>
        levelActive && LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    /// <summary>True while native spawning is replaced with late-join placement.</summary>
    internal static bool SuppressNativeSpawn => LevelLive && SemiFunc.IsMasterClient();

    /// <summary>
    /// True while a joining player has neither arrived nor timed out; level changes wait for them.
    /// </summary>
    internal static bool HoldTransitions
    {
        get
        {
            // With no pending arrivals the loop finds nothing and the property is false; timed-out
            // arrivals never hold a change.
            if (!levelActive || !SemiFunc.IsMasterClient())
            {
                return false;
            }

            foreach (Arrival arrival in joining.Values)
            {
                if (!arrival.TimedOut)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>Begins tracking a new level.</summary>
    internal static void OnLevelStart()
    {
        joining.Clear();
        departures.Clear();
        roomOpened = false;
        changeHeld = false;
        // cacheClean is left as it was, so joining can open only after a Reload load earlier in
        // this room.
        levelActive = SemiFunc.IsMasterClient()
            && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
    }

    /// <summary>Runs the host's regular late-join bookkeeping.</summary>
    internal static void Tick()
    {
        if (!PhotonNetwork.InRoom)
        {
            // Leaving the room also clears cacheClean, so joining stays shut until a later Reload
            // load.
            Reset();
            return;
        }

        if (!levelActive || !SemiFunc.IsMasterClient())
        {
            return;
        }

        // Arrivals are updated first, so an arrival that completes in this tick releases a held
        // change in the same tick.
        TrackArrivals();

        // While a change is held the room stays closed, because TryOpenRoom is not reached.
        if (changeHeld)
        {
            // The release of a held level change waits for the last arrival as well.
            if (!HoldTransitions)
            {
                ResumeChangeLevel();
            }

            return;
        }

        TryOpenRoom();
    }

    /// <summary>
    /// PhotonView.RPC hook: keeps the level update buffered across the scene reset and buffers
    /// the level's setup RPCs for players who join later.
    /// </summary>
    internal static void OnRpcSending(PhotonView view, string methodName, ref RpcTarget target)
    {
        if (!view || !SemiFunc.IsMasterClient())
        {
            return;
        }

        // Only the latest buffered level update is kept, and its view survives the scene reset.
        if (target == RpcTarget.OthersBuffered && methodName == "UpdateLevelRPC")
        {
            // Older buffered copies on this view are removed before the new send is buffered. The
            // persist flag is meant to be turned back off by OnRpcSent after the send.
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, methodName);
            GameAccess.PersistAcrossSceneReset(view, true);
            persistentRpcView = view;
            return;
        }

        // The level setup signals of room views are buffered so a joining player receives them too.
        if (levelActive && target == RpcTarget.All && view.IsRoomView
            && !view.PersistAcrossSceneReset)
        {
            // StateSetRPC is a shared name, so it is buffered only when the view carries a
            // BreakableFloor.
            bool bufferedForLateJoiners = CachedForJoiners.Contains(methodName)
                || (methodName == "StateSetRPC" && view.GetComponent<BreakableFloor>());
            if (bufferedForLateJoiners)
            {
                // target is passed by ref, so this changes the target of the RPC call being
                // hooked.
                target = RpcTarget.AllBuffered;
            }
        }
    }

    internal static void OnRpcSent()
    {
        // The field is cleared before use, so a second call with nothing pending does nothing.
        PhotonView view = persistentRpcView;
        persistentRpcView = null;
        if (view)
        {
            GameAccess.PersistAcrossSceneReset(view, false);
        }
    }

    /// <summary>
    /// RunManager.ChangeLevel prefix: holds the level change while anyone is still joining.
    /// Returning false holds it; it is released once nobody is pending.
    /// </summary>
    internal static bool OnChangeLevel(
        RunManager runManager,
        bool completedLevel,
        bool levelFailed,
        RunManager.ChangeLevelType changeLevelType)
    {
        if (!SemiFunc.IsMasterClient())
        {
            // Clients are never blocked.
            return true;
        }

        // Only the first blocked call stores its arguments and closes the room. Later calls while
        // held return false without overwriting them. Example: ChangeLevel(true, false, A) is
        // held, then ChangeLevel(false, true, B) is blocked and dropped, and the resumed call uses
        // true, false, A.
        if (!resuming && HoldTransitions)
        {
            if (!changeHeld)
            {
                changeHeld = true;
                heldCompletedLevel = completedLevel;
                heldLevelFailed = levelFailed;
                heldChangeLevelType = changeLevelType;
                CloseRoom();
                Plugin.Log.LogInfo("The level change waits until the joining player is in the level.");
            }

            return false;
        }

        // A change that goes ahead closes joining, except during a restart, when the room is left
        // as it is.
        if (roomOpened && PhotonNetwork.CurrentRoom.IsOpen && !GameAccess.Restarting(runManager))
        {
            CloseRoom();
        }

        return true;
    }

    internal static void OnRestartScene(RunManager runManager)
    {
        if (!SemiFunc.IsMasterClient() || !GameDirector.instance)
        {
            return;
        }

        // Before a restart begins, the current players are recorded. During the restart, avatars
        // missing from that record or still joining are marked as done with the outro, so the
        // restart does not wait for them.
        List<PlayerAvatar> avatars = GameDirector.instance.PlayerList;
        if (!GameAccess.Restarting(runManager))
        {
            outroAvatars.Clear();
            outroAvatars.UnionWith(avatars);
            return;
        }

        if (GameAccess.RestartingDone(runManager))
        {
            // Once the restart is done, no avatar is changed.
            return;
        }

        foreach (PlayerAvatar avatar in avatars)
        {
            if (!avatar || !avatar.photonView || GameAccess.OutroDone(avatar))
            {
                continue;
            }

            if (!outroAvatars.Contains(avatar)
                || joining.ContainsKey(avatar.photonView.OwnerActorNr))
            {
                GameAccess.OutroDone(avatar) = true;
            }
        }
    }

    internal static void OnLoadLevel(string levelName)
    {
        if ((levelName != "Reload" && levelName != "Main")
            || !PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
        {
            return;
        }

        // Both loads drop the level cache of the room.
        RemoveLevelCache();
        // A Main load stops after dropping the cache and sets neither cacheClean nor any other
        // state.
        if (levelName == "Main")
        {
            return;
        }

        if (roomOpened && PhotonNetwork.CurrentRoom.IsOpen)
        {
            CloseRoom();
        }

        // Tracking stops until OnLevelStart, and the clean cache lets TryOpenRoom open joining on
        // the next live level.
        cacheClean = true;
        levelActive = false;
        roomOpened = false;
        changeHeld = false;
        joining.Clear();
    }

    internal static bool AllowNativeRunObjectCleanup()
    {
        Room room = PhotonNetwork.CurrentRoom;
        // Any failed condition returns true so the native cleanup runs. Only when joining was
        // opened and the room is now closed, with the host running the message queue and
        // persistent objects supported, does this destroy the non-persistent objects itself and
        // block the native cleanup.
        if (!roomOpened || room == null || room.IsOpen
            || !PhotonNetwork.IsMasterClient || !PhotonNetwork.IsMessageQueueRunning
            || GameAccess.PersistentRoomClosed
            || !GameAccess.PersistentObjectsSupported)
        {
            return true;
        }

        GameAccess.DestroyNonPersistent();
        return false;
    }

    internal static void OnPlayerEntered(Player player)
    {
        if (!LevelLive || !SemiFunc.IsMasterClient())
        {
            return;
        }

        // EnteredAt starts the LoadTimeout count on the realtime clock, which keeps running while
        // the game is paused.
        joining[player.ActorNumber] = new Arrival
        {
            Player = player,
            EnteredAt = Time.realtimeSinceStartup
        };
        Plugin.Log.LogInfo($"{player.NickName} is joining the running level.");
    }

    internal static void OnPlayerLeft(Player player)
    {
        if (player == null)
        {
            return;
        }

        // The arrival is removed even when no level is live; the local copy records whether the
        // player left mid-join.
        joining.TryGetValue(player.ActorNumber, out Arrival arrival);
        joining.Remove(player.ActorNumber);

        if (!LevelLive || !SemiFunc.IsMasterClient())
        {
            return;
        }

        PlayerAvatar avatar = FindAvatar(player.ActorNumber);
        string steamId = avatar ? SemiFunc.PlayerGetSteamID(avatar) : null;
        if (string.IsNullOrEmpty(steamId))
        {
            return;
        }

        bool dead = GameAccess.DeadSet(avatar);
        // For a player who left mid-join while not dead, the earlier recorded state is kept.
        // Example: a player dies and leaves, so true is stored. They rejoin and leave before
        // arriving, their new avatar is alive, and the value stays true.
        if (!dead && arrival != null && departures.TryGetValue(steamId, out bool preserved))
        {
            dead = preserved;
        }

        departures[steamId] = dead;
    }

    internal static void OnModulesReady(Player sender)
    {
        // Skipped in the lobby, and the flags go out at most once per arrival.
        if (sender == null || !levelActive || !SemiFunc.IsMasterClient() || SemiFunc.RunIsLobby()
            || !joining.TryGetValue(sender.ActorNumber, out Arrival arrival)
            || arrival.FlagsSent)
        {
            return;
        }

        SendLoadingFlags(arrival);
    }

    internal static void OnLoadingFinished(PlayerAvatar avatar)
    {
        // A non-negative ArriveAt means the arrival is already scheduled, so only the first
        // loading-finished event counts.
        if (!levelActive || !SemiFunc.IsMasterClient() || !avatar.photonView
            || !joining.TryGetValue(avatar.photonView.OwnerActorNr, out Arrival arrival)
            || arrival.ArriveAt >= 0f)
        {
            return;
        }

        if (!arrival.FlagsSent)
        {
            SendLoadingFlags(arrival);
        }

        // Example: loading finishes at 100 s, so the first Tick at or after 101 s completes the
        // arrival.
        arrival.ArriveAt = Time.realtimeSinceStartup + SettleDelay;
    }

    internal static void OnPlayerSpawned(Player sender)
    {
        if (sender == null || !levelActive || !SemiFunc.IsMasterClient()
            || !SemiFunc.RunIsLobby() || !joining.TryGetValue(sender.ActorNumber, out Arrival arrival)
            || arrival.ArriveAt >= 0f)
        {
            return;
        }

        // In the lobby the spawn event schedules the arrival instead, five seconds later.
        arrival.ArriveAt = Time.realtimeSinceStartup + LobbySettleDelay;
    }

    private static void TrackArrivals()
    {
        if (joining.Count == 0)
        {
            return;
        }

        joiningBuffer.Clear();
        joiningBuffer.AddRange(joining.Values);
        float now = Time.realtimeSinceStartup;

        foreach (Arrival arrival in joiningBuffer)
        {
            // A scheduled arrival only waits for its time; the timeout and placement checks are
            // skipped.
            if (arrival.ArriveAt >= 0f)
            {
                if (now >= arrival.ArriveAt)
                {
                    Arrive(arrival);
                }

                continue;
            }

            // After LoadTimeout from EnteredAt the arrival stops holding changes. A placed arrival
            // is scheduled to complete on the next tick. An unplaced one stays pending and can
            // still be placed.
            if (!arrival.TimedOut && now - arrival.EnteredAt >= LoadTimeout)
            {
                arrival.TimedOut = true;
                Plugin.Log.LogWarning(
                    $"{arrival.Player.NickName} has not loaded after {LoadTimeout:0} seconds; level changes no longer wait for them.");
                if (arrival.Placed)
                {
                    arrival.ArriveAt = now;
                }
            }

            if (arrival.Placed)
            {
                continue;
            }

            PlayerAvatar avatar = FindAvatar(arrival.Player.ActorNumber);
            if (!avatar)
            {
                continue;
            }

            // AvatarSince marks the first tick the avatar was seen. Example: seen at 50 s with no
            // Steam ID, it is placed on the first tick at or after 60 s.
            if (arrival.AvatarSince < 0f)
            {
                arrival.AvatarSince = now;
            }

            if (!string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar))
                || now - arrival.AvatarSince >= SteamIdWait)
            {
                Place(arrival, avatar);
            }
        }
    }

    private static void Place(Arrival arrival, PlayerAvatar avatar)
    {
        // Placed is set first, so placement runs once even if a later step fails. The head and
        // tumble objects exist before health is sent and the avatar is spawned.
        arrival.Placed = true;
        EnsureHeadAndTumble(avatar);
        Net.SyncStats();
        SendHealth(avatar);
        SpawnAtStart(avatar);
        if (GameAccess.ConnectRandom(GameManager.instance))
        {
            SendSteamLobby(arrival.Player);
        }
    }

    private static void Arrive(Arrival arrival)
    {
        // The entry is removed before the avatar lookup, so a missing avatar still stops holding
        // changes.
        joining.Remove(arrival.Player.ActorNumber);
        PlayerAvatar avatar = FindAvatar(arrival.Player.ActorNumber);
        if (!avatar)
        {
            return;
        }

        // The level is live for them from here on.
        Replay.World(arrival.Player);

        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        bool preserved = false;
        // Returning means a non-empty Steam ID with a recorded departure; a new player is neither
        // dead nor returning, so nothing is sent for them.
        bool returning = !string.IsNullOrEmpty(steamId)
            && departures.TryGetValue(steamId, out preserved);
        bool dead = returning && preserved;

        if (dead)
        {
            avatar.photonView.RPC("PlayerDeathRPC", RpcTarget.All, -1);
        }
        else if (returning)
        {
            Replay.Inventory(steamId, avatar);
        }

        GameAccess.ResetPhotonViewsOnSerialize();
        Plugin.Log.LogInfo($"{arrival.Player.NickName} joined the level" + (dead ? " and stays dead until the next level" : string.Empty) + ".");
    }

    private static void SendLoadingFlags(Arrival arrival)
    {
        // Tells the joining player which other avatars have finished their loading animation.
        // Views the host owns send directly. Each other view's ownership is set to the host for
        // the joining player only, the RPC is sent, and ownership is set back to the real owner.
        arrival.FlagsSent = true;
        Player player = arrival.Player;
        int localActor = PhotonNetwork.LocalPlayer.ActorNumber;
        borrowedViews.Clear();

        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            PhotonView view = avatar ? avatar.photonView : null;
            if (!view || view.OwnerActorNr == player.ActorNumber
                || !GameAccess.LevelAnimationCompleted(avatar))
            {
                continue;
            }

            if (view.OwnerActorNr == localActor)
            {
                view.RPC("LoadingLevelAnimationCompletedRPC", player);
            }
            else
            {
                borrowedViews.Add(view);
            }
        }

        if (borrowedViews.Count == 0)
        {
            return;
        }

        // Both arrays hold pairs of view ID and actor. Example: host actor 1, view 1001 owned by 2
        // and view 2001 owned by 3, gives lend [1001, 1, 2001, 1] and back [1001, 2, 2001, 3].
        int[] lendAndReturn = new int[borrowedViews.Count * 2];
        int[] backoffAndReturn = new int[borrowedViews.Count * 2];
        for (int index = 0; index < borrowedViews.Count; index++)
        {
            lendAndReturn[index * 2] = backoffAndReturn[index * 2] = borrowedViews[index].ViewID;
            lendAndReturn[index * 2 + 1] = localActor;
            backoffAndReturn[index * 2 + 1] = borrowedViews[index].OwnerActorNr;
        }

        GameAccess.OwnershipUpdate(lendAndReturn, player.ActorNumber);
        foreach (PhotonView view in borrowedViews)
        {
            view.RPC("LoadingLevelAnimationCompletedRPC", player);
        }

        GameAccess.OwnershipUpdate(backoffAndReturn, player.ActorNumber);
        borrowedViews.Clear();
    }

    private static void SendHealth(PlayerAvatar avatar)
    {
        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        StatsManager stats = StatsManager.instance;
        if (string.IsNullOrEmpty(steamId) || !stats)
        {
            return;
        }

        // Max health is 100 plus the stored bonus, and health is raised to at least 1, then capped
        // at the max. Example: stored 0 with bonus 20 gives 1 of 120; stored 150 with no bonus
        // gives 100 of 100.
        int maxHealth = 100 + stats.GetPlayerMaxHealth(steamId);
        int health = Mathf.Clamp(Mathf.Max(1, stats.GetPlayerHealth(steamId)), 0, maxHealth);
        avatar.photonView.RPC("UpdateHealthRPC", RpcTarget.All, health, maxHealth, false, false);
    }

    private static void SpawnAtStart(PlayerAvatar avatar)
    {
        List<Transform> spawns = new();
        // Debug spawn points are skipped; the truck safety point is used only when no other point
        // exists.
        foreach (SpawnPoint spawnPoint in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
        {
            if (!spawnPoint.debug)
            {
                spawns.Add(spawnPoint.transform);
            }
        }

        if (spawns.Count == 0 && TruckSafetySpawnPoint.instance)
        {
            spawns.Add(TruckSafetySpawnPoint.instance.transform);
        }

        if (spawns.Count == 0)
        {
            Plugin.Log.LogWarning("The level has no spawn point; the joining player was not moved.");
            return;
        }

        // The integer Range excludes its upper bound, so each index from 0 to Count - 1 can be
        // picked.
        Transform spawn = spawns[UnityEngine.Random.Range(0, spawns.Count)];
        avatar.Spawn(spawn.position, spawn.rotation, disableFlash: false);
    }

    private static void ResumeChangeLevel()
    {
        // The hold is cleared before the RunManager check, so without a RunManager the held change
        // is dropped.
        changeHeld = false;
        RunManager runManager = RunManager.instance;
        if (!runManager)
        {
            return;
        }

        Plugin.Log.LogInfo("The joining player is in the level; the level change continues.");
        resuming = true;
        // The finally block resets resuming even if ChangeLevel throws, so later changes can still
        // be held.
        try
        {
            runManager.ChangeLevel(heldCompletedLevel, heldLevelFailed, heldChangeLevelType);
        }
        finally
        {
            resuming = false;
        }
    }

    private static void Reset()
    {
        levelActive = false;
        cacheClean = false;
        roomOpened = false;
        changeHeld = false;
        joining.Clear();
        departures.Clear();
        outroAvatars.Clear();
    }

    /// <summary>
    /// Removes the cached event 0 entries from the room cache.
    /// </summary>
    private static void RemoveLevelCache()
    {
        PhotonNetwork.RaiseEvent(
            0,
            new Hashtable { { (byte)9, false } },
            new RaiseEventOptions { CachingOption = EventCaching.RemoveFromRoomCache, Receivers = ReceiverGroup.MasterClient },
            SendOptions.SendReliable);
    }

    /// <summary>
    /// Opens joining once the level cache is clean, the level is generated and the game is running.
    /// </summary>
    private static void TryOpenRoom()
    {
        // Opens only once per level, after a Reload cleaned the cache, with the level generated,
        // the game in its main state and no restart running.
        if (roomOpened || !cacheClean || !LevelLive
            || !GameDirector.instance
            || GameDirector.instance.currentState != GameDirector.gameState.Main
            || GameAccess.Restarting(RunManager.instance))
        {
            return;
        }

        bool publish = GameAccess.ConnectRandom(GameManager.instance);
        // Returning before roomOpened is set means this check runs again on every tick.
        if (publish && !Settings.LateJoinPublic.Value)
        {
            return; // Public games only open when the setting allows it.
        }

        PhotonNetwork.SetRoomOpen(true);
        if (publish)
        {
            PhotonNetwork.CurrentRoom.IsVisible = true;
        }

        // The lobby was invisible and locked for the whole change.
        SteamLobbyManager.instance.UnlockLobby(publish);
        roomOpened = true;
        RunManager runManager = RunManager.instance;
        Plugin.Log.LogInfo($"Joining is open during level {runManager.levelsCompleted + 1} ({runManager.levelCurrent.name}).");
    }

    /// <summary>Hides the Steam lobby and closes joining while a level change is decided.</summary>
    private static void CloseRoom()
    {
        // The room is also made invisible and the Steam lobby locked.
        PhotonNetwork.SetRoomOpen(false);
        PhotonNetwork.CurrentRoom.IsVisible = false;
        SteamLobbyManager.instance.LockLobby();
        Plugin.Log.LogInfo("Joining is closed for the level change.");
    }

    private static PlayerAvatar FindAvatar(int actorNumber)
    {
        if (!GameDirector.instance)
        {
            return null;
        }

        // Linear scan of the player list that returns the first avatar owned by the actor, or
        // null.
        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            if (avatar && avatar.photonView && avatar.photonView.OwnerActorNr == actorNumber)
            {
                return avatar;
            }
        }

        return null;
    }

    /// <summary>
    /// Creates the death head and tumble objects for an avatar that has none yet.
    /// </summary>
    private static void EnsureHeadAndTumble(PlayerAvatar avatar)
    {
        LevelGenerator level = LevelGenerator.Instance;
        // Both objects are created over the network at the physics-disabled position, and each is
        // linked only if the prefab carries the expected component.
        Vector3 hidden = GameAccess.PhysDisabledPosition(AssetManager.instance);

        if (!GameAccess.DeathHead(avatar))
        {
            GameObject headObject = PhotonNetwork.Instantiate(level.PlayerDeathHeadPrefab.name, hidden, Quaternion.identity);
            PlayerDeathHead head = headObject ? headObject.GetComponent<PlayerDeathHead>() : null;
            if (head)
            {
                head.playerAvatar = avatar;
                GameAccess.DeathHead(avatar) = head;
            }
        }

        if (!GameAccess.Tumble(avatar))
        {
            GameObject tumbleObject = PhotonNetwork.Instantiate(level.PlayerTumblePrefab.name, hidden, Quaternion.identity);
            PlayerTumble tumble = tumbleObject ? tumbleObject.GetComponent<PlayerTumble>() : null;
            if (tumble)
            {
                tumble.playerAvatar = avatar;
                GameAccess.Tumble(avatar) = tumble;
            }
        }
    }

    /// <summary>
    /// Sends the Steam lobby ID to the joining player. Without a lobby nothing is sent.
    /// </summary>
    private static void SendSteamLobby(Player player)
    {
        string lobbyId = GameAccess.SteamLobbyId();
        RunManagerPUN runManagerPun = GameAccess.RunManagerPun(RunManager.instance);
        if (lobbyId != null && runManagerPun)
        {
            runManagerPun.GetComponent<PhotonView>().RPC("JoinSteamLobbyRPC", player, lobbyId);
        }
    }

    /// <summary>
    /// AvatarSince and ArriveAt use -1 to mean not yet set.
    /// </summary>
    private sealed class Arrival
    {
        internal Player Player;
        internal float EnteredAt;
        internal bool Placed;
        internal bool FlagsSent;
        internal float AvatarSince = -1f;
        internal float ArriveAt = -1f;
        internal bool TimedOut;
    }
}
