// Stand-in for UnityEngine.Networking, the UNet HLAPI as modified by the game, run as an in-process host (Airmen build without Unity).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine.Networking.NetworkSystem;
using UnityEngine.SceneManagement;

// The game imports these two namespaces but uses none of their types; a namespace needs a type to exist in the assembly.
namespace UnityEngine.Networking.Match { static class NamespaceAnchor { } }
namespace UnityEngine.Networking.Types { static class NamespaceAnchor { } }

namespace UnityEngine.Networking
{
    [AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { public int channel; }
    [AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }
    [AttributeUsage(AttributeTargets.Class)] public class NetworkSettingsAttribute : Attribute { public int channel; public float sendInterval = 0.1f; }

    public delegate void NetworkMessageDelegate(NetworkMessage netMsg);

    public class MsgType
    {
        public const short Connect = 32, Disconnect = 33, Error = 34, Ready = 35, NotReady = 36, AddPlayer = 37, Scene = 39;
        public const short LobbyReadyToBegin = 43, LobbyAddPlayerFailed = 45;
    }

    public static class LogFilter
    {
        public static int currentLogLevel = 2;
        public static bool logWarn => currentLogLevel <= 2;
    }

    // The stand-in has no sockets: there is no transport layer to shut down.
    public static class NetworkTransport { public static void Shutdown() { } }

    public class ConnectionConfig { }

    [Serializable]
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint m_Value;
        public NetworkInstanceId(uint value) { m_Value = value; }
        public uint Value => m_Value;
        public bool IsEmpty() => m_Value == 0;
        public static NetworkInstanceId Invalid = new NetworkInstanceId(uint.MaxValue);
        internal static NetworkInstanceId Zero = new NetworkInstanceId(0);
        public static bool operator ==(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value == b.m_Value;
        public static bool operator !=(NetworkInstanceId a, NetworkInstanceId b) => a.m_Value != b.m_Value;
        public bool Equals(NetworkInstanceId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && o.m_Value == m_Value;
        public override int GetHashCode() => (int)m_Value;
        public override string ToString() => m_Value.ToString();
    }

    public class PlayerController
    {
        public short playerControllerId = -1;
        public NetworkIdentity unetView;
        public GameObject gameObject;
        internal PlayerController() { }
        internal PlayerController(GameObject go, short id) { gameObject = go; playerControllerId = id; unetView = go.GetComponent<NetworkIdentity>(); }
        public bool IsValid => playerControllerId != -1;
    }

    public class NetworkMessage
    {
        public short msgType;
        public NetworkConnection conn;
        public NetworkReader reader;
        public TMsg ReadMessage<TMsg>() where TMsg : MessageBase, new() { var m = new TMsg(); m.Deserialize(reader); return m; }
    }

    // One end of a connection. Server ends sit in NetworkServer.connections; the client end belongs to a NetworkClient.
    // Both ends of a pair live in this process: Send serializes the message and runs the other end's handler.
    public class NetworkConnection
    {
        public int connectionId;
        public string address;
        public bool isReady;
        public bool isConnected;
        public List<PlayerController> playerControllers { get; internal set; } = new List<PlayerController>();
        internal NetworkConnection peer;
        internal bool serverSide, wasConnected;
        internal NetworkClient client;
        internal Dictionary<short, NetworkMessageDelegate> handlers;

        public virtual bool Send(short msgType, MessageBase msg)
        {
            if (!isConnected || peer == null) return false;
            var w = new NetworkWriter();
            msg.Serialize(w);
            peer.Invoke(msgType, w.ToArray());
            return true;
        }

        // Runs this end's handler; like the network loop, a handler's exception is logged, not passed to the sender.
        internal void Invoke(short msgType, byte[] data = null)
        {
            if (handlers == null || !handlers.TryGetValue(msgType, out var h) || h == null)
            {
                if (LogFilter.logWarn && msgType > MsgType.Disconnect) Debug.LogWarning("Unknown message ID " + msgType + " connId:" + connectionId);
                return;
            }
            try { h(new NetworkMessage { msgType = msgType, conn = this, reader = new NetworkReader(data ?? new byte[0]) }); }
            catch (Exception e) { Debug.LogException(e); }
        }

        public virtual void Disconnect()
        {
            if (serverSide) NetworkServer.Drop(this, true, true);
            else NetworkServer.Drop(peer, client == null, false);
            isConnected = false;
        }

        internal PlayerController GetPlayerController(short id) =>
            id >= 0 && id < playerControllers.Count && playerControllers[id].IsValid ? playerControllers[id] : null;

        internal void SetPlayerController(PlayerController pc)
        {
            while (pc.playerControllerId >= playerControllers.Count) playerControllers.Add(new PlayerController());
            playerControllers[pc.playerControllerId] = pc;
        }

        public override string ToString() => $"connectionId: {connectionId} address: {address} isReady: {isReady}";
    }

    public class NetworkClient
    {
        static readonly List<NetworkClient> s_Clients = new List<NetworkClient>();
        public static bool active { get; internal set; }
        internal string serverIp = "";
        internal int serverPort;

        public NetworkClient() { s_Clients.Add(this); active = true; }

        public Dictionary<short, NetworkMessageDelegate> handlers { get; } = new Dictionary<short, NetworkMessageDelegate>();
        public NetworkConnection connection { get; internal set; }
        public bool isConnected => connection != null && connection.isConnected;

        public void RegisterHandler(short msgType, NetworkMessageDelegate handler) => handlers[msgType] = handler;
        public void UnregisterHandler(short msgType) => handlers.Remove(msgType);
        public bool Send(short msgType, MessageBase msg) => connection != null && connection.Send(msgType, msg);

        // Only a host in this process can answer; any other address is refused (the connection never opens).
        // The first client is the host's own; later ones stand for remote players (the host calls this for them).
        public void Connect(string serverIp, int serverPort)
        {
            this.serverIp = serverIp; this.serverPort = serverPort;
            bool here = serverIp == "localhost" || serverIp == "::1" || (serverIp ?? "").StartsWith("127.");
            if (here && NetworkServer.active && NetworkServer.listenPort == serverPort)
                NetworkServer.ConnectLocal(this);
            else
                connection = new NetworkConnection { address = serverIp, handlers = handlers, client = this, connectionId = -1 };
        }

        public void Disconnect() { if (connection != null && connection.isConnected) connection.Disconnect(); }

        internal void Shutdown()
        {
            Disconnect();
            s_Clients.Remove(this);
            active = s_Clients.Count > 0;
        }

        internal static void ResetAll() { s_Clients.Clear(); active = false; }

        public static void ShutdownAll()
        {
            foreach (var c in s_Clients.ToArray()) c.Shutdown();
            active = false;
        }
    }

    public static class NetworkServer
    {
        static readonly List<NetworkConnection> s_Connections = new List<NetworkConnection>();
        static readonly Dictionary<short, NetworkMessageDelegate> s_Handlers = new Dictionary<short, NetworkMessageDelegate>();
        static uint s_NextNetId;

        public static bool active { get; private set; }
        internal static bool localClientActive { get; private set; }
        internal static int listenPort { get; private set; }
        static int s_MaxConnections = 4;
        // A copy each time: callers may disconnect while they walk it. Indexed by connectionId, with nulls for closed ones.
        public static ReadOnlyCollection<NetworkConnection> connections => new ReadOnlyCollection<NetworkConnection>(s_Connections.ToArray());
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects { get; } = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        internal static NetworkConnection localConnection => s_Connections.Count > 0 ? s_Connections[0] : null;

        public static bool Configure(ConnectionConfig config, int maxConnections) { s_MaxConnections = maxConnections; return true; }

        internal static bool Listen(int serverPort)
        {
            if (active) return false;
            active = true; listenPort = serverPort;
            s_Connections.Clear(); s_Connections.Add(null); // id 0 is the local client's
            return true;
        }

        // Clients still connected lose their host; the objects stay where they are, unspawned.
        internal static void Shutdown()
        {
            if (!active) return;
            active = false; localClientActive = false;
            var conns = s_Connections.ToArray();
            s_Connections.Clear();
            s_Handlers.Clear();
            foreach (var id in objects.Values.ToArray()) if (id != null) id.Unspawn();
            objects.Clear();
            foreach (var c in conns) Drop(c, false, true); // last: a client may become the new host right here
        }

        // The host's client stopping takes the objects spawned at run time with it; scene objects stay, switched off until
        // spawned again (UNet's ClientScene.DestroyAllClientObjects).
        internal static void DestroyRuntimeObjects()
        {
            foreach (var id in objects.Values.ToArray()) if (id != null) { if (id.sceneObject) id.gameObject.SetActive(false); else Destroy(id.gameObject); }
        }

        public static void RegisterHandler(short msgType, NetworkMessageDelegate handler) => s_Handlers[msgType] = handler;

        // For EngineHost.Reset: forget every connection, client, object and handler without callbacks.
        internal static void ResetAll()
        {
            active = localClientActive = false; s_NextNetId = 0; s_MaxConnections = 4;
            s_Connections.Clear(); s_Handlers.Clear(); objects.Clear();
            NetworkClient.ResetAll();
            NetworkManager.ResetStatics();
        }

        internal static bool SendToAll(short msgType, MessageBase msg)
        {
            bool ok = true;
            foreach (var c in s_Connections.ToArray()) if (c != null) ok &= c.Send(msgType, msg);
            return ok;
        }

        internal static NetworkConnection ConnectLocal(NetworkClient client)
        {
            if (localClientActive) return Pair(client, "::ffff:127.0.0." + (s_Connections.Count + 1), s_Connections.Count);
            localClientActive = true;
            foreach (var id in objects.Values.ToArray()) if (id != null) id.StartOnLocalClient(); // the host's client has every object
            return Pair(client, "localClient", 0);
        }

        static NetworkConnection Pair(NetworkClient client, string address, int id)
        {
            var sc = new NetworkConnection { connectionId = id, address = address, serverSide = true, handlers = s_Handlers, isConnected = true, wasConnected = true };
            var cc = new NetworkConnection { connectionId = id, address = "localServer", client = client, handlers = client.handlers, isConnected = true, wasConnected = true, peer = sc };
            if (client.connection != null) cc.playerControllers = client.connection.playerControllers;
            sc.playerControllers = cc.playerControllers;
            sc.peer = cc;
            client.connection = cc;
            if (id < s_Connections.Count) s_Connections[id] = sc; else s_Connections.Add(sc);
            sc.Invoke(MsgType.Connect);
            return cc;
        }

        internal static void Drop(NetworkConnection sc, bool notifyServer, bool notifyClient)
        {
            if (sc == null || !sc.isConnected) return;
            var cc = sc.peer;
            sc.isConnected = cc.isConnected = false;
            sc.isReady = cc.isReady = false;
            if (sc.connectionId < s_Connections.Count && s_Connections[sc.connectionId] == sc)
            {
                s_Connections[sc.connectionId] = null;
                if (sc.connectionId == 0) localClientActive = false;
            }
            if (notifyServer) sc.Invoke(MsgType.Disconnect);
            foreach (var id in objects.Values.ToArray()) if (id != null) id.RemoveObserver(sc);
            if (notifyClient) cc.Invoke(MsgType.Disconnect);
        }

        internal static NetworkIdentity IdentityOf(GameObject go)
        {
            if (go == null) return null;
            var id = go.GetComponent<NetworkIdentity>();
            return id != null ? id : go.AddComponent<NetworkIdentity>();
        }

        public static void Spawn(GameObject obj)
        {
            if (!active) { Debug.LogError("SpawnObject for " + (obj ? obj.name : "null") + ", NetworkServer is not active. Cannot spawn objects without an active server."); return; }
            var id = IdentityOf(obj);
            if (id != null) SpawnIdentity(id, false);
        }

        internal static bool IsSpawned(NetworkIdentity id) => objects.TryGetValue(id.netId, out var o) && ReferenceEquals(o, id);

        internal static void SpawnIdentity(NetworkIdentity id, bool sceneObject)
        {
            if (IsSpawned(id)) return;
            id.netId = new NetworkInstanceId(++s_NextNetId);
            objects[id.netId] = id;
            id.StartOnServer(sceneObject, localClientActive);
        }

        // Scene objects with a NetworkIdentity are spawned once their scene is up.
        internal static void SpawnObjects()
        {
            // Networked scene objects wait inactive until the server spawns them (UNet's SpawnObjects activates them).
            foreach (var id in Object.FindObjectsOfType<NetworkIdentity>(true)) if (!id.gameObject.activeSelf && !IsSpawned(id)) id.gameObject.SetActive(true);
            foreach (var nb in Object.FindObjectsOfType<NetworkBehaviour>()) IdentityOf(nb.gameObject);
            foreach (var id in Object.FindObjectsOfType<NetworkIdentity>()) if (!IsSpawned(id)) SpawnIdentity(id, true);
        }

        internal static void Destroy(GameObject obj)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id != null) id.Unspawn();
            if (obj) Object.Destroy(obj);
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId, out var id) && id != null ? id.gameObject : null;

        public static bool AddPlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var id = IdentityOf(player);
            if (conn == null || id == null) return false;
            var old = conn.GetPlayerController(playerControllerId);
            if (old != null && old.gameObject != null) { Debug.LogError("AddPlayer: playerControllerId of " + playerControllerId + " already in use."); return false; }
            conn.SetPlayerController(new PlayerController(player, playerControllerId));
            id.connectionToClient = conn;
            id.playerControllerId = playerControllerId;
            SetClientReady(conn);
            SpawnIdentity(id, false);
            if (conn == localConnection) id.SetLocalPlayer(true);
            return true;
        }

        public static bool ReplacePlayerForConnection(NetworkConnection conn, GameObject player, short playerControllerId)
        {
            var id = IdentityOf(player);
            if (conn == null || id == null) return false;
            var old = conn.GetPlayerController(playerControllerId);
            // the host's own old player (the lobby player the lobby manager keeps) stays its local player
            if (old?.unetView != null && old.unetView != id) { if (conn != localConnection) old.unetView.SetLocalPlayer(false); old.unetView.clientAuthorityOwner = null; }
            conn.SetPlayerController(new PlayerController(player, playerControllerId));
            id.connectionToClient = conn;
            id.playerControllerId = playerControllerId;
            if (active) SpawnIdentity(id, false);
            if (conn == localConnection) id.SetLocalPlayer(true);
            return true;
        }

        // The connection's players and the objects it has authority over go with it.
        internal static void DestroyPlayersForConnection(NetworkConnection conn)
        {
            if (conn == null) return;
            foreach (var id in objects.Values.ToArray())
                if (id != null && id.clientAuthorityOwner == conn) Destroy(id.gameObject);
            foreach (var pc in conn.playerControllers.ToArray())
                if (pc.gameObject != null) Destroy(pc.gameObject);
            conn.playerControllers.Clear();
        }

        internal static void SetClientReady(NetworkConnection conn)
        {
            if (conn == null || conn.isReady) return;
            conn.isReady = true;
            foreach (var id in objects.Values.ToArray())
                if (id != null && id.CheckObserver(conn)) id.AddObserver(conn);
        }

        internal static void SetAllClientsNotReady()
        {
            foreach (var c in s_Connections) if (c != null) { c.isReady = false; if (c.peer != null) c.peer.isReady = false; }
        }
    }

    public static class ClientScene
    {
        static readonly Dictionary<NetworkInstanceId, NetworkIdentity> s_None = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        // One copy of every object in this process: the local client sees the server's objects.
        public static Dictionary<NetworkInstanceId, NetworkIdentity> objects => NetworkServer.localClientActive ? NetworkServer.objects : s_None;
        public static GameObject FindLocalObject(NetworkInstanceId netId) => objects.TryGetValue(netId, out var id) && id != null ? id.gameObject : null;

        public static bool Ready(NetworkConnection conn)
        {
            if (conn == null || !conn.isConnected) return false;
            conn.isReady = true;
            return conn.Send(MsgType.Ready, new EmptyMessage());
        }

        public static bool AddPlayer(NetworkConnection readyConn, short playerControllerId) =>
            readyConn != null && readyConn.Send(MsgType.AddPlayer, new IntegerMessage(playerControllerId));
    }

    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] bool m_LocalPlayerAuthority;
        bool m_IsServer, m_IsClient, m_IsLocalPlayer, m_HasAuthority;
        List<NetworkConnection> m_Observers;
        internal bool sceneObject;

        public bool localPlayerAuthority { get => m_LocalPlayerAuthority; set => m_LocalPlayerAuthority = value; }
        public NetworkInstanceId netId { get; internal set; }
        public bool isServer => m_IsServer && NetworkServer.active;
        public bool isClient => m_IsClient;
        public bool isLocalPlayer => m_IsLocalPlayer;
        public bool hasAuthority => m_HasAuthority;
        internal short playerControllerId { get; set; } = -1;
        public NetworkConnection connectionToClient { get; internal set; }
        public NetworkConnection clientAuthorityOwner { get; internal set; }
        public ReadOnlyCollection<NetworkConnection> observers => m_Observers == null ? null : new ReadOnlyCollection<NetworkConnection>(m_Observers);

        NetworkBehaviour[] Behaviours => GetComponents<NetworkBehaviour>();

        // A clone made by Instantiate starts unspawned even though the fields were copied.
        void Awake() { if (!NetworkServer.IsSpawned(this)) ResetState(); }

        void OnDestroy() { if (NetworkServer.IsSpawned(this)) NetworkServer.objects.Remove(netId); }

        void ResetState()
        {
            netId = NetworkInstanceId.Zero;
            m_IsServer = m_IsClient = m_IsLocalPlayer = m_HasAuthority = false;
            m_Observers = null; sceneObject = false;
            connectionToClient = clientAuthorityOwner = null;
            playerControllerId = -1;
        }

        internal void Unspawn()
        {
            if (NetworkServer.IsSpawned(this)) NetworkServer.objects.Remove(netId);
            var keepId = netId; var scene = sceneObject;
            ResetState();
            netId = keepId; sceneObject = scene;
        }

        internal void StartOnServer(bool scene, bool localClient)
        {
            sceneObject = scene;
            m_IsServer = true;
            m_Observers = new List<NetworkConnection>();
            m_HasAuthority = !m_LocalPlayerAuthority;
            if (localClient)
            {
                m_IsClient = true;
                foreach (var b in Behaviours) Call(() => b.PreStartClient());
            }
            if (m_HasAuthority) foreach (var b in Behaviours) Call(() => b.OnStartAuthority());
            RebuildObservers(true);
        }

        internal void StartOnLocalClient()
        {
            if (m_IsClient || !m_IsServer) return;
            m_IsClient = true;
            foreach (var b in Behaviours) Call(() => b.PreStartClient());
        }

        // On the host an object that stops being the local player keeps its authority.
        internal void SetLocalPlayer(bool on)
        {
            m_IsLocalPlayer = on;
            if (on && m_LocalPlayerAuthority) ForceAuthority(true);
        }

        void ForceAuthority(bool on)
        {
            if (m_HasAuthority == on) return;
            m_HasAuthority = on;
            foreach (var b in Behaviours) Call(on ? () => b.OnStartAuthority() : () => b.OnStopAuthority());
        }

        static void Call(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        public bool AssignClientAuthority(NetworkConnection conn)
        {
            if (!isServer) { Debug.LogError("AssignClientAuthority can only be call on the server for spawned objects."); return false; }
            if (!localPlayerAuthority) { Debug.LogError("AssignClientAuthority can only be used for NetworkIdentity component with LocalPlayerAuthority set."); return false; }
            if (clientAuthorityOwner != null && conn != clientAuthorityOwner) { Debug.LogError("AssignClientAuthority for " + gameObject.name + " already has an owner. Use RemoveClientAuthority() first."); return false; }
            if (conn == null) { Debug.LogError("AssignClientAuthority for " + gameObject.name + " owner cannot be null. Use RemoveClientAuthority() instead."); return false; }
            clientAuthorityOwner = conn;
            ForceAuthority(conn == NetworkServer.localConnection);
            return true;
        }

        public bool RemoveClientAuthority(NetworkConnection conn)
        {
            if (!isServer) { Debug.LogError("RemoveClientAuthority can only be call on the server for spawned objects."); return false; }
            if (clientAuthorityOwner == null || conn != clientAuthorityOwner) { Debug.LogError("RemoveClientAuthority for " + gameObject.name + " has different owner."); return false; }
            clientAuthorityOwner = null;
            ForceAuthority(true);
            return true;
        }

        public void AddObserver(NetworkConnection conn)
        {
            if (m_Observers == null) { Debug.LogError("AddObserver for " + gameObject.name + " observer list is null"); return; }
            if (m_Observers.Contains(conn ?? throw new NullReferenceException("AddObserver: connection is null"))) return;
            m_Observers.Add(conn);
        }

        public void RemoveObserver(NetworkConnection conn) => m_Observers?.Remove(conn);

        internal bool CheckObserver(NetworkConnection conn)
        {
            foreach (var b in Behaviours)
            {
                try { if (!b.OnCheckObserver(conn)) return false; }
                catch (Exception e) { Debug.LogException(e); }
            }
            return true;
        }

        public void RebuildObservers(bool initialize)
        {
            if (m_Observers == null) return;
            var newObservers = new HashSet<NetworkConnection>();
            bool result = false;
            foreach (var b in Behaviours)
            {
                try { result |= b.OnRebuildObservers(newObservers, initialize); }
                catch (Exception e) { Debug.LogException(e); }
            }
            if (!result)
            {
                if (initialize)
                    foreach (var c in NetworkServer.connections)
                        if (c != null && c.isReady && CheckObserver(c)) AddObserver(c);
                return;
            }
            m_Observers = newObservers.Where(c => c != null && c.isReady).ToList();
        }
    }

    [RequireComponent(typeof(NetworkIdentity))]
    public class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity m_MyView;
        NetworkIdentity myView
        {
            get
            {
                if (m_MyView == null || m_MyView.gameObject != gameObject) m_MyView = GetComponent<NetworkIdentity>();
                return m_MyView;
            }
        }

        public bool isServer { get { var v = myView; return v != null && v.isServer; } }
        public bool isClient { get { var v = myView; return v != null && v.isClient; } }
        public bool isLocalPlayer { get { var v = myView; return v != null && v.isLocalPlayer; } }
        public bool hasAuthority { get { var v = myView; return v != null && v.hasAuthority; } }
        public NetworkInstanceId netId { get { var v = myView; return v != null ? v.netId : NetworkInstanceId.Zero; } }
        public NetworkConnection connectionToClient { get { var v = myView; return v != null ? v.connectionToClient : null; } }

        protected uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) => syncVarDirtyBits |= dirtyBit;

        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
        public virtual void PreStartClient() { }
        public virtual void OnStartAuthority() { }
        public virtual void OnStopAuthority() { }
        public virtual bool OnRebuildObservers(HashSet<NetworkConnection> observers, bool initialize) => false;
        public virtual bool OnCheckObserver(NetworkConnection conn) => true;
    }

    public class NetworkMigrationManager : MonoBehaviour
    {
        // In-process: this client's process opens the server and becomes the host of the objects it already has.
        public bool BecomeNewHost(int port)
        {
            var m = NetworkManager.singleton;
            if (m == null || m.client == null || NetworkServer.active || !NetworkServer.Listen(port)) return false;
            m.networkPort = port;
            m.RegisterServerMessages();
            m.isNetworkActive = true;
            var players = m.client.connection?.playerControllers.ToArray() ?? new PlayerController[0];
            NetworkServer.ConnectLocal(m.client);
            NetworkServer.SetClientReady(NetworkServer.localConnection);
            m.client.connection.isReady = true;
            foreach (var id in Object.FindObjectsOfType<NetworkIdentity>()) { id.Unspawn(); NetworkServer.SpawnIdentity(id, id.sceneObject); }
            foreach (var pc in players)
                if (pc.IsValid && pc.gameObject != null) NetworkServer.ReplacePlayerForConnection(NetworkServer.localConnection, pc.gameObject, pc.playerControllerId);
            m.OnStartClient(m.client);
            return true;
        }
    }
}

namespace UnityEngine.Networking.NetworkSystem
{
    public class EmptyMessage : MessageBase { }
    class StringMessage : MessageBase { public string value; public StringMessage() { } public StringMessage(string v) { value = v; } }
    class IntegerMessage : MessageBase { public int value; public IntegerMessage() { } public IntegerMessage(int v) { value = v; } }
    class LobbyReadyToBeginMessage : MessageBase { public byte slotId; public bool readyState; }
}
