// Stand-in for Photon PUN and Realtime (not served by any registry): one room kept in this
// process, the local player as master client, other players added by AddPlayer. RPCs and events
// are recorded for each player they reach, and those that reach the local player run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender;
        public object CustomData;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
        public static readonly SendOptions SendUnreliable = new();
    }
}

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ReceiverGroup { Others, All, MasterClient }
    public enum EventCaching { DoNotCache, AddToRoomCache = 4, RemoveFromRoomCache = 6 }
    public enum MatchmakingMode { FillRoom, SerialMatching, RandomMatching }

    public class TypedLobby { public string Name; }
    public class RoomOptions { public int MaxPlayers; public bool IsOpen = true; public bool IsVisible = true; }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
        public int[] TargetActors;
    }

    public class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Hashtable CustomProperties { get; } = new();
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;

        // What reached this player: RPCs as "view id:method" with their arguments, and events.
        public readonly List<(string name, object[] args)> Received = new();

        // Null values remove the keys.
        public bool SetCustomProperties(Hashtable properties)
        {
            foreach (var pair in properties)
                if (pair.Value == null) CustomProperties.Remove(pair.Key);
                else CustomProperties[pair.Key] = pair.Value;
            return true;
        }

        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name;
        public readonly Dictionary<int, Player> Players = new();
        public int PlayerCount => Players.Count;
        public int MaxPlayers;
        public bool IsOpen = true;
        public bool IsVisible = true;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        // Hands an event that arrived from the network to the listeners.
        public void Receive(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender) => Sender = sender;
        public Player Sender { get; }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }

    public class PhotonView : MonoBehaviour
    {
        internal static readonly Dictionary<int, PhotonView> views = new();
        private static int lastId;
        private int viewId;

        public int ViewID
        {
            get => viewId;
            set { viewId = value; views[value] = this; }
        }

        public int OwnerActorNr;
        public Player Owner => PhotonNetwork.CurrentRoom?.Players.GetValueOrDefault(OwnerActorNr);
        public bool IsMine => OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom : OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool IsRoomView => OwnerActorNr == 0;
        public bool PersistAcrossSceneReset { get; private set; }

        // Gives the view a fresh id, as the network would.
        public PhotonView Allocate()
        {
            ViewID = ++lastId;
            return this;
        }

        public static PhotonView Find(int viewId) => views.TryGetValue(viewId, out var view) && view ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.RPC(this, methodName, target, null, false, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.RPC(this, methodName, RpcTarget.All, targetPlayer, false, parameters);
    }

    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new();
        public static Player LocalPlayer { get; private set; } = new(1, "Host");
        public static Player MasterClient { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static bool IsMessageQueueRunning = true;
        public static Player[] PlayerList => CurrentRoom?.Players.Values.ToArray() ?? Array.Empty<Player>();
        public static Player[] PlayerListOthers => PlayerList.Where(p => p != LocalPlayer).ToArray();

        // Prefabs by name for Instantiate, and what was asked of matchmaking and loading.
        public static readonly Dictionary<string, GameObject> Prefabs = new();
        public static readonly List<(string method, int expectedMaxPlayers)> Matchmaking = new();
        public static readonly List<string> LoadedLevels = new();
        public static readonly List<(int viewId, string method, RpcTarget target, object[] args)> Buffered = new();

        private static bool persistentObjectsRoomClosed;
        private static int nextActor = 2;

        // Creates a room with the local player in it as master client.
        public static Room OpenRoom(string name = "Room")
        {
            CurrentRoom = new Room { Name = name, MaxPlayers = 6 };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            MasterClient = LocalPlayer;
            return CurrentRoom;
        }

        public static void LeaveRoom()
        {
            CurrentRoom = null;
            MasterClient = null;
        }

        // Another player enters the room; the callbacks of live components hear of it.
        public static Player AddPlayer(string nickName)
        {
            var player = new Player(nextActor++, nickName);
            CurrentRoom.Players[player.ActorNumber] = player;
            foreach (var callbacks in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
                callbacks.OnPlayerEnteredRoom(player);
            return player;
        }

        public static void RemovePlayer(Player player)
        {
            foreach (var callbacks in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
                callbacks.OnPlayerLeftRoom(player);
            CurrentRoom.Players.Remove(player.ActorNumber);
        }

        public static void SetRoomOpen(bool open)
        {
            if (CurrentRoom != null) CurrentRoom.IsOpen = open;
        }

        /// <summary>
        /// Real PUN only sends a join request here and enters a room later, when the server
        /// answers; this stub records the call with the asked player count and returns true,
        /// joining nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool JoinRandomRoom(Hashtable expectedCustomRoomProperties, int expectedMaxPlayers, MatchmakingMode matchingType, TypedLobby typedLobby, string sqlLobbyFilter, string[] expectedUsers = null)
        {
            Matchmaking.Add((nameof(JoinRandomRoom), expectedMaxPlayers));
            return true;
        }

        /// <summary>
        /// As above: recorded and true, with no room created or joined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool JoinRandomOrCreateRoom(Hashtable expectedCustomRoomProperties = null, byte expectedMaxPlayers = 0, MatchmakingMode matchingType = MatchmakingMode.FillRoom, TypedLobby typedLobby = null, string sqlLobbyFilter = null, string roomName = null, RoomOptions roomOptions = null, string[] expectedUsers = null)
        {
            Matchmaking.Add((nameof(JoinRandomOrCreateRoom), expectedMaxPlayers));
            return true;
        }

        /// <summary>
        /// Real PUN loads the scene; this stub only records the level name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadLevel(string levelName) => LoadedLevels.Add(levelName);

        /// <summary>
        /// Real PUN loads the prefab from Resources, works only in a room and tells the other
        /// players; this stub looks in Prefabs, gives null for an unknown name, spawns anywhere,
        /// tells no one and ignores group and data.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, LocalPlayer.ActorNumber);

        /// <summary>
        /// Real PUN allows this only on the master client; this stub spawns for any caller.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            Spawn(prefabName, position, rotation, 0);

        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
        {
            if (!Prefabs.TryGetValue(prefabName, out var prefab)) return null;
            var spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            if (spawned.GetComponent<PhotonView>() is { } view)
            {
                view.Allocate();
                view.OwnerActorNr = owner;
            }
            return spawned;
        }

        /// <summary>
        /// The callersActorNumbers filter is ignored here, unlike real PUN.
        /// </summary>
        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callersActorNumbers = null) =>
            Buffered.RemoveAll(rpc => (viewId == 0 || rpc.viewId == viewId) && (methodName == null || rpc.method == methodName));

        // Sends an RPC: recorded for every player it reaches, run here when it reaches this client.
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Player player, bool encrypt, params object[] parameters)
        {
            // Real PUN runs the ViaServer targets locally only after the server relays them and
            // sends buffered calls to later joiners; this stub runs them at once and only lists
            // buffered calls.
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered or RpcTarget.AllBufferedViaServer && player == null)
                Buffered.Add((view.ViewID, methodName, target, parameters));
            var receivers = player != null ? new[] { player }
                : !InRoom ? new[] { LocalPlayer }
                : target switch
                {
                    RpcTarget.Others or RpcTarget.OthersBuffered => PlayerListOthers,
                    RpcTarget.MasterClient => new[] { MasterClient },
                    _ => PlayerList,
                };
            foreach (var receiver in receivers)
            {
                if (receiver == LocalPlayer) Run(view, methodName, parameters);
                else receiver.Received.Add(($"{view.ViewID}:{methodName}", parameters));
            }
        }

        /// <summary>
        /// Unlike real PUN, this stub needs no PunRPC mark on the method and also searches child
        /// objects, inactive ones included.
        /// </summary>
        private static void Run(PhotonView view, string methodName, object[] parameters)
        {
            foreach (var behaviour in view.GetComponents())
            {
                var method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method == null) continue;
                var args = parameters.ToList();
                if (method.GetParameters().Length == args.Count + 1) args.Add(new PhotonMessageInfo(LocalPlayer));
                method.Invoke(behaviour, args.ToArray());
                return;
            }
        }

        private static IEnumerable<MonoBehaviour> GetComponents(this PhotonView view) => view.gameObject.GetComponentsInChildren<MonoBehaviour>(true);

        // Sends an event: recorded for the other players it reaches, handed to this client's listeners when it reaches them.
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Real PUN hands an event back to its sender only after the server relays it, and
            // honours CachingOption; here local listeners get it at once and caching and
            // sendOptions are ignored.
            var receivers = !InRoom ? Array.Empty<Player>()
                : raiseEventOptions.TargetActors != null ? PlayerList.Where(p => raiseEventOptions.TargetActors.Contains(p.ActorNumber)).ToArray()
                : raiseEventOptions.Receivers switch
                {
                    ReceiverGroup.Others => PlayerListOthers,
                    ReceiverGroup.MasterClient => new[] { MasterClient },
                    _ => PlayerList,
                };
            foreach (var receiver in receivers)
            {
                if (receiver == LocalPlayer)
                    NetworkingClient.Receive(new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent });
                else
                    receiver.Received.Add(($"event {eventCode}", new[] { eventContent }));
            }
            return InRoom;
        }

        // Members of the game's build of PUN that the code reaches by name.
        private static bool PersistentObjectsSupported() => true;

        private static void DestroyNonPersistent(bool destroyPlayerObjects)
        {
            foreach (var view in UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsSortMode.None))
                if (!view.PersistAcrossSceneReset && (destroyPlayerObjects || view.IsRoomView)) UnityEngine.Object.Destroy(view.gameObject);
        }

        private static void OwnershipUpdate(int[] viewOwnerPairs, int targetActor)
        {
            for (var i = 0; i + 1 < viewOwnerPairs.Length; i += 2)
                if (PhotonView.Find(viewOwnerPairs[i]) is { } view) view.OwnerActorNr = viewOwnerPairs[i + 1];
        }

        private static void ResetPhotonViewsOnSerialize() { }
    }
}
