using System;
using LethalNetworkAPI;
using LethalNetworkAPI.Utils;
using UnityEngine;
using Verity.Entity;
using Verity.Ollama;
using Verity.Session;
using Verity.Voice;

namespace Verity.Networking
{
    /// <summary>
    /// All of Verity's network messaging, built on LethalNetworkAPI.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Every exchange is a named message:
    /// <list type="bullet">
    /// <item><description>Client -&gt; host is a <b>request</b>: the host learns the sender's
    ///   client id from the message itself, and every request payload leads with the sender's
    ///   Verity version.</description></item>
    /// <item><description>Host -&gt; everyone is a <b>broadcast</b> (face, announcements).</description></item>
    /// <item><description>Host -&gt; one client is a <b>reply</b>: every response targets an
    ///   explicit client id, so the pairing of request and reply is visible at the call site.</description></item>
    /// </list>
    /// </para>
    /// Single sequential usage is enforced by <see cref="UsageGuard"/> on the host.
    /// </remarks>
    public static class VerityNet
    {
        // Prefix for every message name.
        private const string Prefix = "Verity.msg.";

        // Field separator for multi-part payloads (the API's single send/receive carries one
        // value). A unit-separator control character is outside anything a speech transcript
        // contains, unlike an ordinary delimiter character which a username could plausibly
        // hold.
        private const char Sep = '\u001f';

        /// <summary>
        /// Field separators in these shapes are Sep, not "|".
        /// </summary>
        private static LNetworkMessage<string> _handshake;           // client -> host : "{Version}"
        private static LNetworkMessage<string> _requestSession;      // client -> host : "{Version}|{Username}"
        private static LNetworkMessage<string> _requestAndSubmit;    // client -> host : "{Version}|{Username}|{Transcript}"
        private static LNetworkMessage<string> _submitTranscript;    // client -> host : "{Version}|{Username}|{Transcript}"
        private static LNetworkMessage<string> _cancelSession;       // client -> host : empty
        private static LNetworkMessage<string> _handshakeResult;     // host -> client : "{0|1}|{HostVersion}"
        private static LNetworkMessage<string> _sessionApproved;     // host -> client : empty
        private static LNetworkMessage<string> _sessionDenied;       // host -> client : "{Reason}"
        private static LNetworkMessage<string> _reply;               // host -> client : spoken reply
        private static LNetworkMessage<string> _privateNotice;       // host -> client : error/notice
        private static LNetworkMessage<string> _face;                // host -> everyone : face state
        private static LNetworkMessage<string> _announce;            // host -> everyone : chat line

        private static bool _initialized = false;

        /// <summary>
        /// Tri-state version handshake result for THIS client: null = not answered yet, true =
        /// the host confirmed the same version, false = a mismatch. Only a confirmed mismatch
        /// makes <see cref="IsVersionAcceptable"/> return false.
        /// </summary>
        public static bool? LocalVersionOk { get; private set; }

        /// <summary>True once the message objects exist.</summary>
        public static bool IsInitialized => _initialized;

        /// <summary>
        /// Creates the named messages. Runs once; later calls do nothing.
        /// </summary>
        public static void Init()
        {
            if (_initialized)
            {
                return;
            }

            _handshake         = LNetworkMessage<string>.Connect(Prefix + "Handshake",        OnHandshake);
            _requestSession    = LNetworkMessage<string>.Connect(Prefix + "RequestSession",   OnRequestSession);
            _requestAndSubmit  = LNetworkMessage<string>.Connect(Prefix + "RequestAndSubmit", OnRequestAndSubmit);
            _submitTranscript  = LNetworkMessage<string>.Connect(Prefix + "SubmitTranscript", OnSubmitTranscript);
            _cancelSession     = LNetworkMessage<string>.Connect(Prefix + "CancelSession",    OnCancelSession);

            // A null first handler means the host does nothing with these messages. Only the
            // client callback is registered.
            _handshakeResult   = LNetworkMessage<string>.Connect(Prefix + "HandshakeResult",  null, OnHandshakeResult);
            _sessionApproved   = LNetworkMessage<string>.Connect(Prefix + "SessionApproved",  null, OnSessionApproved);
            _sessionDenied     = LNetworkMessage<string>.Connect(Prefix + "SessionDenied",    null, OnSessionDenied);
            _reply             = LNetworkMessage<string>.Connect(Prefix + "Reply",            null, OnReply);
            _privateNotice     = LNetworkMessage<string>.Connect(Prefix + "PrivateNotice",    null, OnPrivateNotice);
            _face              = LNetworkMessage<string>.Connect(Prefix + "Face",             null, OnFace);
            _announce          = LNetworkMessage<string>.Connect(Prefix + "Announce",         null, OnAnnounce);

            _initialized = true;
            VerityPlugin.Log.LogInfo("[Verity] Messaging ready (LethalNetworkAPI).");
        }

        /// <summary>
        /// Called on hub-scene start: resets the per-lobby handshake result and kicks off the
        /// version handshake from non-host clients.
        /// </summary>
        public static void OnHubSpawned(bool isHost)
        {
            // A NEW lobby resets the handshake result, so a mismatch in an earlier lobby does
            // not carry over. Host needs no handshake - it IS the reference version.
            _lastHandshakeAttempt = -100f;
            // The host is marked acceptable immediately. A client starts as unanswered, which
            // IsVersionAcceptable treats as allowed.
            LocalVersionOk = isHost ? true : null;
            if (!isHost)
            {
                // The lobby may be reached before this send can succeed. IsVersionAcceptable keeps
                // retrying while no answer has arrived.
                SendHandshake();
            }
        }

        /// <summary>
        /// Fires on the HOST when any client drops - releases the single-usage lock if that
        /// client was mid-session so the next player doesn't have to wait.
        /// </summary>
        public static void OnClientDisconnected(ulong clientId)
        {
            UsageGuard.ForceReleaseIfHolder(clientId);
        }

        // -------------------- Client -> host requests --------------------

        /// <summary>Version handshake, sent on join (hub-scene start).</summary>
        public static void SendHandshake()
        {
            _lastHandshakeAttempt = Time.unscaledTime;
            // Failure is not shown to the player because the periodic retry covers it.
            SendToHost(_handshake, "1.1.0", "check the version with the host", reportFailure: false);
        }

        /// <summary>False only once the host has reported a version mismatch. While still
        /// unanswered the handshake is re-sent, at most once every 5 seconds, so a handshake
        /// attempt that got lost is retried instead of staying unanswered forever.</summary>
        public static bool IsVersionAcceptable()
        {
            // The retry is throttled by unscaled time, so it still fires while the game is paused
            // or time-scaled.
            if (!LocalVersionOk.HasValue && !LNetworkUtils.IsHostOrServer
                && Time.unscaledTime - _lastHandshakeAttempt > 5f)
            {
                SendHandshake();
            }
            // An unanswered handshake counts as acceptable. Only an explicit "0" from the host
            // blocks.
            return LocalVersionOk != false;
        }

        // Time of the last handshake sent; the initial value lets the first poll send at once.
        private static float _lastHandshakeAttempt = -100f;

        /// <summary>Client -> host: "I want to use Verity as {Username}". Approval
        /// (single-usage gate + "are you in the ship?") arrives as Verity.msg.SessionApproved
        /// or Verity.msg.SessionDenied.</summary>
        public static bool RequestSession(string username)
        {
            return SendToHost(_requestSession, Join("1.1.0", username), "ask to use Verity");
        }

        /// <summary>Client -> host: transcript AND session request in one message, for when an
        /// earlier approval may have lapsed. Still subject to the full gate.</summary>
        public static bool RequestAndSubmit(string username, string transcript)
        {
            return SendToHost(_requestAndSubmit, Join("1.1.0", username, transcript), "send your request");
        }

        /// <summary>Client -> host: a normal transcript from the already-approved holder.</summary>
        public static bool SubmitTranscript(string username, string transcript)
        {
            return SendToHost(_submitTranscript, Join("1.1.0", username, transcript), "send your request");
        }

        /// <summary>Client -> host: "I opened my mic but said nothing" - releases the lock
        /// immediately instead of keeping everyone else blocked. No-op on the host's side if
        /// the caller wasn't actually holding it.</summary>
        public static void CancelSession()
        {
            // reportFailure: false - this also runs on the listen host (releasing its own locally
            // applied hold), where "not connected" is the normal case.
            SendToHost(_cancelSession, string.Empty, "release Verity", reportFailure: false);
        }

        /// <summary>
        /// Returns false on any failure so the caller can stop waiting for a reply. With
        /// reportFailure, the player also sees why.
        /// </summary>
        private static bool SendToHost(LNetworkMessage<string> message, string data, string what, bool reportFailure = true)
        {
            try
            {
                if (message == null)
                {
                    throw new InvalidOperationException("Verity's messaging isn't initialized.");
                }
                if (!LNetworkUtils.IsConnected)
                {
                    throw new InvalidOperationException("not connected to a lobby");
                }
                // SendServer targets the host, and the host's handler receives this machine's id
                // as senderId.
                message.SendServer(data);
                return true;
            }
            catch (Exception ex)
            {
                // Reported to the player so a failed request doesn't just go silent.
                VerityPlugin.Log.LogError("[Verity] Could not " + what + ": " + ex.Message);
                if (reportFailure)
                {
                    ChatBridge.ShowPrivateChat("Verity couldn't reach the host to " + what + " (" + ex.Message + ").");
                    VoiceListener.Instance?.OnReplyFailed();
                }
                return false;
            }
        }

        // -------------------- Host-side message handlers --------------------

        private static void OnHandshake(string clientVersion, ulong senderId)
        {
            try
            {
                // This is an exact string match, so any difference in build number counts as a
                // mismatch.
                bool match = clientVersion == "1.1.0";
                if (!match)
                {
                    VerityPlugin.Log.LogWarning(string.Format(
                        "[Verity] Client {0} is on Verity {1}; the host is on {2}.",
                        senderId, clientVersion, "1.1.0"));
                }
                // The result payload is "1" or "0", then Sep, then the host's version, which the
                // client shows on mismatch.
                ToClient(_handshakeResult, senderId, (match ? "1" : "0") + Sep + "1.1.0");
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError(string.Format("[Verity] Handshake handler failed: {0}", ex));
            }
        }

        private static void OnRequestSession(string payload, ulong senderId)
        {
            try
            {
                // Split pads missing fields, so a short payload yields an empty version and is
                // refused rather than throwing.
                string[] parts = Split(payload, 2);
                if (DenyIfBadVersion(parts[0], senderId))
                {
                    return;
                }

                // The session is granted here. It ends with SendReply, SendErrorAndRelease,
                // cancel, disconnect or FailRequest.
                if (UsageGuard.TryBeginSession(senderId, out UsageDenyReason deny))
                {
                    ToClient(_sessionApproved, senderId, string.Empty);
                }
                else
                {
                    ToClient(_sessionDenied, senderId, DescribeDenyReason(deny));
                }
            }
            catch (Exception ex)
            {
                FailRequest(senderId, "RequestSession", ex);
            }
        }

        private static void OnRequestAndSubmit(string payload, ulong senderId)
        {
            try
            {
                // With a limit of 3, any separator beyond the second stays inside the transcript
                // field.
                string[] parts = Split(payload, 3);
                if (DenyIfBadVersion(parts[0], senderId))
                {
                    return;
                }

                // Same gate as RequestSession. A denied request never reaches Ollama.
                if (!UsageGuard.TryBeginSession(senderId, out UsageDenyReason deny))
                {
                    ToClient(_sessionDenied, senderId, DescribeDenyReason(deny));
                    return;
                }

                // HandleTranscript is async void and returns at its first await. Later failures
                // are handled inside it, not by FailRequest.
                OllamaPipelineHost.Instance.HandleTranscript(senderId, parts[1], parts[2]);
            }
            catch (Exception ex)
            {
                FailRequest(senderId, "RequestAndSubmit", ex);
            }
        }

        private static void OnSubmitTranscript(string payload, ulong senderId)
        {
            try
            {
                string[] parts = Split(payload, 3);
                if (DenyIfBadVersion(parts[0], senderId))
                {
                    return;
                }

                // The approval may have lapsed before the transcript arrived - only run
                // Ollama for the client that currently holds the session.
                if (!UsageGuard.IsActiveUser(senderId))
                {
                    // A session denial, not a notice, is sent so the client's listener follows its
                    // normal denial path.
                    ToClient(_sessionDenied, senderId, "Your Verity session expired before your request arrived. Say her name again.");
                    return;
                }

                OllamaPipelineHost.Instance.HandleTranscript(senderId, parts[1], parts[2]);
            }
            catch (Exception ex)
            {
                FailRequest(senderId, "SubmitTranscript", ex);
            }
        }

        private static void OnCancelSession(string _, ulong senderId)
        {
            try
            {
                // Only the sender id is passed, so a client can only end a session it holds.
                UsageGuard.EndSession(senderId);
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError(string.Format("[Verity] CancelSession handler failed: {0}", ex));
            }
        }

        private static bool DenyIfBadVersion(string clientVersion, ulong senderId)
        {
            if (clientVersion == "1.1.0")
            {
                return false;
            }
            VerityPlugin.Log.LogWarning(string.Format(
                "[Verity] Refused a request from client {0}: version {1} (host is {2}).",
                senderId, clientVersion, "1.1.0"));
            ToClient(_sessionDenied, senderId,
                "Your Verity version (" + clientVersion + ") doesn't match the host's (1.1.0). Install the same version to use her.");
            return true;
        }

        /// <summary>
        /// A handler exception must not leave the requester waiting for a reply that never
        /// comes (and the usage lock held meanwhile): release the slot and tell the client.
        /// </summary>
        private static void FailRequest(ulong senderId, string handler, Exception ex)
        {
            VerityPlugin.Log.LogError(string.Format("[Verity] {0} handler failed: {1}", handler, ex));
            // The slot is released before notifying, so the next player is not blocked by this
            // failure.
            UsageGuard.EndSession(senderId);
            ToClient(_privateNotice, senderId, "Verity hit an internal error on the host. Check the host's BepInEx log.");
        }

        private static string DescribeDenyReason(UsageDenyReason reason)
        {
            switch (reason)
            {
                case UsageDenyReason.NotInShip:   return "You need to be inside the ship to talk to Verity.";
                case UsageDenyReason.AlreadyInUse: return "Someone else is already talking to Verity right now.";
                case UsageDenyReason.HostUnreachable: return "Verity's host connection isn't available right now.";
                default:                            return "Verity couldn't process that right now.";
            }
        }

        // -------------------- Host -> client / everyone responses --------------------

        /// <summary>Host -> the client whose request produced this reply. Releases the
        /// server-side usage slot too - the reply is the natural end of a session. An empty
        /// reply text is legitimate (command-only response, nothing to speak).</summary>
        public static void SendReply(ulong targetClientId, string spokenText)
        {
            // The reply is sent before the release, and ToClient never throws, so the slot is
            // freed even if sending fails.
            ToClient(_reply, targetClientId, spokenText ?? string.Empty);
            UsageGuard.EndSession(targetClientId);    // releases the server-side usage slot too
        }

        /// <summary>Host -> one client: an error/notice (bad version, not in ship, Ollama
        /// unreachable, ...). Also releases the slot - every exit path after approval must.</summary>
        public static void SendErrorAndRelease(ulong targetClientId, string message)
        {
            ToClient(_privateNotice, targetClientId, message ?? string.Empty);
            UsageGuard.EndSession(targetClientId);
        }

        /// <summary>Host -> everyone: entity face state.</summary>
        public static void BroadcastFace(VerityFaceState state)
        {
            ToEveryone(_face, ((int)state).ToString());
        }

        /// <summary>Host -> everyone: a system chat announcement (host online/offline, usage).</summary>
        public static void BroadcastAnnouncement(string message)
        {
            ToEveryone(_announce, message ?? string.Empty);
        }

        private static void ToClient(LNetworkMessage<string> message, ulong clientId, string data)
        {
            try
            {
                // A send failure is logged and swallowed, so callers can always go on to release
                // the slot.
                message.SendClient(data, clientId);
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError(string.Format(
                    "[Verity] Could not send a message to client {0}: {1}", clientId, ex.Message));
            }
        }

        private static void ToEveryone(LNetworkMessage<string> message, string data)
        {
            try
            {
                // On a non-host this returns without sending.
                if (!LNetworkUtils.IsHostOrServer)
                {
                    // Only the host broadcasts; a client call is logged and ignored.
                    VerityPlugin.Log.LogWarning("[Verity] Only the host can broadcast this - it was not sent (run it as host).");
                    return;
                }
                message.SendClients(data);
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError("[Verity] Could not broadcast a message: " + ex.Message);
            }
        }

        // -------------------- Client-side message handlers (argument shapes per LethalNetworkAPI) --------------------

        private static void OnHandshakeResult(string data)
        {
            // Padding guarantees parts[1] exists, though it may be empty.
            string[] parts = Split(data, 2);
            bool match = parts[0] == "1";
            LocalVersionOk = match;
            if (match)
            {
                return;
            }
            VerityPlugin.Log.LogError("[Verity] Version mismatch! Host is running " + parts[1]
                + ", you are running 1.1.0. Update Verity to match.");
            ChatBridge.ShowPrivateChat("Version mismatch: the host runs Verity " + parts[1]
                + " and you run 1.1.0. Verity is disabled for you until you install the same version.");
        }

        private static void OnSessionApproved(string _)
        {
            VoiceListener.Instance?.OnSessionApproved();
        }

        private static void OnSessionDenied(string reason)
        {
            VoiceListener.Instance?.OnSessionDenied(reason);
        }

        private static void OnReply(string spokenText)
        {
            VoiceListener.Instance?.OnReply(spokenText);
        }

        private static void OnPrivateNotice(string message)
        {
            ChatBridge.ShowPrivateChat(message);
            VoiceListener.Instance?.OnReplyFailed();
        }

        private static void OnFace(string data)
        {
            // A non-numeric payload is ignored. Any integer is cast to the enum without a range
            // check.
            if (int.TryParse(data, out int state))
            {
                VerityEntity.Instance?.SetFace((VerityFaceState)state);
            }
        }

        private static void OnAnnounce(string message)
        {
            ChatBridge.AddSystemChatMessage(message);
        }

        // -------------------- Multi-part payload helpers --------------------

        private static string Join(params string[] fields)
        {
            for (int i = 0; i < fields.Length; i++)
            {
                fields[i] = (fields[i] ?? string.Empty).Replace(Sep, ' ');
            }
            return string.Join(Sep.ToString(), fields);
        }

        /// <summary>Splits a payload into exactly <paramref name="count"/> fields, padding any
        /// missing trailing fields with empty strings (a malformed payload then fails validation
        /// naturally instead of throwing).</summary>
        private static string[] Split(string payload, int count)
        {
            // The count limit makes the last field absorb any extra separators instead of
            // producing more parts.
            string[] parts = (payload ?? string.Empty).Split(new[] { Sep }, count);
            if (parts.Length == count)
            {
                return parts;
            }
            var padded = new string[count];
            for (int i = 0; i < count; i++)
            {
                padded[i] = i < parts.Length ? parts[i] : string.Empty;
            }
            return padded;
        }
    }
}
