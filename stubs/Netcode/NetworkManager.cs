// Stand-in for the networking library (Unity.Netcode): NetworkManager. One host and its clients,
// each in its own process, over TCP on 127.0.0.1 (see Transport.cs). Named messages, spawning
// of registered prefabs, despawning, ownership and owner-driven transform sync are replicated;
// everything is dispatched on the main thread by Pump (run after every EngineLoop frame).
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // The stand-in's own messages; CustomMessagingManager refuses names with this prefix.
        internal const string Prefix = "__netcode_";
        private const string MsgWelcome = Prefix + "welcome";     // host -> joining client: its id
        private const string MsgSynced = Prefix + "synced";       // host -> joining client: snapshot complete
        private const string MsgSpawn = Prefix + "spawn";         // prefab name, id, owner, position, rotation, active
        private const string MsgDespawn = Prefix + "despawn";     // id, destroy
        private const string MsgOwner = Prefix + "owner";         // id, owner
        private const string MsgTransform = Prefix + "transform"; // count, then id, position, rotation each
        private const int HandshakeTimeoutMs = 5000;
        private const ulong FirstDynamicId = 1000;
        private const double TransformInterval = 0.05; // seconds of wall-clock time: at most 20 Hz

        private static NetworkManager _singleton;
        /// <summary>The first manager that woke or started; null when there is none.</summary>
        public static NetworkManager Singleton => _singleton == null ? null : _singleton;

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }
        /// <summary>New for each session; null while not started.</summary>
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        /// <summary>New for each session; null while not started.</summary>
        public NetworkSpawnManager SpawnManager { get; private set; }

        /// <summary>Host: for itself (during StartHost) and for each joining client. Client: for
        /// itself, once the host's snapshot of spawned objects has been applied.</summary>
        public event Action<ulong> OnClientConnectedCallback;

        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();
        private readonly HashSet<GameObject> _prefabRoots = new HashSet<GameObject>();
        private ConcurrentQueue<Incoming> _inbox = new ConcurrentQueue<Incoming>();
        private readonly List<Connection> _sockets = new List<Connection>(); // every open socket; locked
        private TcpListener _listener;                                       // guarded by _sockets
        private readonly Dictionary<ulong, Connection> _clients = new Dictionary<ulong, Connection>(); // host, main thread
        private Connection _server;                                          // client
        private ulong _nextSceneId, _nextDynamicId;
        private readonly Dictionary<ulong, (Vector3 pos, Quaternion rot)> _lastTransforms = new Dictionary<ulong, (Vector3, Quaternion)>();
        private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private double _lastTransformSend = double.NegativeInfinity;
        private bool _pumping;

        private bool IsListening => SpawnManager != null;

        private void Awake()
        {
            if (Singleton == null) _singleton = this;
        }

        private void OnDestroy()
        {
            Shutdown();
            if (ReferenceEquals(_singleton, this)) _singleton = null;
        }

        // ---------------------------------------------------------------- sessions

        /// <summary>Listens on 127.0.0.1:port as the host (client id 0). False when already started or the port is taken.</summary>
        public bool StartHost(int port)
        {
            // The library's StartHost takes no arguments and gets its address and port from the
            // transport component; this stub takes the port as an argument and listens only on the
            // loopback address.
            if (IsListening) { Debug.LogWarning("[Netcode] StartHost: already started."); return false; }
            var listener = new TcpListener(IPAddress.Loopback, port);
            try { listener.Start(); }
            catch (SocketException e) { Debug.LogError($"[Netcode] StartHost: cannot listen on 127.0.0.1:{port}: {e.Message}"); return false; }
            lock (_sockets) _listener = listener;
            BeginSession(true, ServerClientId);
            ConcurrentQueue<Incoming> inbox = _inbox;
            new Thread(() => AcceptLoop(listener, inbox)) { IsBackground = true, Name = "netcode-accept" }.Start();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Connects to a host on 127.0.0.1:port and waits (up to 5 s) for it to assign this
        /// client's id. False when the host cannot be reached or does not answer.</summary>
        public bool StartClient(int port)
        {
            if (IsListening) { Debug.LogWarning("[Netcode] StartClient: already started."); return false; }
            var tcp = new TcpClient(AddressFamily.InterNetwork);
            Connection conn = null;
            try
            {
                // The library's StartClient takes no arguments and returns without waiting for the
                // connection to finish. This stub blocks the caller here for up to five seconds
                // for the TCP connect, and again below for the welcome message, before it returns.
                if (!tcp.ConnectAsync(IPAddress.Loopback, port).Wait(HandshakeTimeoutMs))
                    throw new TimeoutException("connection timed out");
                conn = new Connection(tcp, ServerClientId) { ReceiveTimeout = HandshakeTimeoutMs };
                if (!conn.Receive(out string name, out byte[] data) || name != MsgWelcome || data.Length != 8)
                    throw new IOException("the host sent no client id");
                conn.ReceiveTimeout = Timeout.Infinite;
                BeginSession(false, BinaryPrimitives.ReadUInt64LittleEndian(data));
                lock (_sockets) _sockets.Add(conn);
                _server = conn;
                conn.StartReader(_inbox);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[Netcode] StartClient: cannot join 127.0.0.1:{port}: {e.GetBaseException().Message}");
                conn?.Close();
                tcp.Close();
                return false;
            }
        }

        /// <summary>Closes every socket, destroys the objects spawned from prefabs, unspawns the
        /// scene objects and resets the flags. Queued messages are dropped.</summary>
        public void Shutdown()
        {
            // The library's Shutdown takes a discardMessageQueue flag. This stub has no such flag,
            // tears everything down at once and always drops what is queued.
            EngineLoop.AfterUpdate -= Pump;
            lock (_sockets)
            {
                _listener?.Stop();
                _listener = null;
                foreach (Connection c in _sockets) c.Close();
                _sockets.Clear();
            }
            _clients.Clear();
            _server = null;
            _inbox = new ConcurrentQueue<Incoming>();
            if (SpawnManager != null)
            {
                List<NetworkObject> spawned = SpawnManager.SpawnedObjects.Values.ToList();
                SpawnManager.SpawnedObjects.Clear();
                foreach (NetworkObject no in spawned)
                    if (no != null && !no.IsSceneObject) Destroy(no.gameObject);
            }
            SpawnManager = null;
            CustomMessagingManager = null;
            IsServer = IsHost = false;
            LocalClientId = 0;
            _lastTransforms.Clear();
        }

        private void BeginSession(bool server, ulong localClientId)
        {
            if (Singleton == null) _singleton = this;
            IsServer = IsHost = server;
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
            _nextSceneId = 1;
            _nextDynamicId = FirstDynamicId;
            EngineLoop.AfterUpdate -= Pump;
            EngineLoop.AfterUpdate += Pump;
        }

        private void AcceptLoop(TcpListener listener, ConcurrentQueue<Incoming> inbox)
        {
            for (ulong nextId = 1; ; nextId++)
            {
                TcpClient tcp;
                try { tcp = listener.AcceptTcpClient(); }
                catch (Exception) { return; } // the listener was stopped
                var conn = new Connection(tcp, nextId);
                lock (_sockets)
                {
                    if (!ReferenceEquals(_listener, listener)) { conn.Close(); return; }
                    _sockets.Add(conn);
                }
                var id = new byte[8];
                BinaryPrimitives.WriteUInt64LittleEndian(id, conn.Id);
                conn.Send(Connection.Frame(MsgWelcome, id));
                // Queued before the reader starts, so the join is handled before any of its messages.
                inbox.Enqueue(new Incoming { What = Incoming.Kind.Connected, Sender = conn.Id, Conn = conn });
                conn.StartReader(inbox);
            }
        }

        // ---------------------------------------------------------------- main-thread dispatch

        /// <summary>
        /// Dispatches, on the calling (main) thread, everything queued before the call (messages
        /// queued meanwhile wait for the next call), then sends the transforms of the objects this
        /// peer owns that moved. Runs after every EngineLoop frame once started; calling it again
        /// is harmless.
        /// </summary>
        public void Pump()
        {
            if (_pumping) return;
            _pumping = true;
            try
            {
                ConcurrentQueue<Incoming> inbox = _inbox;
                for (int n = inbox.Count; n > 0 && ReferenceEquals(inbox, _inbox) && inbox.TryDequeue(out Incoming item); n--)
                {
                    try { Handle(item); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                if (IsListening) SendOwnedTransforms();
            }
            finally { _pumping = false; }
        }

        private void Handle(Incoming item)
        {
            switch (item.What)
            {
                case Incoming.Kind.Connected:
                    if (IsServer) ClientJoined(item.Conn);
                    break;
                case Incoming.Kind.Disconnected:
                    if (IsServer) ClientLeft(item.Conn);
                    else if (ReferenceEquals(item.Conn, _server)) Shutdown();
                    break;
                default:
                    if (item.Name.StartsWith(Prefix, StringComparison.Ordinal)) HandleInternal(item.Sender, item.Name, new FastBufferReader(item.Data));
                    else CustomMessagingManager?.Dispatch(item.Name, item.Sender, item.Data);
                    break;
            }
        }

        private void ClientJoined(Connection conn)
        {
            _clients[conn.Id] = conn;
            // Snapshot: the objects spawned from prefabs, the owners and places of scene objects.
            var sceneObjects = new List<NetworkObject>();
            foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values.Where(o => o != null).OrderBy(o => o.NetworkObjectId))
            {
                if (!no.IsSceneObject) { if (Replicable(no, false)) conn.Send(Connection.Frame(MsgSpawn, SpawnPayload(no))); continue; }
                sceneObjects.Add(no);
                if (no.OwnerClientId != ServerClientId) conn.Send(Connection.Frame(MsgOwner, OwnerPayload(no)));
            }
            conn.Send(Connection.Frame(MsgTransform, TransformPayload(sceneObjects.Select(o => (o.NetworkObjectId, o.transform.position, o.transform.rotation)).ToList())));
            conn.Send(Connection.Frame(MsgSynced, Array.Empty<byte>()));
            OnClientConnectedCallback?.Invoke(conn.Id);
        }

        /// <summary>The objects the client owned go back to the server.</summary>
        private void ClientLeft(Connection conn)
        {
            lock (_sockets) _sockets.Remove(conn);
            if (!_clients.Remove(conn.Id)) return;
            // The library despawns a leaving client's owned objects unless they are marked
            // DontDestroyWithOwner, and only those marked objects go back to the server. This stub
            // keeps every one of them and hands each to the server.
            foreach (NetworkObject no in SpawnManager.SpawnedObjects.Values.ToList())
                if (no != null && no.OwnerClientId == conn.Id) ChangeOwnership(no, ServerClientId);
        }

        private void HandleInternal(ulong sender, string name, FastBufferReader r)
        {
            if (IsServer)
            {
                if (name == MsgTransform && sender != ServerClientId) ApplyTransforms(sender, r);
                return;
            }
            switch (name)
            {
                case MsgSpawn: ClientSpawn(r); break;
                case MsgDespawn:
                {
                    r.ReadValueSafe(out ulong id);
                    r.ReadValueSafe(out bool destroy);
                    if (!SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no)) break;
                    Unregister(no);
                    if (destroy && no != null) Destroy(no.gameObject);
                    break;
                }
                case MsgOwner:
                {
                    r.ReadValueSafe(out ulong id);
                    r.ReadValueSafe(out ulong owner);
                    if (SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no)) no.OwnerClientId = owner;
                    break;
                }
                case MsgTransform: ApplyTransforms(ServerClientId, r); break;
                case MsgSynced: OnClientConnectedCallback?.Invoke(LocalClientId); break;
            }
        }

        // ---------------------------------------------------------------- named messages

        internal void SendNamed(CustomMessagingManager from, string name, ulong clientId, byte[] payload)
        {
            if (!CheckSend(from, name)) return;
            if (IsServer)
            {
                if (clientId == ServerClientId) Loopback(name, payload);
                else if (_clients.TryGetValue(clientId, out Connection c)) c.Send(Connection.Frame(name, payload));
            }
            else if (clientId == ServerClientId) _server?.Send(Connection.Frame(name, payload));
            else Debug.LogWarning($"[Netcode] A client can only send to the server; '{name}' for client {clientId} dropped.");
        }

        internal void SendNamedToAll(CustomMessagingManager from, string name, byte[] payload)
        {
            if (!CheckSend(from, name)) return;
            if (IsServer)
            {
                SendToClients(name, payload, null);
                Loopback(name, payload);
            }
            else _server?.Send(Connection.Frame(name, payload));
        }

        /// <summary>False for a manager of an ended session: its messages are dropped.</summary>
        private bool CheckSend(CustomMessagingManager from, string name)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            if (name.StartsWith(Prefix, StringComparison.Ordinal)) throw new ArgumentException($"Message names starting with {Prefix} are reserved.", nameof(name));
            return ReferenceEquals(from, CustomMessagingManager);
        }

        private void Loopback(string name, byte[] payload) =>
            _inbox.Enqueue(new Incoming { What = Incoming.Kind.Message, Sender = ServerClientId, Name = name, Data = (byte[])payload.Clone() });

        private void SendToClients(string name, byte[] payload, ulong? except)
        {
            if (_clients.Count == 0) return;
            byte[] frame = Connection.Frame(name, payload);
            foreach (Connection c in _clients.Values.ToList())
                if (c.Id != except) c.Send(frame);
        }

        // ---------------------------------------------------------------- objects

        /// <summary>
        /// Registers a prefab that NetworkObject.Spawn may replicate. Register the same prefabs in
        /// every process. The prefab is known by its NetworkObject's PrefabName, which is set to the
        /// prefab's name when empty. Prefabs are never taken as scene objects.
        /// </summary>
        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            NetworkObject no = prefab.GetComponentInChildren<NetworkObject>(true);
            if (no == null) throw new ArgumentException($"Prefab '{prefab.name}' has no NetworkObject.", nameof(prefab));
            if (string.IsNullOrEmpty(no.PrefabName)) no.PrefabName = prefab.name;
            if (_prefabs.TryGetValue(no.PrefabName, out GameObject known))
            {
                if (known == prefab) return;
                throw new ArgumentException($"Another prefab is already registered as '{no.PrefabName}'.", nameof(prefab));
            }
            // The library matches a prefab across processes by its NetworkObject's
            // GlobalObjectIdHash; this stub matches prefabs by name only.
            _prefabs[no.PrefabName] = prefab;
            _prefabRoots.Add(prefab);
        }

        /// <summary>
        /// After starting, in every process: spawns each active NetworkObject already in the scene
        /// (not a registered prefab, not yet spawned) as ids 1, 2, 3, ... in FindObjectsOfType
        /// order, owned by the server. Nothing is sent, so every process must build the same
        /// scene in the same order, and do it before its first Pump.
        /// </summary>
        public void SpawnSceneObjects()
        {
            if (!IsListening) throw new InvalidOperationException("Start the host or the client before SpawnSceneObjects.");
            // The library spawns in-scene placed NetworkObjects itself when a session starts or a
            // client synchronizes. This stub spawns none of them until this method is called.
            foreach (NetworkObject no in FindObjectsOfType<NetworkObject>())
            {
                if (no.IsSpawned || IsPrefabPart(no)) continue;
                Register(no, _nextSceneId++, ServerClientId, true);
            }
            _nextDynamicId = Math.Max(_nextDynamicId, _nextSceneId);
        }

        private bool IsPrefabPart(NetworkObject no)
        {
            for (Transform t = no.transform; t != null; t = t.parent)
                if (_prefabRoots.Contains(t.gameObject)) return true;
            return false;
        }

        internal void SpawnDynamic(NetworkObject no)
        {
            if (no.IsSpawned) throw new InvalidOperationException($"'{no.name}' is already spawned.");
            Register(no, _nextDynamicId++, ServerClientId, false);
            if (Replicable(no, true)) SendToClients(MsgSpawn, SpawnPayload(no), null);
        }

        internal void Despawn(NetworkObject no, bool destroy)
        {
            if (!no.IsSpawned) throw new InvalidOperationException($"'{no.name}' is not spawned.");
            Unregister(no);
            SendToClients(MsgDespawn, DespawnPayload(no.NetworkObjectId, destroy), null);
            if (destroy) Destroy(no.gameObject);
        }

        /// <summary>A spawned object was destroyed: on the host it is despawned everywhere.</summary>
        internal void ObjectDestroyed(NetworkObject no)
        {
            Unregister(no);
            if (IsServer) SendToClients(MsgDespawn, DespawnPayload(no.NetworkObjectId, true), null);
        }

        internal void ChangeOwnership(NetworkObject no, ulong newOwnerClientId)
        {
            if (!no.IsSpawned) throw new InvalidOperationException($"'{no.name}' is not spawned.");
            no.OwnerClientId = newOwnerClientId;
            SendToClients(MsgOwner, OwnerPayload(no), null);
        }

        private void Register(NetworkObject no, ulong id, ulong owner, bool sceneObject)
        {
            no.NetworkObjectId = id;
            no.OwnerClientId = owner;
            no.IsSceneObject = sceneObject;
            SpawnManager.SpawnedObjects[id] = no;
            _lastTransforms[id] = (no.transform.position, no.transform.rotation);
        }

        private void Unregister(NetworkObject no)
        {
            SpawnManager.SpawnedObjects.Remove(no.NetworkObjectId);
            _lastTransforms.Remove(no.NetworkObjectId);
        }

        private bool Replicable(NetworkObject no, bool warn)
        {
            if (!string.IsNullOrEmpty(no.PrefabName) && _prefabs.ContainsKey(no.PrefabName)) return true;
            if (warn) Debug.LogWarning($"[Netcode] '{no.name}' does not come from a registered prefab; it is spawned on the host only.");
            return false;
        }

        private void ClientSpawn(FastBufferReader r)
        {
            r.ReadValueSafe(out string prefabName);
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out ulong owner);
            r.ReadValueSafe(out Vector3 position);
            r.ReadValueSafe(out Quaternion rotation);
            r.ReadValueSafe(out bool active);
            if (SpawnManager.SpawnedObjects.ContainsKey(id)) return;
            if (!_prefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                Debug.LogWarning($"[Netcode] The host spawned unknown prefab '{prefabName}' (id {id}); ignored.");
                return;
            }
            GameObject go = Instantiate(prefab);
            NetworkObject no = go.GetComponentInChildren<NetworkObject>(true);
            no.transform.SetPositionAndRotation(position, rotation);
            Register(no, id, owner, false);
            if (go.activeSelf != active) go.SetActive(active);
        }

        /// <summary>Host: accepts moves only from the object's owner and relays them to the other
        /// clients. Client: applies moves of the objects it does not own.</summary>
        private void ApplyTransforms(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int count);
            var applied = new List<(ulong, Vector3, Quaternion)>();
            for (int i = 0; i < count; i++)
            {
                r.ReadValueSafe(out ulong id);
                r.ReadValueSafe(out Vector3 position);
                r.ReadValueSafe(out Quaternion rotation);
                if (!SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject no) || no == null) continue;
                if (IsServer ? no.OwnerClientId != sender : no.OwnerClientId == LocalClientId) continue;
                no.transform.SetPositionAndRotation(position, rotation);
                _lastTransforms[id] = (position, rotation);
                applied.Add((id, position, rotation));
            }
            if (IsServer && applied.Count > 0) SendToClients(MsgTransform, TransformPayload(applied), sender);
        }

        /// <summary>Sends, at most 20 times a second, the transforms of owned objects that changed.</summary>
        private void SendOwnedTransforms()
        {
            // The library moves objects across the network only through a NetworkTransform
            // component, which is server-authoritative by default. This stub sends the transform
            // of every spawned object from its owner, whether or not the object has such a
            // component.
            double now = _clock.Elapsed.TotalSeconds;
            if (now - _lastTransformSend < TransformInterval) return;
            _lastTransformSend = now;
            var changed = new List<(ulong, Vector3, Quaternion)>();
            foreach (KeyValuePair<ulong, NetworkObject> pair in SpawnManager.SpawnedObjects)
            {
                NetworkObject no = pair.Value;
                if (no == null || no.OwnerClientId != LocalClientId) continue;
                Vector3 p = no.transform.position;
                Quaternion q = no.transform.rotation;
                if (_lastTransforms.TryGetValue(pair.Key, out var last) && Same(last.pos, last.rot, p, q)) continue;
                _lastTransforms[pair.Key] = (p, q);
                changed.Add((pair.Key, p, q));
            }
            if (changed.Count == 0) return;
            if (IsServer) SendToClients(MsgTransform, TransformPayload(changed), null);
            else _server?.Send(Connection.Frame(MsgTransform, TransformPayload(changed)));
        }

        private static bool Same(Vector3 a, Quaternion r, Vector3 b, Quaternion s) =>
            a.x == b.x && a.y == b.y && a.z == b.z && r.x == s.x && r.y == s.y && r.z == s.z && r.w == s.w;

        // ---------------------------------------------------------------- payloads

        private static byte[] SpawnPayload(NetworkObject no)
        {
            using (var w = new FastBufferWriter(128, Allocator.Temp, 1 << 16))
            {
                ulong id = no.NetworkObjectId, owner = no.OwnerClientId;
                Vector3 position = no.transform.position;
                Quaternion rotation = no.transform.rotation;
                bool active = no.gameObject.activeInHierarchy;
                w.WriteValueSafe(no.PrefabName);
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref owner);
                w.WriteValueSafe(ref position);
                w.WriteValueSafe(ref rotation);
                w.WriteValueSafe(ref active);
                return w.ToArray();
            }
        }

        private static byte[] DespawnPayload(ulong id, bool destroy)
        {
            using (var w = new FastBufferWriter(9, Allocator.Temp))
            {
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref destroy);
                return w.ToArray();
            }
        }

        private static byte[] OwnerPayload(NetworkObject no)
        {
            using (var w = new FastBufferWriter(16, Allocator.Temp))
            {
                ulong id = no.NetworkObjectId, owner = no.OwnerClientId;
                w.WriteValueSafe(ref id);
                w.WriteValueSafe(ref owner);
                return w.ToArray();
            }
        }

        private static byte[] TransformPayload(List<(ulong id, Vector3 position, Quaternion rotation)> entries)
        {
            using (var w = new FastBufferWriter(4 + entries.Count * 36, Allocator.Temp))
            {
                int count = entries.Count;
                w.WriteValueSafe(ref count);
                foreach ((ulong id, Vector3 position, Quaternion rotation) in entries)
                {
                    ulong i = id;
                    Vector3 p = position;
                    Quaternion q = rotation;
                    w.WriteValueSafe(ref i);
                    w.WriteValueSafe(ref p);
                    w.WriteValueSafe(ref q);
                }
                return w.ToArray();
            }
        }
    }
}
