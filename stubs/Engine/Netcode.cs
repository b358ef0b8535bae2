// Stand-in for the engine's networking package: one process is the host and its only peer; spawning gives ids and runs OnNetworkSpawn, an RPC call just runs its body.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        internal readonly List<GameObject> prefabs = new();

        public static NetworkManager Singleton { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId => ServerClientId;

        void Awake() => Singleton = this;

        public bool StartHost()
        {
            IsServer = IsHost = IsClient = IsListening = true;
            return true;
        }

        public void AddNetworkPrefab(GameObject prefab) => prefabs.Add(prefab);
    }

    public class NetworkObject : MonoBehaviour
    {
        internal static readonly Dictionary<ulong, NetworkObject> spawned = new();
        static ulong lastId;

        public uint GlobalObjectIdHash;
        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }
        [field: NonSerialized] public bool IsSpawned { get; private set; }
        public ulong OwnerClientId => NetworkManager.ServerClientId;

        /// <summary>
        /// destroyWithScene is ignored here.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            NetworkObjectId = ++lastId;
            IsSpawned = true;
            spawned[NetworkObjectId] = this;
            foreach (var b in Behaviours()) Run(b.OnNetworkSpawn);
        }

        void Unspawn()
        {
            if (!IsSpawned) return;
            foreach (var b in Behaviours()) Run(b.OnNetworkDespawn);
            IsSpawned = false;
            spawned.Remove(NetworkObjectId);
        }

        internal override void Destroyed() => Unspawn();

        List<NetworkBehaviour> Behaviours()
            => new List<NetworkBehaviour>(GetComponentsInChildren<NetworkBehaviour>(true)).FindAll(b => b.NetworkObject == this);

        static void Run(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Life.Report(e); }
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkManager NetworkManager => NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject?.NetworkObjectId ?? 0;
        public bool IsSpawned => NetworkObject?.IsSpawned ?? false;
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsHost => NetworkManager != null && NetworkManager.IsHost;
        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;
        // The host owns everything.
        public bool IsOwner => IsServer;
        public ulong OwnerClientId => NetworkManager.ServerClientId;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        /// <summary>
        /// A null or unspawned object gives id 0, which TryGet never finds because ids start at 1.
        /// Netcode's constructor throws for both cases instead.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) => NetworkObjectId = networkObject != null && networkObject.IsSpawned ? networkObject.NetworkObjectId : 0;
        public NetworkObjectReference(GameObject gameObject) : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : null) { }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new(networkObject);
        public static implicit operator NetworkObjectReference(GameObject gameObject) => new(gameObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = NetworkObject.spawned.TryGetValue(NetworkObjectId, out var o) && o != null ? o : null;
            return networkObject != null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        /// <summary>
        /// RequireOwnership is never checked here, since every RPC just runs its body on the host.
        /// </summary>
        public bool RequireOwnership = true;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ClientRpcAttribute : Attribute { }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    // Defaults to the host as sender.
    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, Temp, Persistent }
}
