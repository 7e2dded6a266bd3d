/*
 * Runs the host's side of letting players join a level that is already running. Each arrival is
 * tracked in `joining` from OnPlayerEntered, through the avatar appearing (spawn, then Place), to
 * OnModulesReady or OnLoadingFinished scheduling it, and finally to Arrive, which removes it. Tick
 * drives that tracking, resumes a level change that OnChangeLevel held back, and opens or closes
 * the room. The other hooks (RPC retargeting, extraction checks, restart outros, team-wipe checks)
 * hold joiners apart from game rules while they settle. OnLevelStart, OnLoadLevel and Reset clear
 * the per-level state, and BeforeTeamWipeCheck must always be followed by AfterTeamWipeCheck.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostEssentials;

internal static class JoinSession
{
    /// <summary>
    /// Seconds after entering before an arrival is marked TimedOut and level changes stop waiting
    /// for it; also the base unit of LongestCosmeticCooldown.
    /// </summary>
    private const float LoadTimeout = 60f;
    /// <summary>
    /// After the avatar appears, Place waits up to this many seconds for a Steam ID before going
    /// ahead without one.
    /// </summary>
    private const float SteamIdWait = 10f;
    private const float SettleDelay = 1f;
    /// <summary>
    /// In the lobby, Arrive is scheduled this long after modules are ready, and no loading flags
    /// are sent.
    /// </summary>
    private const float LobbySettleDelay = 5f;
    // A spawn point is not handed out twice within this many seconds.
    private const float SpawnPointReuseDelay = 10f;
    /// <summary>
    /// After Arrive, the player still counts as settling for this many seconds (see
    /// OnlyJoinersOutsideTruck).
    /// </summary>
    private const float SettleMargin = 5f;
    private const float CosmeticCheckMargin = 30f;
    /// <summary>
    /// Dropped items start this high above their point and rise by DropStack for each full round of
    /// points.
    /// </summary>
    private const float DropLift = 0.3f;
    private const float DropStack = 0.4f;
    private const float DropHoldTime = 0.1f;
    private const float DropPointTakenRadius = 1f;

    /// <summary>
    /// True only on the master client, in a level, shop or lobby; set by OnLevelStart.
    /// </summary>
    private static bool levelActive;
    /// <summary>
    /// Set only when OnLoadLevel sees a "Reload", and cleared by Reset; TryOpenRoom opens nothing
    /// until it is set.
    /// </summary>
    private static bool cacheClean;
    private static bool roomOpened;
    /// <summary>
    /// Marks that Tick closed the room because joining became disallowed. It stops repeated
    /// closing, and it lets TryOpenRoom reopen the room once joining is allowed again.
    /// </summary>
    private static bool closedBySetting;

    /// <summary>
    /// Key of the single entry in the content that RemoveLevelCache sends with its room-cache
    /// removal.
    /// </summary>
    private const byte PersistentFlagKey = 9;
    private const string LevelRpc = "UpdateLevelRPC";
    /// <summary>
    /// Set in OnRpcSending and cleared in OnRpcSent, so the two must bracket one RPC send.
    /// </summary>
    private static PhotonView persistentRpcView;

    private const float OutroWait = 10f;
    private static float restartWaitStart;

    private static bool changeHeld;
    private static bool resuming;
    private static bool heldCompletedLevel;
    private static bool heldLevelFailed;
    private static RunManager.ChangeLevelType heldChangeLevelType;

    /// <summary>
    /// Arrivals keyed by actor number; an entry lives from OnPlayerEntered until Arrive or
    /// OnPlayerLeft.
    /// </summary>
    private static readonly Dictionary<int, Arrival> joining = new Dictionary<int, Arrival>();
    /// <summary>
    /// Snapshot of `joining` for TrackArrivals, because Arrive removes entries during the loop.
    /// </summary>
    private static readonly List<Arrival> joiningBuffer = new List<Arrival>();
    /// <summary>
    /// Actors who joined during this level; they stay here after arriving until the level state is
    /// cleared.
    /// </summary>
    private static readonly HashSet<int> lateJoiners = new HashSet<int>();
    /// <summary>
    /// Steam ID to whether that player left dead, so a rejoining player is not revived by leaving.
    /// </summary>
    private static readonly Dictionary<string, bool> departures = new Dictionary<string, bool>();
    private static readonly Dictionary<Transform, float> spawnPointsUsed = new Dictionary<Transform, float>();
    /// <summary>
    /// Single.MaxValue while joining, then the end of the settle margin once arrived.
    /// </summary>
    private static readonly Dictionary<int, float> settleUntil = new Dictionary<int, float>();
    private static readonly Dictionary<int, float> cosmeticShieldUntil = new Dictionary<int, float>();
    private static readonly List<PhotonView> flagViews = new List<PhotonView>();
    private static readonly List<PhotonView> borrowedViews = new List<PhotonView>();
    /// <summary>
    /// RPCs that OnRpcSending turns into AllBuffered so that later joiners receive them; unlike the
    /// state RPCs, earlier buffered copies are kept.
    /// </summary>
    private static readonly HashSet<string> CachedForJoiners = new HashSet<string>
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
    private static readonly List<Player> cosmeticRecipients = new List<Player>();
    private static readonly HashSet<PlayerAvatar> outroAvatars = new HashSet<PlayerAvatar>();
    private static readonly List<PlayerAvatar> wipeIgnored = new List<PlayerAvatar>();

    /// <summary>
    /// LoadTimeout times the most cosmetic level loops, and never less than LoadTimeout: with 3
    /// loops it is 180 s, and with no ValuableDirector or 0 loops it is 60 s.
    /// </summary>
    private static float LongestCosmeticCooldown => Mathf.Max(LoadTimeout, LoadTimeout * (ValuableDirector.instance ? ValuableDirector.instance.cosmeticWorldObjectsLevelLoopsMax : 0));

    private static bool LevelLive => levelActive && LevelGenerator.Instance && LevelGenerator.Instance.Generated;

    /// <summary>
    /// When JoinAccess.ConnectRandom is true, the room counts as public, and LateJoinPublic must be
    /// on as well.
    /// </summary>
    private static bool JoiningAllowed => Settings.LateJoin.Value && (Settings.LateJoinPublic.Value || !JoinAccess.ConnectRandom(GameManager.instance));

    internal static bool SuppressNativeSpawn => LevelLive && SemiFunc.IsMasterClient();

    /// <summary>
    /// True while the room is open, a level change is held, or any player is joining or has joined
    /// late this level.
    /// </summary>
    internal static bool Busy => roomOpened || changeHeld || joining.Count > 0 || lateJoiners.Count > 0;

    /// <summary>
    /// True on the master while any arrival has not timed out; false when none are joining.
    /// </summary>
    internal static bool HoldTransitions
    {
        get
        {
            if (!levelActive || !SemiFunc.IsMasterClient())
                return false;

            foreach (Arrival arrival in joining.Values)
            {
                if (!arrival.TimedOut)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Only the master in a live level tracks the newcomer. Both timers are set to Single.MaxValue,
    /// so the player stays shielded and settling until Arrive sets real expiry times.
    /// </summary>
    internal static void OnPlayerEntered(Player player)
    {
        if (!LevelLive || !SemiFunc.IsMasterClient())
            return;

        joining[player.ActorNumber] = new Arrival
        {
            Player = player,
            EnteredAt = Time.realtimeSinceStartup
        };
        lateJoiners.Add(player.ActorNumber);
        cosmeticShieldUntil[player.ActorNumber] = Single.MaxValue;
        settleUntil[player.ActorNumber] = Single.MaxValue;
        Plugin.Log.LogInfo($"{player.NickName} is joining the running level.");
    }

    /// <summary>
    /// Bookkeeping is cleared on every client, but only the master in a live level drops items and
    /// records how the player left.
    /// </summary>
    internal static void OnPlayerLeft(Player player)
    {
        if (player == null)
            return;

        joining.TryGetValue(player.ActorNumber, out Arrival arrival);
        joining.Remove(player.ActorNumber);
        lateJoiners.Remove(player.ActorNumber);
        cosmeticShieldUntil.Remove(player.ActorNumber);
        settleUntil.Remove(player.ActorNumber);

        if (!LevelLive || !SemiFunc.IsMasterClient())
            return;

        PlayerAvatar avatar = FindAvatar(player.ActorNumber);
        if (!avatar)
            return;

        int dropped = DropCarriedItems(avatar);
        if (dropped > 0)
            Plugin.Log.LogInfo($"{player.NickName} left; {dropped} carried item(s) dropped in the truck.");

        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        if (string.IsNullOrEmpty(steamId))
            return;

        // If the avatar is not dead now but the player left before finishing a join, the earlier
        // record is kept. For example, someone who left dead, rejoined, and left again mid-join
        // still stays dead.
        bool dead = GameAccess.DeadSet(avatar);
        if (!dead && arrival != null && departures.TryGetValue(steamId, out bool earlier))
            dead = earlier;
        departures[steamId] = dead;
    }

    /// <summary>
    /// Returns how many items were dropped; returns 0 and does nothing if there is no local avatar.
    /// </summary>
    private static int DropCarriedItems(PlayerAvatar avatar)
    {
        PlayerAvatar localAvatar = PlayerAvatar.instance;
        if (!localAvatar)
            return 0;

        List<ItemEquippable> carried = new List<ItemEquippable>();
        foreach (ItemEquippable item in UnityEngine.Object.FindObjectsByType<ItemEquippable>(FindObjectsSortMode.None))
        {
            if (item.IsEquipped() && item.GetOwnerPlayerAvatar() == avatar)
                carried.Add(item);
        }

        // With no points, every item goes to the leaving avatar's own position.
        List<Transform> points = TruckDropPoints();
        if (points.Count == 0)
            points.Add(avatar.transform);

        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        for (int i = 0; i < carried.Count; i++)
        {
            ItemEquippable item = carried[i];
            // Items go round-robin over the points and stack upward per full round. With 3 points,
            // item i=4 lands on point 1 at height 0.3 + 0.4*1 = 0.7, and i=6 lands on point 0 at
            // 1.1.
            Transform point = points[i % points.Count];
            Vector3 pos = point.position + Vector3.up * (DropLift + DropStack * (i / points.Count));

            // The item's inventory slot is cleared in the stored stats for the leaving player, but
            // only when both the Steam ID and the slot index are known.
            int inventoryIndex = JoinAccess.ItemSpot(item);
            if (!string.IsNullOrEmpty(steamId) && inventoryIndex >= 0)
                StatsManager.instance.PlayerInventoryUpdate(steamId, "", inventoryIndex, true);

            PhysGrabObject physObject = item.GetComponent<PhysGrabObject>();
            physObject.Teleport(pos, point.rotation);
            physObject.rb.isKinematic = false;

            // The forced-unequip flag is set before the state RPC. After it, the item's teleport
            // target is set to the drop position with a DropHoldTime timer.
            JoinAccess.ItemForceUnequipping(item) = true;
            item.photonView.RPC("RPC_UpdateItemState", RpcTarget.All, 3, -1, localAvatar.photonView.ViewID);

            JoinAccess.ItemTeleportPosition(item) = pos;
            JoinAccess.ItemTeleportTimer(item) = DropHoldTime;
        }
        return carried.Count;
    }

    /// <summary>
    /// Non-debug spawn points come first if no avatar is within DropPointTakenRadius, and occupied
    /// ones follow. TruckSafetySpawnPoint is used only when no spawn point exists at all.
    /// </summary>
    private static List<Transform> TruckDropPoints()
    {
        List<Transform> free = new List<Transform>();
        List<Transform> occupied = new List<Transform>();
        foreach (SpawnPoint spawnPoint in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
        {
            if (spawnPoint.debug)
                continue;

            bool taken = false;
            foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
            {
                if (other && Vector3.Distance(other.transform.position, spawnPoint.transform.position) < DropPointTakenRadius)
                {
                    taken = true;
                    break;
                }
            }

            (taken ? occupied : free).Add(spawnPoint.transform);
        }
        free.AddRange(occupied);
        if (free.Count == 0 && TruckSafetySpawnPoint.instance)
            free.Add(TruckSafetySpawnPoint.instance.transform);
        return free;
    }

    /// <summary>
    /// Ignored unless the sender is a tracked joiner whose arrival is not yet scheduled. Outside
    /// the lobby, it only sends the flags, and OnLoadingFinished schedules the arrival.
    /// </summary>
    internal static void OnModulesReady(Player sender)
    {
        if (sender == null || !levelActive || !SemiFunc.IsMasterClient() || !joining.TryGetValue(sender.ActorNumber, out Arrival arrival) || arrival.ArriveAt >= 0f)
            return;

        if (SemiFunc.RunIsLobby())
        {
            arrival.ArriveAt = Time.realtimeSinceStartup + LobbySettleDelay;
            return;
        }

        if (!arrival.FlagsSent)
            SendLoadingFlags(arrival);
    }

    /// <summary>
    /// The joiner is found by the owner of the avatar's view. Flags are sent here if OnModulesReady
    /// has not already sent them, and the arrival is scheduled SettleDelay later.
    /// </summary>
    internal static void OnLoadingFinished(PlayerAvatar avatar)
    {
        if (!levelActive || !SemiFunc.IsMasterClient() || avatar.photonView == null || !joining.TryGetValue(avatar.photonView.OwnerActorNr, out Arrival arrival) || arrival.ArriveAt >= 0f)
            return;

        if (!arrival.FlagsSent)
            SendLoadingFlags(arrival);

        arrival.ArriveAt = Time.realtimeSinceStartup + SettleDelay;
    }

    /// <summary>
    /// Leaves outroAvatars and the room flags alone; callers reset those themselves.
    /// </summary>
    private static void ClearLevelState()
    {
        joining.Clear();
        lateJoiners.Clear();
        cosmeticShieldUntil.Clear();
        settleUntil.Clear();
        departures.Clear();
        spawnPointsUsed.Clear();
    }

    // Cheap while nothing is joining, which is its usual state.
    private static void TrackArrivals()
    {
        if (joining.Count == 0)
            return;

        // Iterating a copy lets Arrive remove the entry from `joining` without breaking the loop.
        joiningBuffer.Clear();
        joiningBuffer.AddRange(joining.Values);
        float now = Time.realtimeSinceStartup;
        foreach (Arrival arrival in joiningBuffer)
        {
            PlayerAvatar avatar = FindAvatar(arrival.Player.ActorNumber);

            // The arrival needs both Place and a scheduled time that has passed. Arrive runs even
            // if the avatar is gone, because it handles a null avatar.
            if (arrival.Placed && arrival.ArriveAt >= 0f && now >= arrival.ArriveAt)
            {
                Arrive(arrival, avatar);
                continue;
            }

            // Logged once; after this, HoldTransitions ignores the arrival, but it keeps being
            // tracked.
            if (!arrival.TimedOut && now - arrival.EnteredAt >= LoadTimeout)
            {
                arrival.TimedOut = true;
                Plugin.Log.LogWarning($"{arrival.Player.NickName} did not load in {LoadTimeout:0} seconds; level changes no longer wait.");
            }

            if (!avatar)
                continue;

            // First time the avatar is seen: it is moved to a spawn point, and other joiners who
            // already got their flags learn about it.
            if (!arrival.Spawned)
            {
                arrival.Spawned = true;
                arrival.AvatarSince = now;
                SpawnAtStart(avatar);
                ShareLoadingFlag(arrival, avatar);
            }

            // Example: the avatar appears at t=100 with no Steam ID; Place runs as soon as an ID
            // shows up, or at t=110 at the latest.
            if (!arrival.Placed && (!string.IsNullOrEmpty(SemiFunc.PlayerGetSteamID(avatar)) || now - arrival.AvatarSince >= SteamIdWait))
            {
                arrival.Placed = true;
                Place(arrival, avatar);
            }
        }
    }

    /// <summary>
    /// Runs once per arrival, before Arrive. SendHealth is skipped when there is still no Steam ID.
    /// </summary>
    private static void Place(Arrival arrival, PlayerAvatar avatar)
    {
        Replay.Loading(arrival.Player);

        SendHealth(avatar);

        EnsureHeadAndTumble(avatar);

        Net.SyncStats();

        if (JoinAccess.ConnectRandom(GameManager.instance))
            SendSteamLobby(arrival.Player);
    }

    private static void Arrive(Arrival arrival, PlayerAvatar avatar)
    {
        float now = Time.realtimeSinceStartup;

        joining.Remove(arrival.Player.ActorNumber);
        // These expiries replace the Single.MaxValue set on entry. Example: now=500 and 2 loops
        // gives a shield until 500 + 120 + 30 = 650.
        settleUntil[arrival.Player.ActorNumber] = now + SettleMargin;
        cosmeticShieldUntil[arrival.Player.ActorNumber] = now + LongestCosmeticCooldown + CosmeticCheckMargin;

        if (!avatar)
            return;

        Replay.World(arrival.Player);

        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        bool departedDead = false;
        bool departed = !string.IsNullOrEmpty(steamId) && departures.TryGetValue(steamId, out departedDead);

        // A player who left dead stays dead until the next level.
        if (departed && departedDead)
            avatar.photonView.RPC("PlayerDeathRPC", RpcTarget.All, -1);

        JoinAccess.ResetPhotonViewsOnSerialize();

        Plugin.Log.LogInfo($"{arrival.Player.NickName} joined the level" + ((departed && departedDead) ? " and stays dead until the next level" : string.Empty) + ".");
    }

    /// <summary>
    /// Sends the newcomer LoadingLevelAnimationCompletedRPC from every other player's avatar view.
    /// FlagsSent is set first, so this happens once per arrival.
    /// </summary>
    private static void SendLoadingFlags(Arrival arrival)
    {
        arrival.FlagsSent = true;
        flagViews.Clear();
        foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
        {
            PhotonView view = other ? other.photonView : null;
            if (view && view.OwnerActorNr != arrival.Player.ActorNumber)
                flagViews.Add(view);
        }
        SendFlags(arrival.Player, flagViews);
    }

    /// <summary>
    /// Only joiners who already received their flags and are not yet scheduled need the new
    /// avatar's flag. Joiners who have not yet got flags pick it up later from PlayerList in
    /// SendLoadingFlags.
    /// </summary>
    private static void ShareLoadingFlag(Arrival newcomer, PlayerAvatar avatar)
    {
        foreach (Arrival existing in joining.Values)
        {
            if (existing == newcomer || !existing.FlagsSent || existing.ArriveAt >= 0f)
                continue;

            flagViews.Clear();
            flagViews.Add(avatar.photonView);
            SendFlags(existing.Player, flagViews);
        }
    }

    // Views not owned by this client are handed to it for the one RPC and
    // given back afterwards.
    private static void SendFlags(Player target, List<PhotonView> views)
    {
        // Views this client owns send directly; the rest are collected for the ownership loan.
        int local = PhotonNetwork.LocalPlayer.ActorNumber;

        borrowedViews.Clear();
        foreach (PhotonView view in views)
        {
            if (view.OwnerActorNr == local)
                view.RPC("LoadingLevelAnimationCompletedRPC", target);
            else
                borrowedViews.Add(view);
        }
        if (borrowedViews.Count == 0)
            return;

        // Pairs of (view ID, owner). Example, local actor 1 and views 12 (owner 3) and 15 (owner
        // 4): loaned = [12,1,15,1] and restored = [12,3,15,4].
        int[] loaned = new int[borrowedViews.Count * 2];
        int[] restored = new int[borrowedViews.Count * 2];
        for (int i = 0; i < borrowedViews.Count; i++)
        {
            loaned[i * 2] = restored[i * 2] = borrowedViews[i].ViewID;
            loaned[i * 2 + 1] = local;
            restored[i * 2 + 1] = borrowedViews[i].OwnerActorNr;
        }

        // The loan must come before the RPCs and the restore after them; both updates use the
        // target's actor number.
        JoinAccess.OwnershipUpdate(loaned, target.ActorNumber);
        foreach (PhotonView view in borrowedViews)
            view.RPC("LoadingLevelAnimationCompletedRPC", target);
        JoinAccess.OwnershipUpdate(restored, target.ActorNumber);

        borrowedViews.Clear();
    }

    private static void SendHealth(PlayerAvatar avatar)
    {
        string steamId = SemiFunc.PlayerGetSteamID(avatar);
        StatsManager stats = StatsManager.instance;
        if (string.IsNullOrEmpty(steamId) || !stats)
            return;

        // Max health is 100 plus the stored bonus, and health is at least 1 and at most the max.
        // Example: a bonus of 20 with stored health 0 sends 1/120, and stored health 150 sends
        // 120/120.
        int maxHealth = 100 + stats.GetPlayerMaxHealth(steamId);
        int health = Mathf.Clamp(Mathf.Max(1, stats.GetPlayerHealth(steamId)), 0, maxHealth);
        avatar.photonView.RPC("UpdateHealthRPC", RpcTarget.All, health, maxHealth, false, false);
    }

    /// <summary>
    /// Creates the networked death head and tumble objects at the disabled-physics position only if
    /// the avatar lacks them, then links each to the avatar both ways.
    /// </summary>
    private static void EnsureHeadAndTumble(PlayerAvatar avatar)
    {
        LevelGenerator generator = LevelGenerator.Instance;
        Vector3 hidden = GameAccess.PhysDisabledPosition(AssetManager.instance);

        if (!JoinAccess.DeathHead(avatar))
        {
            GameObject headGameObject = PhotonNetwork.Instantiate(generator.PlayerDeathHeadPrefab.name, hidden, Quaternion.identity);
            PlayerDeathHead head = headGameObject ? headGameObject.GetComponent<PlayerDeathHead>() : null;
            if (head)
            {
                head.playerAvatar = avatar;
                JoinAccess.DeathHead(avatar) = head;
            }
        }

        if (!JoinAccess.Tumble(avatar))
        {
            GameObject tumbleGameObject = PhotonNetwork.Instantiate(generator.PlayerTumblePrefab.name, hidden, Quaternion.identity);
            PlayerTumble tumble = tumbleGameObject ? tumbleGameObject.GetComponent<PlayerTumble>() : null;
            if (tumble)
            {
                tumble.playerAvatar = avatar;
                JoinAccess.Tumble(avatar) = tumble;
            }
        }
    }

    /// <summary>
    /// Picks a random non-debug spawn point not handed out in the last SpawnPointReuseDelay.
    /// Example: joiners at t=0 and t=4 get different points if two exist, and at t=12 the first
    /// point is free again.
    /// </summary>
    private static void SpawnAtStart(PlayerAvatar avatar)
    {
        float now = Time.realtimeSinceStartup;
        List<Transform> free = new List<Transform>();
        List<Transform> all = new List<Transform>();
        foreach (SpawnPoint spawnPoint in UnityEngine.Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None))
        {
            if (spawnPoint.debug)
                continue;

            all.Add(spawnPoint.transform);

            if (!spawnPointsUsed.TryGetValue(spawnPoint.transform, out float used) || now - used >= SpawnPointReuseDelay)
                free.Add(spawnPoint.transform);
        }

        // If every point was used recently, any point is allowed, and the safety point is only the
        // last resort.
        List<Transform> candidates = free.Count > 0 ? free : all;
        if (candidates.Count == 0 && TruckSafetySpawnPoint.instance)
            candidates.Add(TruckSafetySpawnPoint.instance.transform);
        if (candidates.Count == 0)
        {
            Plugin.Log.LogWarning("No spawn point found; the joining player was not moved.");
            return;
        }

        Transform point = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        spawnPointsUsed[point] = now;
        avatar.Spawn(point.position, point.rotation, false);
        // The avatar is marked as in the truck so it is counted there right away.
        if (avatar.RoomVolumeCheck)
            GameAccess.InTruck(avatar.RoomVolumeCheck) = true;
    }

    /// <summary>
    /// Sends the Steam lobby ID to this one player through RunManager's view; skipped if either is
    /// unavailable.
    /// </summary>
    private static void SendSteamLobby(Player player)
    {
        string lobbyId = JoinAccess.SteamLobbyId();
        PhotonView view = RunManagerView();
        if (lobbyId != null && view)
            view.RPC("JoinSteamLobbyRPC", player, lobbyId);
    }

    /// <summary>
    /// cacheClean is not touched here, so the room can open only after a "Reload" in OnLoadLevel
    /// has run.
    /// </summary>
    internal static void OnLevelStart()
    {
        ClearLevelState();
        roomOpened = false;
        closedBySetting = false;
        changeHeld = false;
        levelActive = SemiFunc.IsMasterClient() && (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
    }

    internal static void Tick()
    {
        // Leaving the room drops all state, including any held change.
        if (!PhotonNetwork.InRoom)
        {
            Reset();
            return;
        }

        if (!levelActive || !SemiFunc.IsMasterClient())
            return;

        // Arrivals are updated before the held-change check, so new timeouts and arrivals can
        // release the hold in this same Tick.
        TrackArrivals();

        if (changeHeld)
        {
            if (!HoldTransitions)
                ResumeChangeLevel();
            return;
        }

        if (!JoiningAllowed)
        {
            if (roomOpened && !closedBySetting && PhotonNetwork.CurrentRoom.IsOpen)
            {
                CloseRoom();
                closedBySetting = true;
            }
            return;
        }

        TryOpenRoom();
    }

    /// <summary>
    /// Acts only on the master in a room, and only for "Reload" or "Main". "Main" only removes the
    /// cache and leaves everything else as it is.
    /// </summary>
    internal static void OnLoadLevel(string levelName)
    {
        if ((levelName != "Reload" && levelName != "Main") || !PhotonNetwork.InRoom || !SemiFunc.IsMasterClient())
            return;

        RemoveLevelCache();
        if (levelName == "Main")
            return;

        if (roomOpened && PhotonNetwork.CurrentRoom.IsOpen)
            CloseRoom();

        cacheClean = true;
        levelActive = false;
        roomOpened = false;
        closedBySetting = false;
        changeHeld = false;
        ClearLevelState();
    }

    /// <summary>
    /// Returns true to let the game's own cleanup run. It returns false only after doing
    /// JoinAccess.DestroyNonPersistent itself, and only when this code opened the room, the room is
    /// now closed, and this client is the master with the message queue running and persistent
    /// objects supported.
    /// </summary>
    internal static bool AllowNativeRunObjectCleanup()
    {
        Room room = PhotonNetwork.CurrentRoom;
        if (!roomOpened || room == null || room.IsOpen || !PhotonNetwork.IsMasterClient || !PhotonNetwork.IsMessageQueueRunning || JoinAccess.PersistentRoomClosed || !JoinAccess.PersistentObjectsSupported)
            return true;

        JoinAccess.DestroyNonPersistent();
        return false;
    }

    /// <summary>
    /// A held change is resumed first so it is not lost. Then the room is closed, the buffered
    /// level RPC is removed, and any disabled flags from a wipe check are restored before
    /// everything resets.
    /// </summary>
    internal static void Stop()
    {
        if (changeHeld)
            ResumeChangeLevel();

        if (PhotonNetwork.InRoom && SemiFunc.IsMasterClient())
        {
            if (roomOpened && PhotonNetwork.CurrentRoom.IsOpen)
                CloseRoom();
            ForgetCachedLevel();
        }

        AfterTeamWipeCheck();
        Reset();
    }

    private static void Reset()
    {
        levelActive = false;
        cacheClean = false;
        roomOpened = false;
        closedBySetting = false;
        changeHeld = false;
        ClearLevelState();
        outroAvatars.Clear();
    }

    private static void TryOpenRoom()
    {
        // Skips when the room is already open by this code, when there was no reload, or when the
        // level is not live, not in the main state, or restarting. A room closed by the setting
        // does reopen.
        if ((roomOpened && !closedBySetting) || !cacheClean || !LevelLive || !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main || GameAccess.Restarting(RunManager.instance))
            return;

        bool isPublic = JoinAccess.ConnectRandom(GameManager.instance);
        PhotonNetwork.SetRoomOpen(true);
        if (isPublic)
            PhotonNetwork.CurrentRoom.IsVisible = true;
        SteamLobbyManager.instance.UnlockLobby(isPublic);
        roomOpened = true;
        closedBySetting = false;

        RunManager runManager = RunManager.instance;
        // The level number is levelsCompleted + 1, so with 2 levels completed the log says level
        // 3.
        Plugin.Log.LogInfo($"Joining is open during level {runManager.levelsCompleted + 1} ({runManager.levelCurrent.name}).");
    }

    private static void CloseRoom()
    {
        PhotonNetwork.SetRoomOpen(false);
        PhotonNetwork.CurrentRoom.IsVisible = false;
        SteamLobbyManager.instance.LockLobby();
        Plugin.Log.LogInfo("Joining is closed.");
    }

    /// <summary>
    /// Linear search by view owner; returns null when no GameDirector exists or nobody matches.
    /// </summary>
    private static PlayerAvatar FindAvatar(int actorNumber)
    {
        if (!GameDirector.instance)
            return null;

        foreach (PlayerAvatar avatar in GameDirector.instance.PlayerList)
        {
            if (avatar && avatar.photonView && avatar.photonView.OwnerActorNr == actorNumber)
                return avatar;
        }
        return null;
    }

    /// <summary>
    /// Outside an active level on the master, the game decides. Otherwise the point must exist, be
    /// unlocked and be Active, and the request is refused while only settling joiners are outside
    /// the truck.
    /// </summary>
    internal static bool AllowExtractionRequest(int photonViewID)
    {
        if (!levelActive || !SemiFunc.IsMasterClient())
            return true;

        PhotonView view = PhotonView.Find(photonViewID);
        ExtractionPoint point = view ? view.GetComponent<ExtractionPoint>() : null;
        if (!point || point.isLocked || GameAccess.PointState(point) != ExtractionPoint.State.Active)
            return false;

        return !OnlyJoinersOutsideTruck();
    }

    /// <summary>
    /// When refusing, it clears the intro-done flag on every TruckDoor in the scene.
    /// </summary>
    internal static bool AllowIntroExtraction()
    {
        if (!levelActive || !SemiFunc.IsMasterClient() || !OnlyJoinersOutsideTruck())
            return true;

        foreach (TruckDoor door in UnityEngine.Object.FindObjectsByType<TruckDoor>(FindObjectsSortMode.None))
            JoinAccess.TruckIntroDone(door) = false;
        return false;
    }

    // True when someone is still settling and every active player outside
    // the truck is such a settling joiner.
    private static bool OnlyJoinersOutsideTruck()
    {
        // Example: A is in the truck and joiner B settles until 505. At now=502 the result is
        // true; at 506 it is false because nobody is settling. With nobody outside the truck but
        // someone settling, the result is also true.
        float now = Time.realtimeSinceStartup;
        bool anySettling = false;
        foreach (float until in settleUntil.Values)
        {
            if (now < until)
            {
                anySettling = true;
                break;
            }
        }
        if (!anySettling)
            return false;

        foreach (PlayerAvatar avatar in SemiFunc.PlayerGetList())
        {
            // Disabled avatars and those in the truck do not count.
            if (GameAccess.Disabled(avatar) || GameAccess.InTruck(avatar.RoomVolumeCheck))
                continue;

            if (!settleUntil.TryGetValue(avatar.photonView.OwnerActorNr, out float until) || now >= until)
                return false;
        }
        return true;
    }

    /// <summary>
    /// `target` is passed by ref, so changing it here changes who receives the RPC the caller is
    /// sending.
    /// </summary>
    internal static void OnRpcSending(PhotonView view, string methodName, ref RpcTarget target)
    {
        if (!view || !SemiFunc.IsMasterClient())
            return;

        // Older buffered copies of the level RPC are removed, so a joiner gets only the latest. In
        // a level, shop or lobby, the view is marked persistent just for this send, and OnRpcSent
        // unmarks it.
        if (target == RpcTarget.OthersBuffered && methodName == LevelRpc)
        {
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, methodName);
            if (SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby())
            {
                JoinAccess.PersistAcrossSceneReset(view, true);
                persistentRpcView = view;
            }
            return;
        }

        // The shield path has already sent the RPC to each unshielded player; switching to
        // MasterClient still runs it on the host.
        if (target == RpcTarget.All && methodName == "ExtractRPC" && view.GetComponent<CosmeticWorldObject>() && ShieldCosmeticExtraction(view))
        {
            target = RpcTarget.MasterClient;
            return;
        }

        // From here on, only sends to All from non-persistent room views in an active level are
        // changed.
        if (!levelActive || target != RpcTarget.All || !view.IsRoomView || view.PersistAcrossSceneReset)
            return;

        // These carry the current state, so the old buffered copy is removed and only the newest
        // one is buffered.
        if (methodName == "BrokenOrNotRPC" || (methodName == "StateSetRPC" && view.GetComponent<UpgradeStand>()))
        {
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, methodName);
            target = RpcTarget.AllBuffered;
            return;
        }

        if (CachedForJoiners.Contains(methodName) || (methodName == "StateSetRPC" && view.GetComponent<BreakableFloor>()))
            target = RpcTarget.AllBuffered;
    }

    internal static void OnRpcSent()
    {
        PhotonView view = persistentRpcView;
        persistentRpcView = null;
        if (view)
            JoinAccess.PersistAcrossSceneReset(view, false);
    }

    /// <summary>
    /// Returns false when no other player is shielded, so the RPC goes to All unchanged. Example:
    /// with 3 others and 1 shielded, 2 direct RPCs are sent and the caller retargets the original
    /// to the master.
    /// </summary>
    private static bool ShieldCosmeticExtraction(PhotonView view)
    {
        float now = Time.realtimeSinceStartup;
        bool shielded = false;
        cosmeticRecipients.Clear();
        foreach (Player player in PhotonNetwork.PlayerListOthers)
        {
            if (cosmeticShieldUntil.TryGetValue(player.ActorNumber, out float until) && now < until)
                shielded = true;
            else
                cosmeticRecipients.Add(player);
        }
        if (!shielded)
            return false;

        foreach (Player player in cosmeticRecipients)
            view.RPC("ExtractRPC", player);

        Plugin.Log.LogInfo("Cosmetic box extracted; players who joined this level do not get it, so they are not dropped.");
        return true;
    }

    /// <summary>
    /// Raises event code 0 with RemoveFromRoomCache to the master, removing cached room events that
    /// match that code and this content.
    /// </summary>
    private static void RemoveLevelCache()
    {
        PhotonNetwork.RaiseEvent(0, new Hashtable { { PersistentFlagKey, false } }, new RaiseEventOptions
        {
            CachingOption = EventCaching.RemoveFromRoomCache,
            Receivers = ReceiverGroup.MasterClient
        }, SendOptions.SendReliable);
    }

    private static void ForgetCachedLevel()
    {
        PhotonView view = RunManagerView();
        if (view)
            PhotonNetwork.RemoveBufferedRPCs(view.ViewID, LevelRpc);
    }

    /// <summary>
    /// Null when there is no RunManager or it has no RunManagerPUN.
    /// </summary>
    private static PhotonView RunManagerView()
    {
        RunManagerPUN runManagerPun = RunManager.instance ? JoinAccess.RunManagerPun(RunManager.instance) : null;
        if (!runManagerPun)
            return null;
        return runManagerPun.GetComponent<PhotonView>();
    }

    /// <summary>
    /// Returning false stops the game's level change. The `resuming` flag lets ResumeChangeLevel's
    /// own call through. Only the first blocked call's parameters are stored, and later calls while
    /// held are simply refused.
    /// </summary>
    internal static bool OnChangeLevel(RunManager runManager, bool completedLevel, bool levelFailed, RunManager.ChangeLevelType changeLevelType)
    {
        if (!SemiFunc.IsMasterClient())
            return true;

        if (!resuming && HoldTransitions)
        {
            if (!changeHeld)
            {
                changeHeld = true;
                heldCompletedLevel = completedLevel;
                heldLevelFailed = levelFailed;
                heldChangeLevelType = changeLevelType;
                CloseRoom();
                Plugin.Log.LogInfo("Level change waits for the joining player.");
            }
            return false;
        }

        // The room is not closed while a restart is already running.
        if (roomOpened && PhotonNetwork.CurrentRoom.IsOpen && !GameAccess.Restarting(runManager))
            CloseRoom();
        return true;
    }

    /// <summary>
    /// The first call, before restarting, records who is present and when. Later calls mark outros
    /// done for avatars not recorded, for those still joining, and for late joiners once OutroWait
    /// has passed. Example: a restart starts at t=0, and at t=10 a late joiner's outro counts as
    /// done.
    /// </summary>
    internal static void OnRestartScene(RunManager runManager)
    {
        if (!SemiFunc.IsMasterClient() || !GameDirector.instance)
            return;

        List<PlayerAvatar> players = GameDirector.instance.PlayerList;
        if (!GameAccess.Restarting(runManager))
        {
            outroAvatars.Clear();
            outroAvatars.UnionWith(players);
            restartWaitStart = Time.realtimeSinceStartup;
            return;
        }

        if (JoinAccess.RestartingDone(runManager))
            return;

        bool waitedOut = Time.realtimeSinceStartup - restartWaitStart >= OutroWait;
        foreach (PlayerAvatar avatar in players)
        {
            if (!avatar || !avatar.photonView || JoinAccess.OutroDone(avatar))
                continue;

            int actorNumber = avatar.photonView.OwnerActorNr;
            if (!outroAvatars.Contains(avatar) || joining.ContainsKey(actorNumber) || (waitedOut && lateJoiners.Contains(actorNumber)))
                JoinAccess.OutroDone(avatar) = true;
        }
    }

    /// <summary>
    /// Timed-out joiners' avatars are disabled only for the wipe check, so they do not count.
    /// AfterTeamWipeCheck restores just the ones changed here.
    /// </summary>
    internal static void BeforeTeamWipeCheck()
    {
        wipeIgnored.Clear();
        if (!levelActive || joining.Count == 0 || !SemiFunc.IsMasterClient())
            return;

        foreach (Arrival arrival in joining.Values)
        {
            PlayerAvatar avatar = arrival.TimedOut ? FindAvatar(arrival.Player.ActorNumber) : null;
            if (avatar && !GameAccess.Disabled(avatar))
            {
                GameAccess.Disabled(avatar) = true;
                wipeIgnored.Add(avatar);
            }
        }
    }

    internal static void AfterTeamWipeCheck()
    {
        foreach (PlayerAvatar avatar in wipeIgnored)
        {
            if (avatar)
                GameAccess.Disabled(avatar) = false;
        }
        wipeIgnored.Clear();
    }

    /// <summary>
    /// changeHeld is cleared before the call, and `resuming` stays true during it so OnChangeLevel
    /// passes it; `finally` resets it even if ChangeLevel throws. Without a RunManager the held
    /// change is dropped.
    /// </summary>
    private static void ResumeChangeLevel()
    {
        changeHeld = false;
        RunManager runManager = RunManager.instance;
        if (!runManager)
            return;

        Plugin.Log.LogInfo("Joining player is in; level change continues.");
        resuming = true;
        try
        {
            runManager.ChangeLevel(heldCompletedLevel, heldLevelFailed, heldChangeLevelType);
        }
        finally
        {
            resuming = false;
        }
    }

    /// <summary>
    /// Per-joiner progress. The flags are set once in order (Spawned, Placed), and FlagsSent can be
    /// set at any point before the arrival is scheduled.
    /// </summary>
    private sealed class Arrival
    {
        internal Player Player;
        internal float EnteredAt;
        internal bool Spawned;
        internal bool Placed;
        internal bool FlagsSent;
        internal bool TimedOut;
        internal float AvatarSince = -1f;
        /// <summary>
        /// -1 means the arrival is not scheduled yet; the checks above use "ArriveAt &gt;= 0f" to
        /// mean it is scheduled.
        /// </summary>
        internal float ArriveAt = -1f;
    }
}
