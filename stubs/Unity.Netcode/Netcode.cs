// Stand-in for Unity Netcode for GameObjects: a NetworkManager started as host in this process
// (client 0 is the local player), spawning that calls OnNetworkSpawn, and inert RPC attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        private readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();

        public static NetworkManager Singleton { get; private set; } = null!;

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => _clients.Values.ToList();

        public event Action<ulong>? OnClientDisconnectCallback;

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null!;
        }

        public void AddNetworkPrefab(GameObject prefab) { }

        /// <summary>Starts as host: this process is the server and client 0, whose player object is the scene's player.</summary>
        public bool StartHost()
        {
            IsListening = IsServer = IsHost = true;
            LocalClientId = 0;
            NetworkObject? player = FindObjectsOfType<NetworkObject>().FirstOrDefault(o => o.IsPlayerObject);
            _clients[0] = new NetworkClient { PlayerObject = player! };
            return true;
        }

        public void DisconnectClient(ulong clientId)
        {
            _clients.Remove(clientId);
            OnClientDisconnectCallback?.Invoke(clientId);
        }
    }

    public class NetworkClient
    {
        public NetworkObject PlayerObject = null!;
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        internal uint GlobalObjectIdHash;

        public bool IsPlayerObject { get; set; }

        public void Spawn(bool destroyWithScene = false)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer)
                throw new NotServerException("Only the server can spawn network objects.");
            foreach (NetworkBehaviour behaviour in gameObject.GetComponents<NetworkBehaviour>())
                behaviour.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
    }

    public class NotServerException : Exception
    {
        public NotServerException(string message) : base(message) { }
    }

    // Inert here: a ServerRpc method runs as a plain local call on the host.
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }
}
