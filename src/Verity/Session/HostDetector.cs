/*
 * Works out whether the local game is the host from NetworkManager.Singleton and caches it in
 * IsHost. It logs the role only on the first call and whenever the role changes.
 */
using Unity.Netcode;

namespace Verity.Session
{
    public static class HostDetector
    {
        public static bool IsHost { get; private set; }

        private static bool _lastRole;
        private static bool _hasReportedRole;

        public static void RefreshRole()
        {
            NetworkManager nm = NetworkManager.Singleton;
            // A missing manager or one that is not listening counts as not host.
            bool isHost = nm != null && nm.IsListening && (nm.IsHost || nm.IsServer);
            IsHost = isHost;

            if (!_hasReportedRole || _lastRole != isHost)
            {
                _hasReportedRole = true;
                _lastRole = isHost;
                VerityPlugin.Log?.LogInfo("[Verity] Role determined: " + (IsHost ? "HOST (runs Ollama)" : "CLIENT/NOT YET CONNECTED"));
            }
        }
    }
}
