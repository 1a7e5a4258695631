// Stand-in for Unity Netcode for GameObjects: NetworkManager, named messages, spawned objects.
// A host and its clients are separate processes joined over TCP on 127.0.0.1; what arrives is
// delivered on the main thread in NetworkManager.Update, once per frame. Not Unity Netcode.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => connectedClients;
        public event Action<ulong> OnClientConnectedCallback;
        /// <summary>Stand-in only: the port a host listens on.</summary>
        public int ListenPort { get; private set; }

        readonly List<ulong> connectedClients = new List<ulong>();
        readonly List<GameObject> prefabs = new List<GameObject>();
        readonly ConcurrentQueue<(Link link, byte[] frame)> inbox = new ConcurrentQueue<(Link, byte[])>();
        readonly Dictionary<ulong, Link> links = new Dictionary<ulong, Link>();
        TcpListener listener;
        Link server;
        ulong nextClientId = 1;
        ulong nextObjectId = 1;
        bool helloPending;

        void Awake()
        {
            Singleton = this;
            CustomMessagingManager = new CustomMessagingManager(this);
            SpawnManager = new NetworkSpawnManager();
        }

        public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);

        /// <summary>Starts a host (server and client 0) listening on 127.0.0.1 at the port; 0 picks one.</summary>
        public bool StartHost(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            ListenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            IsServer = IsHost = IsClient = IsListening = true;
            LocalClientId = ServerClientId;
            connectedClients.Add(ServerClientId);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects a client to a host on 127.0.0.1 at the port.</summary>
        public bool StartClient(int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            server = new Link(this, tcp, ServerClientId);
            IsClient = IsListening = true;
            // As in Netcode, the host learns of the client only from the client's first network update.
            helloPending = true;
            return true;
        }

        public void Shutdown()
        {
            IsServer = IsHost = IsClient = IsListening = false;
            listener?.Stop();
            listener = null;
            server?.Close();
            foreach (Link link in links.Values) link.Close();
            links.Clear();
            connectedClients.Clear();
        }

        void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        void AcceptLoop()
        {
            try
            {
                while (listener != null)
                {
                    // The link's reader delivers the client's hello.
                    new Link(this, listener.AcceptTcpClient(), 0);
                }
            }
            catch (Exception) { }
        }

        // Delivers, on the main thread, what arrived since the last frame.
        void Update()
        {
            while (inbox.TryDequeue(out var item))
            {
                var r = new BinaryReader(new MemoryStream(item.frame));
                switch ((Kind)r.ReadByte())
                {
                    case Kind.Hello:
                        Link link = item.link;
                        link.ClientId = nextClientId++;
                        links[link.ClientId] = link;
                        connectedClients.Add(link.ClientId);
                        link.Send(w => { w.Write((byte)Kind.Welcome); w.Write(link.ClientId); });
                        foreach (NetworkObject spawned in SpawnManager.SpawnedObjects.Values) SendSpawn(link, spawned);
                        OnClientConnectedCallback?.Invoke(link.ClientId);
                        break;
                    case Kind.Welcome:
                        LocalClientId = r.ReadUInt64();
                        OnClientConnectedCallback?.Invoke(LocalClientId);
                        break;
                    case Kind.Named:
                        string name = r.ReadString();
                        byte[] payload = r.ReadBytes(r.ReadInt32());
                        CustomMessagingManager.Deliver(name, item.link.ClientId, payload);
                        break;
                    case Kind.Spawn:
                        ReceiveSpawn(r.ReadString(), r.ReadUInt64(), new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
                        break;
                }
            }
            // Sent after this frame's deliveries, so the host's answer comes in a later frame, when
            // every behaviour has had its first Update.
            if (helloPending)
            {
                helloPending = false;
                server.Send(w => w.Write((byte)Kind.Hello));
            }
        }

        internal void SendNamed(string name, ulong clientId, byte[] payload)
        {
            Link link = IsServer ? (links.TryGetValue(clientId, out Link l) ? l : null) : clientId == ServerClientId ? server : null;
            link?.Send(w => { w.Write((byte)Kind.Named); w.Write(name); w.Write(payload.Length); w.Write(payload); });
        }

        internal void SendNamedToAll(string name, byte[] payload)
        {
            if (!IsServer) { SendNamed(name, ServerClientId, payload); return; }
            foreach (ulong id in links.Keys.ToList()) SendNamed(name, id, payload);
        }

        internal void Spawn(NetworkObject networkObject)
        {
            // This stub throws InvalidOperationException; Netcode throws its own
            // NotServerException when a client tries to spawn.
            if (!IsServer) throw new InvalidOperationException("Only the server can spawn network objects.");
            networkObject.NetworkObjectId = nextObjectId++;
            networkObject.IsSpawned = true;
            SpawnManager.SpawnedObjects[networkObject.NetworkObjectId] = networkObject;
            foreach (Link link in links.Values) SendSpawn(link, networkObject);
        }

        static void SendSpawn(Link link, NetworkObject networkObject)
        {
            string prefabName = networkObject.gameObject.name.Replace("(Clone)", "");
            Vector3 p = networkObject.transform.position;
            // Only the prefab name, the object id and the position are sent in this stub, so
            // rotation, scale and parent are not carried to clients as they are in Netcode.
            link.Send(w => { w.Write((byte)Kind.Spawn); w.Write(prefabName); w.Write(networkObject.NetworkObjectId); w.Write(p.x); w.Write(p.y); w.Write(p.z); });
        }

        // A client instantiates the prefab of the same name with the host's object id.
        void ReceiveSpawn(string prefabName, ulong objectId, Vector3 position)
        {
            // This stub finds the prefab by its GameObject name, while Netcode matches a
            // registered prefab by its object hash, so two prefabs with the same name would clash
            // here.
            GameObject prefab = prefabs.FirstOrDefault(p => p.name == prefabName);
            if (prefab == null) { Debug.Log("[Netcode] No network prefab named " + prefabName); return; }
            GameObject instance = Instantiate(prefab, position, Quaternion.identity, null);
            NetworkObject networkObject = instance.GetComponent<NetworkObject>();
            networkObject.NetworkObjectId = objectId;
            networkObject.IsSpawned = true;
            SpawnManager.SpawnedObjects[objectId] = networkObject;
        }

        enum Kind : byte { Welcome = 1, Named = 2, Spawn = 3, Hello = 4 }

        // One TCP connection: length-prefixed frames, read on a background thread.
        sealed class Link
        {
            readonly NetworkManager owner;
            readonly TcpClient tcp;
            readonly BinaryWriter writer;
            internal ulong ClientId;

            internal Link(NetworkManager owner, TcpClient tcp, ulong clientId)
            {
                this.owner = owner;
                this.tcp = tcp;
                ClientId = clientId;
                writer = new BinaryWriter(tcp.GetStream());
                new Thread(ReadLoop) { IsBackground = true }.Start();
            }

            internal void Send(Action<BinaryWriter> write)
            {
                var body = new MemoryStream();
                write(new BinaryWriter(body));
                try { lock (writer) { writer.Write((int)body.Length); writer.Write(body.ToArray()); writer.Flush(); } }
                catch (Exception) { }
            }

            void ReadLoop()
            {
                try
                {
                    var reader = new BinaryReader(tcp.GetStream());
                    while (true) owner.inbox.Enqueue((this, reader.ReadBytes(reader.ReadInt32())));
                }
                catch (Exception) { }
            }

            internal void Close() { try { tcp.Close(); } catch (Exception) { } }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        readonly NetworkManager manager;
        readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        /// <summary>
        /// The networkDelivery argument is ignored in this stub: every message goes over one TCP
        /// stream, so it always arrives reliably and in order, whatever delivery is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamed(messageName, clientId, messageStream.ToArray());

        /// <summary>
        /// Here a client's call goes only to the host, because SendNamedToAll sends to the server
        /// when not on the server.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => manager.SendNamedToAll(messageName, messageStream.ToArray());

        internal void Deliver(string name, ulong senderClientId, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(senderClientId, new FastBufferReader(payload));
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }

        /// <summary>
        /// The destroyWithScene argument is ignored in this stub.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => NetworkManager.Singleton.Spawn(this);

        public bool TrySetParent(Transform parent, bool worldPositionStays = true)
        {
            // This stub always reparents and returns true; Netcode returns false when the caller
            // is not the server or the new parent has no NetworkObject, and it replicates the
            // change to clients.
            transform.SetParent(parent, worldPositionStays);
            return true;
        }

        void OnDestroy()
        {
            if (IsSpawned && NetworkManager.Singleton) NetworkManager.Singleton.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
        }
    }

    public struct NetworkObjectReference
    {
        readonly ulong objectId;
        public NetworkObjectReference(NetworkObject networkObject) { objectId = networkObject.NetworkObjectId; }
        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        /// <summary>Looks the object up among the spawned ones.</summary>
        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = null;
            NetworkManager manager = networkManager ?? NetworkManager.Singleton;
            return manager != null && manager.SpawnManager.SpawnedObjects.TryGetValue(objectId, out networkObject) && networkObject;
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
    }
}
