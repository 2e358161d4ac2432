// Stand-in for UnityEngine.Networking's NetworkManager/NetworkLobbyManager and message serialization, in-process (Airmen build without Unity).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine.Networking.NetworkSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine.Networking
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        internal static string networkSceneName = "";
        static string s_LoadingScene;

        public bool dontDestroyOnLoad = true;
        public string networkAddress = "localhost";
        public int networkPort = 7777;
        public int maxConnections = 4;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public ConnectionConfig connectionConfig { get; } = new ConnectionConfig();
        public NetworkClient client;
        public bool isNetworkActive;
        NetworkMigrationManager m_Migration;

        public NetworkMigrationManager migrationManager
        {
            get
            {
                if (m_Migration == null) m_Migration = GetComponent<NetworkMigrationManager>();
                if (m_Migration == null) m_Migration = gameObject.AddComponent<NetworkMigrationManager>();
                return m_Migration;
            }
        }

        public int numPlayers => NetworkServer.connections.Where(c => c != null).Sum(c => c.playerControllers.Count(p => p.IsValid));
        public bool IsClientConnected() => client != null && client.isConnected;
        internal virtual string startScene => null;
        static string ActiveScene => SceneManager.GetActiveScene().name;

        void Awake()
        {
            if (singleton == this) return;
            if (dontDestroyOnLoad)
            {
                if (singleton != null) { Debug.Log("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will not be used."); Destroy(gameObject); return; }
                singleton = this;
                DontDestroyOnLoad(gameObject);
            }
            else singleton = this;
        }

        public static void Shutdown() { singleton = null; }

        public bool StartServer() => StartServerCore();

        public NetworkClient StartHost()
        {
            if (!StartServerCore()) return null;
            client = new NetworkClient();
            RegisterClientMessages(client);
            NetworkServer.ConnectLocal(client);
            OnStartClient(client);
            if (client.isConnected) client.connection.Invoke(MsgType.Connect);
            return client;
        }

        public NetworkClient StartClient()
        {
            client = new NetworkClient();
            RegisterClientMessages(client);
            isNetworkActive = true;
            client.Connect(networkAddress, networkPort);
            OnStartClient(client);
            if (client.isConnected) client.connection.Invoke(MsgType.Connect);
            else StartCoroutine(Refused(client));
            return client;
        }

        // Nothing answers at that address: UNet gives up after MaxConnectionAttempt (10) x ConnectTimeout (2 s) and disconnects.
        IEnumerator Refused(NetworkClient c)
        {
            yield return new WaitForSeconds(20f);
            if (c == client && !c.isConnected)
            {
                Debug.Log("Client disconnected: no server at " + c.serverIp + ":" + c.serverPort + " (connection refused)");
                c.connection.Invoke(MsgType.Disconnect);
            }
        }

        bool StartServerCore()
        {
            if (!NetworkServer.Listen(networkPort)) { Debug.LogError("StartServer listen failed."); return false; }
            NetworkServer.Configure(connectionConfig, maxConnections);
            RegisterServerMessages();
            isNetworkActive = true;
            OnStartServer();
            var scene = startScene;
            if (!string.IsNullOrEmpty(scene) && scene != ActiveScene) ServerChangeScene(scene);
            else NetworkServer.SpawnObjects();
            return true;
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        internal void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            isNetworkActive = false;
            networkSceneName = "";
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (client == null) return;
            OnStopClient();
            var c = client;
            client = null;
            if (c.isConnected && c.connection.peer == NetworkServer.localConnection) NetworkServer.DestroyRuntimeObjects();
            c.Shutdown();
            isNetworkActive = NetworkServer.active;
        }

        internal void RegisterServerMessages()
        {
            NetworkServer.RegisterHandler(MsgType.Connect, m => OnServerConnect(m.conn));
            NetworkServer.RegisterHandler(MsgType.Disconnect, m => OnServerDisconnect(m.conn));
            NetworkServer.RegisterHandler(MsgType.Ready, m => OnServerReady(m.conn));
            NetworkServer.RegisterHandler(MsgType.AddPlayer, m => OnServerAddPlayer(m.conn, (short)m.ReadMessage<IntegerMessage>().value));
        }

        void RegisterClientMessages(NetworkClient c)
        {
            c.RegisterHandler(MsgType.Connect, m => OnClientConnect(m.conn));
            // A client that loses the host it was connected to may take over (modified HLAPI: TryRehost).
            c.RegisterHandler(MsgType.Disconnect, m => { if (m.conn.wasConnected && !NetworkServer.active) TryRehost(); else OnClientDisconnect(m.conn); });
            c.RegisterHandler(MsgType.Scene, m => { }); // the host loads scenes itself (ServerChangeScene)
        }

        public void ServerChangeScene(string newSceneName)
        {
            if (string.IsNullOrEmpty(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
            NetworkServer.SetAllClientsNotReady();
            networkSceneName = newSceneName;
            s_LoadingScene = newSceneName;
            NetworkServer.SendToAll(MsgType.Scene, new StringMessage(newSceneName));
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.LoadScene(newSceneName);
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (s_LoadingScene == null || scene.name != s_LoadingScene) return;
            s_LoadingScene = null;
            if (singleton != null) singleton.FinishLoadScene();
        }

        void FinishLoadScene()
        {
            if (NetworkServer.active)
            {
                NetworkServer.SpawnObjects();
                OnServerSceneChanged(networkSceneName);
            }
            if (IsClientConnected()) OnClientSceneChanged(client.connection);
            foreach (var c in NetworkServer.connections)
                if (c != null && c.connectionId != 0 && c.peer != null && !c.isReady) ClientScene.Ready(c.peer);
        }

        public virtual void OnServerConnect(NetworkConnection conn) { }
        public virtual void OnServerDisconnect(NetworkConnection conn) => NetworkServer.DestroyPlayersForConnection(conn);
        public virtual void OnServerReady(NetworkConnection conn) => NetworkServer.SetClientReady(conn);
        public virtual void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
        {
            if (playerPrefab == null) { Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object."); return; }
            var start = GetStartPosition();
            NetworkServer.AddPlayerForConnection(conn, start != null ? Instantiate(playerPrefab, start.position, start.rotation) : Instantiate(playerPrefab, Vector3.zero, Quaternion.identity), playerControllerId);
        }
        // The scene's NetworkStartPositions, where OnServerAddPlayer puts a player (the first one; the origin when there is none).
        static readonly List<Transform> s_StartPositions = new List<Transform>();
        internal static void RegisterStartPosition(Transform start) => s_StartPositions.Add(start);
        internal static void UnRegisterStartPosition(Transform start) => s_StartPositions.Remove(start);
        public Transform GetStartPosition() => s_StartPositions.FirstOrDefault(t => t != null);
        public virtual void OnServerSceneChanged(string sceneName) { }
        public virtual void OnClientConnect(NetworkConnection conn)
        {
            if (s_LoadingScene != null) return;
            ClientScene.Ready(conn);
            ClientScene.AddPlayer(conn, 0);
        }
        public virtual void OnClientDisconnect(NetworkConnection conn) => StopClient();
        public virtual void OnClientSceneChanged(NetworkConnection conn)
        {
            ClientScene.Ready(conn);
            if (!conn.playerControllers.Any(p => p.IsValid && p.gameObject != null)) ClientScene.AddPlayer(conn, 0);
        }
        public virtual void OnStartServer() { }
        public virtual void OnStartClient(NetworkClient client) { }
        public virtual void OnStopServer() { }
        public virtual void OnStopClient() { }
        public virtual void OnStopHost() { }
        public virtual void TryRehost() { }
        public virtual void OnMissingNetworkObject(NetworkInstanceId netId) { }

        internal static void ResetStatics() { singleton = null; networkSceneName = ""; s_LoadingScene = null; }
    }

    // A spot in the scene where the NetworkManager spawns a player.
    public class NetworkStartPosition : MonoBehaviour
    {
        void Awake() => NetworkManager.RegisterStartPosition(transform);
        void OnDestroy() => NetworkManager.UnRegisterStartPosition(transform);
    }

    public class NetworkLobbyManager : NetworkManager
    {
        public string lobbyScene = "";
        public string playScene = "";
        public NetworkLobbyPlayer lobbyPlayerPrefab;
        public GameObject gamePlayerPrefab;
        public int maxPlayers = 4;
        public int maxPlayersPerConnection = 1;
        public int minPlayers = 1;
        public NetworkLobbyPlayer[] lobbySlots = new NetworkLobbyPlayer[0];

        internal override string startScene => lobbyScene;
        static string ActiveScene => SceneManager.GetActiveScene().name;
        void SizeSlots() { if (lobbySlots.Length != maxPlayers) Array.Resize(ref lobbySlots, maxPlayers); }

        public override void OnStartServer()
        {
            SizeSlots();
            NetworkServer.RegisterHandler(MsgType.LobbyReadyToBegin, OnServerReadyToBeginMessage);
            OnLobbyStartServer();
        }

        public override void OnStartClient(NetworkClient lobbyClient)
        {
            SizeSlots();
            lobbyClient.RegisterHandler(MsgType.LobbyAddPlayerFailed, m => Debug.Log("NetworkLobbyManager Add Player failed."));
            OnLobbyStartClient(lobbyClient);
        }

        public override void OnStopHost() => OnLobbyStopHost();

        public override void OnServerAddPlayer(NetworkConnection conn, short playerControllerId)
        {
            if (ActiveScene != lobbyScene) return;
            if (conn.playerControllers.Count(p => p.IsValid) >= maxPlayersPerConnection || !lobbySlots.Any(s => s == null))
            {
                if (LogFilter.logWarn) Debug.LogWarning("NetworkLobbyManager no space for more players");
                conn.Send(MsgType.LobbyAddPlayerFailed, new EmptyMessage());
                return;
            }
            byte slot = (byte)Array.FindIndex(lobbySlots, s => s == null);
            var go = OnLobbyServerCreateLobbyPlayer(conn, playerControllerId);
            if (go == null) go = Instantiate(lobbyPlayerPrefab.gameObject, Vector3.zero, Quaternion.identity);
            var nlp = go.GetComponent<NetworkLobbyPlayer>();
            nlp.slot = slot;
            lobbySlots[slot] = nlp;
            NetworkServer.AddPlayerForConnection(conn, go, playerControllerId);
        }

        public override void OnServerDisconnect(NetworkConnection conn)
        {
            base.OnServerDisconnect(conn);
            for (int i = 0; i < lobbySlots.Length; i++)
            {
                var p = lobbySlots[i];
                if (p != null && p.connectionToClient == conn) { lobbySlots[i] = null; NetworkServer.Destroy(p.gameObject); }
            }
        }

        // A client that is ready in the play scene trades its lobby player for a game player.
        public override void OnServerReady(NetworkConnection conn)
        {
            if (!string.IsNullOrEmpty(lobbyScene) && ActiveScene != lobbyScene)
                foreach (var pc in conn.playerControllers.ToArray())
                    if (pc.IsValid && pc.gameObject != null && pc.gameObject.GetComponent<NetworkLobbyPlayer>() != null)
                        SceneLoadedForPlayer(conn, pc.gameObject, pc.playerControllerId);
            base.OnServerReady(conn);
        }

        void SceneLoadedForPlayer(NetworkConnection conn, GameObject lobbyPlayer, short playerControllerId)
        {
            if (gamePlayerPrefab == null) { Debug.LogError("NetworkLobbyManager no GamePlayer prefab is registered."); return; }
            var gamePlayer = Instantiate(gamePlayerPrefab, Vector3.zero, Quaternion.identity);
            if (!OnLobbyServerSceneLoadedForPlayer(lobbyPlayer, gamePlayer)) return;
            NetworkServer.ReplacePlayerForConnection(conn, gamePlayer, playerControllerId);
        }

        public override void OnServerSceneChanged(string sceneName)
        {
            if (sceneName == lobbyScene) foreach (var p in lobbySlots) if (p != null) p.readyToBegin = false;
            OnLobbyServerSceneChanged(sceneName);
        }

        public override void OnClientConnect(NetworkConnection conn)
        {
            if (ActiveScene == lobbyScene) OnLobbyClientEnter();
            base.OnClientConnect(conn);
        }

        public override void OnClientDisconnect(NetworkConnection conn)
        {
            OnLobbyClientDisconnect(conn);
            base.OnClientDisconnect(conn);
        }

        public override void OnClientSceneChanged(NetworkConnection conn)
        {
            if (ActiveScene == lobbyScene && IsClientConnected()) OnLobbyClientEnter();
            base.OnClientSceneChanged(conn);
            OnLobbyClientSceneChanged(conn);
        }

        void OnServerReadyToBeginMessage(NetworkMessage netMsg)
        {
            var msg = netMsg.ReadMessage<LobbyReadyToBeginMessage>();
            var p = msg.slotId < lobbySlots.Length ? lobbySlots[msg.slotId] : null;
            if (p == null || p.connectionToClient != netMsg.conn) { Debug.LogError("NetworkLobbyManager OnServerReadyToBeginMessage invalid slot " + msg.slotId); return; }
            p.readyToBegin = msg.readyState;
            CheckReadyToBegin();
        }

        internal void CheckReadyToBegin()
        {
            if (ActiveScene != lobbyScene) return;
            var players = lobbySlots.Where(p => p != null).ToList();
            if (players.Count >= Math.Max(1, minPlayers) && players.All(p => p.readyToBegin)) OnLobbyServerPlayersReady();
        }

        public virtual void OnLobbyStartServer() { }
        public virtual void OnLobbyStartClient(NetworkClient lobbyClient) { }
        public virtual void OnLobbyStopHost() { }
        public virtual void OnLobbyClientEnter() { }
        public virtual void OnLobbyClientDisconnect(NetworkConnection conn) { }
        public virtual void OnLobbyClientSceneChanged(NetworkConnection conn) { }
        public virtual void OnLobbyServerSceneChanged(string sceneName) { }
        public virtual GameObject OnLobbyServerCreateLobbyPlayer(NetworkConnection conn, short playerControllerId) => null;
        public virtual bool OnLobbyServerSceneLoadedForPlayer(GameObject lobbyPlayer, GameObject gamePlayer) => true;
        public virtual void OnLobbyServerPlayersReady() { if (!string.IsNullOrEmpty(playScene)) ServerChangeScene(playScene); }
    }

    public class NetworkLobbyPlayer : NetworkBehaviour
    {
        public byte slot;
        public bool readyToBegin;

        void Start() => DontDestroyOnLoad(gameObject);

        public bool SendReadyToBeginMessage() => SendReady(true);
        public bool SendNotReadyToBeginMessage() => SendReady(false);
        bool SendReady(bool ready)
        {
            var c = NetworkManager.singleton?.client;
            return c != null && c.Send(MsgType.LobbyReadyToBegin, new LobbyReadyToBeginMessage { slotId = slot, readyState = ready });
        }
    }

    // Without a weaver, a message's default (de)serialization walks its public fields.
    public abstract class MessageBase
    {
        public virtual void Serialize(NetworkWriter writer) => writer.WriteFields(this);
        public virtual void Deserialize(NetworkReader reader) => reader.ReadFields(this);
    }

    public class NetworkWriter
    {
        readonly MemoryStream m_Stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(m_Stream, Encoding.UTF8); }
        public byte[] ToArray() { w.Flush(); return m_Stream.ToArray(); }
        internal BinaryWriter raw => w;

        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public void Write(Quaternion v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        public void WritePackedUInt32(uint v) => WritePackedUInt64(v);
        internal void WritePackedUInt64(ulong v)
        {
            do { byte b = (byte)(v & 0x7F); v >>= 7; w.Write(v != 0 ? (byte)(b | 0x80) : b); } while (v != 0);
        }
        internal void WriteFields(object o) { foreach (var f in NetSerial.Fields(o.GetType())) NetSerial.Write(this, f.FieldType, f.GetValue(o), 0); }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer ?? new byte[0], false), Encoding.UTF8); }
        internal BinaryReader raw => r;

        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public uint ReadPackedUInt32() => (uint)ReadPackedUInt64();
        internal ulong ReadPackedUInt64()
        {
            ulong v = 0; int shift = 0; byte b;
            do { b = r.ReadByte(); v |= (ulong)(b & 0x7F) << shift; shift += 7; } while ((b & 0x80) != 0);
            return v;
        }
        // A reference to an object this side does not have: the modified HLAPI reports it to the manager.
        internal GameObject ReadGameObject()
        {
            var id = new NetworkInstanceId(ReadPackedUInt32());
            if (id.IsEmpty()) return null;
            if (NetworkServer.objects.TryGetValue(id, out var ni) && ni != null) return ni.gameObject;
            if (NetworkManager.singleton != null) NetworkManager.singleton.OnMissingNetworkObject(id);
            return null;
        }
        internal void ReadFields(object o) { foreach (var f in NetSerial.Fields(o.GetType())) f.SetValue(o, NetSerial.Read(this, f.FieldType, 0)); }
    }

    // What the weaver would have generated: primitives, strings, enums, arrays, lists, networked objects by netId,
    // and structs/classes field by field (public, not readonly).
    static class NetSerial
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        internal static FieldInfo[] Fields(Type t)
        {
            if (!s_Fields.TryGetValue(t, out var f))
                s_Fields[t] = f = t.GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .Where(x => !x.IsInitOnly).OrderBy(x => x.MetadataToken).ToArray();
            return f;
        }

        static Type ListElement(Type t) => t.IsArray ? t.GetElementType()
            : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;

        static void Unsupported(Type t, int depth)
        {
            if (depth > 32 || t == typeof(object) || t.IsInterface || t.IsAbstract || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)
                || (typeof(Object).IsAssignableFrom(t) && t != typeof(GameObject) && !typeof(Component).IsAssignableFrom(t)))
                throw new NotSupportedException("UNet: cannot send a field of type " + t);
        }

        static GameObject Go(object v) => v is GameObject g ? g : v is Component c && c != null ? c.gameObject : null;

        internal static void Write(NetworkWriter nw, Type t, object v, int depth)
        {
            var w = nw.raw;
            if (t.IsEnum) { nw.WritePackedUInt64(Enum.GetUnderlyingType(t) == typeof(ulong) ? Convert.ToUInt64(v) : unchecked((ulong)Convert.ToInt64(v))); return; }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: w.Write((byte)v); return;
                case TypeCode.SByte: w.Write((sbyte)v); return;
                case TypeCode.Boolean: w.Write((bool)v); return;
                case TypeCode.Char: w.Write((ushort)(char)v); return;
                case TypeCode.Int16: w.Write((short)v); return;
                case TypeCode.UInt16: w.Write((ushort)v); return;
                case TypeCode.Int32: w.Write((int)v); return;
                case TypeCode.UInt32: w.Write((uint)v); return;
                case TypeCode.Int64: w.Write((long)v); return;
                case TypeCode.UInt64: w.Write((ulong)v); return;
                case TypeCode.Single: w.Write((float)v); return;
                case TypeCode.Double: w.Write((double)v); return;
                case TypeCode.Decimal: w.Write((decimal)v); return;
                case TypeCode.String: w.Write(v != null); if (v != null) w.Write((string)v); return;
            }
            Unsupported(t, depth);
            if (t == typeof(NetworkInstanceId)) { nw.WritePackedUInt32(((NetworkInstanceId)v).Value); return; }
            if (t == typeof(GameObject) || typeof(Component).IsAssignableFrom(t))
            {
                var g = Go(v);
                var id = g != null ? g.GetComponent<NetworkIdentity>() : null;
                nw.WritePackedUInt32(id != null ? id.netId.Value : 0);
                return;
            }
            var et = ListElement(t);
            if (et != null)
            {
                var list = (IList)v;
                nw.WritePackedUInt32(list == null ? 0 : (uint)list.Count + 1);
                if (list != null) foreach (var e in list) Write(nw, et, e, depth + 1);
                return;
            }
            if (!t.IsValueType) { w.Write(v != null); if (v == null) return; }
            foreach (var f in Fields(t)) Write(nw, f.FieldType, f.GetValue(v), depth + 1);
        }

        internal static object Read(NetworkReader nr, Type t, int depth)
        {
            var r = nr.raw;
            if (t.IsEnum) return Enum.ToObject(t, nr.ReadPackedUInt64());
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Byte: return r.ReadByte();
                case TypeCode.SByte: return r.ReadSByte();
                case TypeCode.Boolean: return r.ReadBoolean();
                case TypeCode.Char: return (char)r.ReadUInt16();
                case TypeCode.Int16: return r.ReadInt16();
                case TypeCode.UInt16: return r.ReadUInt16();
                case TypeCode.Int32: return r.ReadInt32();
                case TypeCode.UInt32: return r.ReadUInt32();
                case TypeCode.Int64: return r.ReadInt64();
                case TypeCode.UInt64: return r.ReadUInt64();
                case TypeCode.Single: return r.ReadSingle();
                case TypeCode.Double: return r.ReadDouble();
                case TypeCode.Decimal: return r.ReadDecimal();
                case TypeCode.String: return r.ReadBoolean() ? r.ReadString() : null;
            }
            Unsupported(t, depth);
            if (t == typeof(NetworkInstanceId)) return new NetworkInstanceId(nr.ReadPackedUInt32());
            if (t == typeof(GameObject)) return nr.ReadGameObject();
            if (typeof(Component).IsAssignableFrom(t)) { var g = nr.ReadGameObject(); return g != null ? g.GetComponent(t) : null; }
            var et = ListElement(t);
            if (et != null)
            {
                uint n = nr.ReadPackedUInt32();
                if (n == 0) return null;
                var list = t.IsArray ? Array.CreateInstance(et, (int)n - 1) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < n - 1; i++) { var e = Read(nr, et, depth + 1); if (t.IsArray) list[i] = e; else list.Add(e); }
                return list;
            }
            if (!t.IsValueType && !r.ReadBoolean()) return null;
            object o = t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
            foreach (var f in Fields(t)) f.SetValue(o, Read(nr, f.FieldType, depth + 1));
            return o;
        }
    }
}
