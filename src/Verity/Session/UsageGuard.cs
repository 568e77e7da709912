/*
 * Lets one client at a time hold Verity, and only while that player is inside the ship. The holder
 * is a single nullable client ID: a different client is refused while it is set, and only the
 * holder can clear it. To find a player, it tries connected clients, then the round's player list,
 * then the local player. A player counts as inside when flagged in the elevator or hangar room, or
 * when inside the inner-room collider read by reflection. The same test drives a diagnostic string
 * for the local player.
 */
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;

namespace Verity.Session
{
    public static class UsageGuard
    {
        /// <summary>
        /// Null means free; a value is the client currently holding the session.
        /// </summary>
        private static ulong? _activeUserClientId;

        public static bool TryBeginSession(ulong clientId, out UsageDenyReason reason)
        {
            reason = UsageDenyReason.NotInShip;
            if (!IsPlayerInsideShip(clientId)) { reason = UsageDenyReason.NotInShip; return false; }
            // The holder asking again succeeds and keeps the lock.
            if (_activeUserClientId.HasValue && _activeUserClientId.Value != clientId) { reason = UsageDenyReason.AlreadyInUse; return false; }
            _activeUserClientId = clientId;
            return true;
        }
        public static bool IsActiveUser(ulong clientId) => _activeUserClientId.HasValue && _activeUserClientId.Value == clientId;
        /// <summary>
        /// Any other client's call does nothing; comparing a null holder with a client ID is false.
        /// </summary>
        public static void EndSession(ulong clientId) { if (_activeUserClientId == clientId) _activeUserClientId = null; }
        public static void ForceReleaseIfHolder(ulong clientId) => EndSession(clientId);

        /// <summary>
        /// True when the given player counts as inside the ship: in the elevator, in the
        /// hangar ship room, or inside the ship's inner-room bounds.
        /// </summary>
        public static bool IsPlayerInsideShip(ulong clientId)
        {
            PlayerControllerB controller = FindController(clientId);
            if (controller == null) return false;
            return IsInsideShip(controller, out _);
        }

        /// <summary>
        /// Human-readable summary of what is seen for the local player, to answer
        /// "why am I treated as outside the ship?".
        /// </summary>
        public static string DescribeLocalPlayerLocation()
        {
            PlayerControllerB c = GameNetworkManager.Instance?.localPlayerController;
            if (c == null) return "local player controller not found yet (are you in a lobby?)";
            bool inShip = IsInsideShip(c, out bool? inBounds);
            return $"isInElevator={c.isInElevator}, isInHangarShipRoom={c.isInHangarShipRoom}, "
                   + $"isInsideFactory={c.isInsideFactory}, inside ship-room bounds={(inBounds.HasValue ? inBounds.Value.ToString() : "unknown")}, "
                   + $"position={c.transform.position} => counts as INSIDE THE SHIP: {inShip}";
        }

        private static bool IsInsideShip(PlayerControllerB controller, out bool? insideRoomBounds)
        {
            // Computed before the flag checks so the diagnostic always gets the bounds result,
            // even when a flag already decides.
            insideRoomBounds = IsInsideShipRoomBounds(controller);
            if (controller.isInElevator) return true;
            if (controller.isInHangarShipRoom) return true;
            // Unknown bounds (null) count as outside.
            return insideRoomBounds == true;
        }

        private static PlayerControllerB FindController(ulong clientId)
        {
            NetworkManager nm = NetworkManager.Singleton;
            try
            {
                // Exceptions from this lookup are swallowed so the next source is tried.
                if (nm != null && nm.ConnectedClients.TryGetValue(clientId, out NetworkClient client)
                    && client.PlayerObject != null)
                {
                    PlayerControllerB controller = client.PlayerObject.GetComponent<PlayerControllerB>();
                    if (controller != null) return controller;
                }
            }
            catch { }

            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor != null && sor.allPlayerScripts != null)
                    foreach (PlayerControllerB candidate in sor.allPlayerScripts)
                        if (candidate != null && candidate.actualClientId == clientId) return candidate;
            }
            catch { }

            PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
            // The last fallback only matches the local client's own ID.
            if (local != null && nm != null && nm.LocalClientId == clientId) return local;
            return null;
        }

        private static bool? IsInsideShipRoomBounds(PlayerControllerB controller)
        {
            try
            {
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return null;
                // Looks for a field first, then a property, public or not, so either form of the
                // member is found.
                System.Reflection.FieldInfo field = typeof(StartOfRound).GetField(
                    "shipInnerRoomBounds", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                object value = field != null ? field.GetValue(sor)
                    : typeof(StartOfRound).GetProperty("shipInnerRoomBounds",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(sor, null);
                // Anything other than a Collider, including null, yields null (unknown).
                if (!(value is Collider bounds)) return null;
                // Collider.bounds is the world-space axis-aligned box, so the test is against that
                // box rather than the collider's exact shape.
                return bounds.bounds.Contains(controller.transform.position);
            }
            catch { return null; }
        }
    }
}
