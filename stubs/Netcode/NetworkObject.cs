// Stand-in for the networking library (Unity.Netcode): NetworkObject, NetworkBehaviour and the
// spawn manager's table of spawned objects. Spawning, despawning and ownership are carried out
// by NetworkManager, which replicates them to the clients.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        /// <summary>Every spawned object of the session, by NetworkObjectId.</summary>
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>
        /// Names the registered prefab an instance comes from, so clients can instantiate the
        /// same one. NetworkManager.AddNetworkPrefab fills it in (with the prefab's name) when
        /// it is empty; Instantiate copies it to every instance.
        /// </summary>
        public string PrefabName;

        /// <summary>Set on spawn: 1, 2, ... for scene objects, 1000 and up for spawned instances.</summary>
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        internal bool IsSceneObject;

        public bool IsSpawned
        {
            get
            {
                NetworkSpawnManager spawns = NetworkManager.Singleton?.SpawnManager;
                return spawns != null && spawns.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject o) && ReferenceEquals(o, this);
            }
        }

        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>Host only: gives the object an id, owned by the server, and spawns it on every client.</summary>
        public void Spawn(bool destroyWithScene = false) => Server("Spawn").SpawnDynamic(this);

        /// <summary>Host only: removes the object on every peer, destroying its GameObject when asked.</summary>
        public void Despawn(bool destroy = true) => Server("Despawn").Despawn(this, destroy);

        /// <summary>Host only: hands the object to a client (or back to the server, id 0).</summary>
        public void ChangeOwnership(ulong newOwnerClientId) => Server("ChangeOwnership").ChangeOwnership(this, newOwnerClientId);

        private NetworkManager Server(string what)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer)
                throw new InvalidOperationException($"NetworkObject.{what} can only be called on a started server or host.");
            return nm;
        }

        /// <summary>Destroying a spawned object on the host despawns it everywhere.</summary>
        private void OnDestroy()
        {
            if (IsSpawned) NetworkManager.Singleton.ObjectDestroyed(this);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public ulong OwnerClientId => NetworkObject?.OwnerClientId ?? 0;
        public bool IsOwner => NetworkObject?.IsOwner ?? false;
        public bool IsServer => NetworkManager.Singleton?.IsServer ?? false;
    }
}
