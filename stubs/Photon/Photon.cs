// Stand-in for Photon PUN, Photon Realtime and ExitGames.Client.Photon: one process that is the master client of a room (or in offline mode). Instantiate builds the prefab named from the pool with its InstantiationData set before Awake; RPC calls the [PunRPC] method of that name on the view's components; RaiseEvent records what it sends so a run can hand an event to the receiving side as a guest would get it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using Photon.Pun;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }

    /// <summary>
    /// An absent key throws here, through the Dictionary indexer; Photon's Hashtable gives null.
    /// </summary>
    public class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0 }
    public enum ClientState { PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer, ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToMasterServer }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
        public EventCaching CachingOption;
        public int[] TargetActors;
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; internal set; }
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public Player(int actor, string nick) { ActorNumber = actor; NickName = nick; }
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }

    public class Room
    {
        public string Name { get; }
        public int PlayerCount => PhotonNetwork.PlayerList.Length;
        public byte MaxPlayers { get; set; } = 20;
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Room(string name) { Name = name; }
    }

    public class LoadBalancingClient
    {
        public ClientState State { get; set; } = ClientState.PeerCreated;
        public event Action<EventData> EventReceived;
        /// <summary>Hands an event to this client's receivers, as the network would deliver it.</summary>
        public void Deliver(EventData ev) => EventReceived?.Invoke(ev);
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }

    public interface IPunObservable { void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info); }
    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }

    public class PhotonStream
    {
        private readonly Queue<object> _data = new();
        public bool IsWriting { get; set; }
        public bool IsReading => !IsWriting;
        public void SendNext(object o) => _data.Enqueue(o);
        public object ReceiveNext() => _data.Count > 0 ? _data.Dequeue() : null;
        public int Count => _data.Count;
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
        public double SentServerTime;
        public PhotonMessageInfo(Player sender, int timestamp, PhotonView view) { Sender = sender; SentServerTime = timestamp; photonView = view; }
    }

    public class PhotonView : MonoBehaviour
    {
        private static readonly Dictionary<int, PhotonView> Views = new();
        private static int _nextId = 1001;
        private int _viewId;
        public int ViewID { get => _viewId; set { if (_viewId != 0) Views.Remove(_viewId); _viewId = value; if (value != 0) Views[value] = this; } }
        public object[] InstantiationData { get; set; }
        public int OwnerActorNr = 1;
        private int _controller = 1;
        /// <summary>Who controls the view; IsMine follows it (and can be set, as the game's code does).</summary>
        public int ControllerActorNr { get => _controller; set { _controller = value; IsMine = value == PhotonNetwork.LocalPlayer.ActorNumber; } }
        public bool IsMine { get; set; } = true;
        public int CreatorActorNr => OwnerActorNr;
        public Player Owner => PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == OwnerActorNr);
        public Player Controller => PhotonNetwork.PlayerList.FirstOrDefault(p => p.ActorNumber == ControllerActorNr);
        public List<Component> ObservedComponents = new();

        private void Awake() { if (_viewId == 0) ViewID = _nextId++; }

        /// <summary>Ten times a second in a room, the observed components of a view this client controls (the master for a controller not in the room) write their state for the others.</summary>
        private void LateUpdate()
        {
            // The stream goes nowhere but a record in SentSerialized; PUN sends it to the other
            // clients.
            if (!(IsMine || Controller == null && PhotonNetwork.IsMasterClient) || !PhotonNetwork.InRoom || PhotonNetwork.OfflineMode || (int)(Time.time * 10f) == (int)((Time.time - Time.deltaTime) * 10f)) return;
            foreach (var c in ObservedComponents.OfType<IPunObservable>())
            {
                var stream = new PhotonStream { IsWriting = true };
                c.OnPhotonSerializeView(stream, new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this));
                if (stream.Count > 0) PhotonNetwork.SentSerialized.Add((this, (Component)c, Time.time));
            }
            if (PhotonNetwork.SentSerialized.Count > 2000) PhotonNetwork.SentSerialized.RemoveRange(0, 1000);
        }
        private void OnDestroy() { if (_viewId != 0 && Views.TryGetValue(_viewId, out var v) && v == this) Views.Remove(_viewId); }
        public static PhotonView Find(int id) => Views.TryGetValue(id, out var v) && v != null ? v : null;
        public static PhotonView Get(Component c) => c.GetComponent<PhotonView>() ?? c.GetComponentInParent<PhotonView>();

        /// <summary>Calls the [PunRPC] method of that name on this view's object; on this one process every target is here but "Others".</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Buffered and via-server targets run here at once and keep nothing for later joiners,
            // unlike PUN.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered) { PhotonNetwork.SentRpcs.Add((this, methodName, parameters)); return; }
            if (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) { PhotonNetwork.SentRpcs.Add((this, methodName, parameters)); return; }
            Invoke(methodName, parameters ?? new object[0], new PhotonMessageInfo(PhotonNetwork.LocalPlayer, 0, this));
        }

        /// <summary>Runs the RPC method as if it arrived with this info.</summary>
        public void Invoke(string methodName, object[] parameters, PhotonMessageInfo info)
        {
            foreach (var c in gameObject.GetComponents<MonoBehaviour>())
            {
                foreach (var m in c.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || m.GetCustomAttribute<PunRPC>() == null) continue;
                    var ps = m.GetParameters();
                    var args = new object[ps.Length];
                    int n = 0;
                    for (int i = 0; i < ps.Length; i++)
                    {
                        if (ps[i].ParameterType == typeof(PhotonMessageInfo)) args[i] = info;
                        else if (n < parameters.Length) args[i] = parameters[n++];
                        else args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue : (ps[i].ParameterType.IsValueType ? Activator.CreateInstance(ps[i].ParameterType) : null);
                    }
                    try { m.Invoke(c, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    // Only the first match runs, silently if there is none; PUN calls every
                    // matching component method and logs an error when none exists.
                    return;
                }
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _pv;
        public PhotonView photonView { get { if (_pv == null) _pv = GetComponent<PhotonView>() ?? GetComponentInParent<PhotonView>(); return _pv; } }
    }
    /// <summary>
    /// Empty, so no PUN callback such as OnJoinedRoom is ever called.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun { }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    /// <summary>Prefabs by name, as the game registers them in Photon's pool.</summary>
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new();
        /// <summary>
        /// Only cached names are found and the copy comes back active; PUN's pool loads other names
        /// from Resources and returns the copy inactive.
        /// </summary>
        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation) =>
            ResourceCache.TryGetValue(prefabId, out var p) ? UnityEngine.Object.Instantiate(p, position, rotation) : null;
        public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    }

    public static class PhotonNetwork
    {
        public static readonly LoadBalancingClient NetworkingClient = new LoadBalancingClient();
        public static Player LocalPlayer { get; private set; } = new Player(1, "Player") { IsLocal = true };
        private static readonly List<Player> Players = new() { LocalPlayer };
        public static Player MasterClient { get; private set; } = LocalPlayer;
        public static Player[] PlayerList => Players.ToArray();
        public static Player[] PlayerListOthers => Players.Where(p => p != LocalPlayer).ToArray();
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsConnected => NetworkingClient.State != ClientState.Disconnected && NetworkingClient.State != ClientState.PeerCreated || OfflineMode;
        public static bool IsConnectedAndReady => IsConnected;
        public static bool AutomaticallySyncScene { get; set; }
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static bool IsMasterClient => OfflineMode || MasterClient == LocalPlayer;
        private static bool _offline;
        /// <summary>Offline mode makes an offline room at once, as Photon does.</summary>
        public static bool OfflineMode
        {
            get => _offline;
            // Setting it true enters a room at once; in PUN, offline mode only connects and
            // CreateRoom or JoinRoom makes the room.
            set { _offline = value; if (value) { MasterClient = LocalPlayer; NetworkingClient.State = ClientState.Joined; CurrentRoom = new Room("offline room"); } }
        }

        /// <summary>What this client has raised: (code, content, options), newest last.</summary>
        public static readonly List<(byte code, object content, RaiseEventOptions options, float at)> SentEvents = new();
        /// <summary>RPCs sent to other clients only (nobody else is in this process).</summary>
        public static readonly List<(PhotonView view, string method, object[] args)> SentRpcs = new();
        /// <summary>What this client's views serialized for the others: (view, component, time).</summary>
        public static readonly List<(PhotonView view, Component observed, float at)> SentSerialized = new();

        public static bool RaiseEvent(byte code, object content, RaiseEventOptions options, SendOptions send)
        {
            SentEvents.Add((code, content, options, Time.time));
            if (SentEvents.Count > 2000) SentEvents.RemoveRange(0, 1000);
            // Only ReceiverGroup.All reaches this client's own receivers; PUN also returns false
            // outside a room, which this never does.
            if (options != null && options.Receivers == ReceiverGroup.All)
                NetworkingClient.Deliver(new EventData { Code = code, CustomData = content, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        /// <summary>The stand-in joins (or makes) a room as its master client.</summary>
        public static void JoinRoom(string name, bool master = true)
        {
            // Joins at once with no callback; PUN's JoinRoom only starts the join and reports back
            // through OnJoinedRoom.
            NetworkingClient.State = ClientState.Joined;
            CurrentRoom = new Room(name);
            MasterClient = master ? LocalPlayer : AddPlayer("Host");
        }
        /// <summary>Another person in the room, as the stand-in plays one.</summary>
        public static Player AddPlayer(string nick) { var p = new Player(Players.Max(x => x.ActorNumber) + 1, nick); Players.Add(p); return p; }
        /// <summary>Makes this process the guest (master false) or the host again.</summary>
        public static void SetMaster(bool master)
        {
            if (master) MasterClient = LocalPlayer;
            else MasterClient = Players.FirstOrDefault(p => p != LocalPlayer) ?? AddPlayer("Host");
        }

        public static void Disconnect()
        {
            NetworkingClient.State = ClientState.Disconnected;
            CurrentRoom = null; _offline = false;
            Players.RemoveAll(p => p != LocalPlayer);
            MasterClient = LocalPlayer;
        }

        /// <summary>Builds the prefab named with its InstantiationData set before Awake.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            // Only a DefaultPool's cache is read and being in a room is not checked; PUN asks any
            // pool and refuses outside a room.
            var pool = PrefabPool as DefaultPool;
            if (pool == null || !pool.ResourceCache.TryGetValue(prefabName, out var prefab))
            {
                Debug.LogError($"PhotonNetwork.Instantiate: no prefab named {prefabName}");
                return null;
            }
            return GameObject.InstantiateWith(prefab, position, rotation, go =>
            {
                foreach (var v in go.GetComponentsInChildren<PhotonView>(true))
                {
                    v.InstantiationData = data;
                    v.ViewID = NextViewId();
                    v.OwnerActorNr = LocalPlayer.ActorNumber;
                    v.ControllerActorNr = LocalPlayer.ActorNumber;
                }
            });
        }
        private static int _viewIds = 2001;
        private static int NextViewId() => _viewIds++;

        /// <summary>
        /// Destroys locally with no ownership check or message; PUN removes networked objects on
        /// every client and refuses ones this client may not destroy.
        /// </summary>
        public static void Destroy(GameObject go) { if (go != null) UnityEngine.Object.Destroy(go); }
        public static void Destroy(PhotonView pv) { if (pv != null) UnityEngine.Object.Destroy(pv.gameObject); }
        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callers = null) { }
        public static bool CreateRoom(string name) { JoinRoom(name); return true; }
        public static bool ConnectUsingSettings() { NetworkingClient.State = ClientState.ConnectedToMasterServer; return true; }
    }
}
