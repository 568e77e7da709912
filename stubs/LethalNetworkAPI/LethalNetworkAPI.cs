// Stand-in for LethalNetworkAPI: named messages delivered in this process. The host is the server
// and the only client here (client 0), so a message to another client id has no handler to reach.
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace LethalNetworkAPI
{
    public sealed class LNetworkMessage<TData>
    {
        private static readonly Dictionary<string, LNetworkMessage<TData>> Registry = new Dictionary<string, LNetworkMessage<TData>>();

        private Action<TData, ulong>? _onServerReceived;
        private Action<TData>? _onClientReceived;

        private LNetworkMessage() { }

        /// <summary>Connecting to a name that is already connected adds the handlers to that message.</summary>
        public static LNetworkMessage<TData> Connect(string identifier, Action<TData, ulong>? onServerReceived = null,
            Action<TData>? onClientReceived = null)
        {
            if (!Registry.TryGetValue(identifier, out LNetworkMessage<TData>? message))
                Registry[identifier] = message = new LNetworkMessage<TData>();
            message._onServerReceived += onServerReceived;
            message._onClientReceived += onClientReceived;
            return message;
        }

        /// <summary>Reaches the server's handler with this client's id as the sender.</summary>
        public void SendServer(TData data) => _onServerReceived?.Invoke(data, Connected().LocalClientId);

        public void SendClient(TData data, ulong clientGuid)
        {
            if (clientGuid == ServerOnly().LocalClientId)
                _onClientReceived?.Invoke(data);
        }

        public void SendClients(TData data)
        {
            ServerOnly();
            _onClientReceived?.Invoke(data);
        }

        private static NetworkManager Connected() =>
            LethalNetworkAPI.Utils.LNetworkUtils.IsConnected ? NetworkManager.Singleton
                : throw new InvalidOperationException("Not connected to a lobby.");

        private static NetworkManager ServerOnly() =>
            Connected().IsServer ? NetworkManager.Singleton
                : throw new InvalidOperationException("Only the server can send to clients.");
    }
}

namespace LethalNetworkAPI.Utils
{
    public static class LNetworkUtils
    {
        public static bool IsConnected => NetworkManager.Singleton != null && NetworkManager.Singleton.IsListening;
        public static bool IsHostOrServer => NetworkManager.Singleton.IsHost || NetworkManager.Singleton.IsServer;
    }
}
