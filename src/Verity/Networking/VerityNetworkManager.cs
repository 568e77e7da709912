/*
 * Registers a runtime-built network prefab with Netcode and spawns one hub object from it on the
 * host, which then replicates to clients. RegisterNetworkPrefab builds a hidden, inactive template
 * that carries a NetworkObject with a fixed hash and a VerityNetworkManager, then registers it
 * with the current NetworkManager. EnsureSpawned runs on the host or server only; it instantiates
 * and spawns a copy of the template. On every peer, OnNetworkSpawn records the static instance and
 * starts retrying to attach a TTS audio source; the server also hooks client disconnects and
 * starts an Ollama warm-up. Each frame the hub follows the Verity body or the local player, and
 * its RPCs and helpers forward to VerityNet.
 */
using System.Reflection;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Verity.Audio;
using Verity.Entity;
using Verity.Ollama;

namespace Verity.Networking;

/// <summary>
/// NetworkBehaviour on the Verity network hub prefab.
/// One instance persists for the full game session.
/// </summary>
public class VerityNetworkManager : NetworkBehaviour
{
    /// <summary>
    /// Fixed identity written into the prefab's NetworkObject. Every peer registers this same
    /// value, so clients can match the hub that the host spawns.
    /// </summary>
    private const uint RuntimePrefabHash = 1457617553u;

    private static GameObject _networkPrefab;
    private static bool _prefabRegistered;
    private static NetworkManager _registeredManager;
    private static VerityNetworkManager _instance;
    public static VerityNetworkManager Instance => _instance;

    // ── Prefab registration ──────────────────────────────────────────────

    public static void RegisterNetworkPrefab()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null) return;

        // Registration is remembered per NetworkManager, so a different NetworkManager instance
        // registers the same template again.
        if (_prefabRegistered && _registeredManager == nm)
            return;

        // Cleared before trying, so a failure below leaves the hub marked as unregistered.
        _prefabRegistered = false;

        try
        {
            if (_networkPrefab == null)
            {
                _networkPrefab = new GameObject("VerityNetworkManagerPrefab");
                // The template stays inactive and hidden, so its components do not start. Only
                // instantiated copies are activated.
                _networkPrefab.SetActive(false);
                _networkPrefab.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(_networkPrefab);

                var no = _networkPrefab.AddComponent<NetworkObject>();
                // The hash is written before AddNetworkPrefab, which registers the prefab under
                // it.
                SetGlobalObjectIdHash(no, RuntimePrefabHash);
                _networkPrefab.AddComponent<VerityNetworkManager>();
            }

            nm.AddNetworkPrefab(_networkPrefab);
            _registeredManager = nm;
            _prefabRegistered = true;
            VerityPlugin.Log.LogInfo("[Verity] Registered Verity network prefab.");
        }
        catch (System.Exception ex)
        {
            VerityPlugin.Log.LogError($"[Verity] Failed to register network prefab: {ex}");
            _prefabRegistered = false;
            _registeredManager = null;
        }
    }

    private static void SetGlobalObjectIdHash(NetworkObject obj, uint hash)
    {
        // The hash field is non-public, so it is written through reflection. A missing field
        // throws, and RegisterNetworkPrefab catches and logs that, leaving the prefab
        // unregistered.
        FieldInfo field = typeof(NetworkObject).GetField(
            "GlobalObjectIdHash",
            BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null)
            throw new System.MissingFieldException(typeof(NetworkObject).FullName, "GlobalObjectIdHash");
        field.SetValue(obj, hash);
    }

    /// <summary>Host ensures the hub instance exists and is networkable. Clients load via prefab hash.</summary>
    public static void EnsureSpawned()
    {
        NetworkManager nm = NetworkManager.Singleton;
        if (nm == null || !nm.IsListening) return;

        // Runs on clients as well as the host, so each peer registers the prefab before the host's
        // spawn reaches it.
        RegisterNetworkPrefab();

        if (_instance != null) return;
        // Only the host or server creates the hub. Clients receive it through replication and set
        // _instance in OnNetworkSpawn.
        if (!nm.IsHost && !nm.IsServer) return;
        if (_networkPrefab == null || !_prefabRegistered) return;

        try
        {
            var go = Object.Instantiate(_networkPrefab);
            go.name = "VerityNetworkManager";
            // The copy clears the template's hidden flags and is activated before Spawn replicates
            // it.
            go.hideFlags = HideFlags.None;
            go.SetActive(true);
            Object.DontDestroyOnLoad(go);
            go.GetComponent<NetworkObject>().Spawn();
            _instance = go.GetComponent<VerityNetworkManager>();
            VerityPlugin.Log.LogInfo("[Verity] Spawned network hub on host.");
        }
        catch (System.Exception ex)
        {
            VerityPlugin.Log.LogError($"[Verity] Failed to spawn network hub: {ex}");
        }
    }

    // ── Network lifecycle ────────────────────────────────────────────────

    public override void OnNetworkSpawn()
    {
        // Runs on every peer, so clients get their Instance here rather than in EnsureSpawned.
        _instance = this;

        if (IsServer && NetworkManager.Singleton != null)
            NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        // Failures are logged and swallowed, so the audio routine and warm-up below still start.
        try { VerityNet.OnHubSpawned(IsServer); }
        catch (System.Exception ex)
        {
            VerityPlugin.Log.LogWarning($"[Verity] Version check deferred: {ex.Message}");
        }

        StartCoroutine(AddTtsAudioSourceRoutine());
        if (IsServer)
        {
            try
            {
                // The returned result is not awaited, so this catch only sees exceptions raised
                // synchronously by the call.
                new OllamaClient().WarmUpAsync();
            }
            catch (System.Exception ex)
            {
                VerityPlugin.Log.LogInfo($"[Verity] Ollama warm-up not started: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Retries attaching TTS-Company's audio source to the hub in the background,
    /// warning if it never appears.
    /// </summary>
    private System.Collections.IEnumerator AddTtsAudioSourceRoutine()
    {
        // Waits add up, so attempts happen about 1.5, 5.5, 13.5, 28.5 and 58.5 seconds after
        // spawn. The loop ends early as soon as a source is present.
        float[] delays = { 1.5f, 4f, 8f, 15f, 30f };
        foreach (float delay in delays)
        {
            yield return new WaitForSeconds(delay);
            if (VerityTts.HasAudioSource(gameObject)) yield break;
            VerityTts.EnsureAudioSource(gameObject);
        }

        // Checked once more because the loop never checks the result of its last EnsureAudioSource
        // call.
        if (!VerityTts.HasAudioSource(gameObject))
        {
            VerityPlugin.Log.LogWarning(
                "[Verity] TTS-Company never attached its audio source to Verity's hub. "
                    + "Use the 'TTS Status' debug button.");
        }
    }

    /// <summary>
    /// Moves the hub, and any audio source attached to it, onto the Verity body when one exists,
    /// otherwise onto the local player. With neither present, the position is left unchanged.
    /// </summary>
    private void LateUpdate()
    {
        VerityEntity entity = VerityEntity.Instance;
        if (entity != null)
        {
            transform.position = entity.transform.position;
            return;
        }

        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        if (local != null)
            transform.position = local.transform.position;
    }

    private void OnClientDisconnected(ulong clientId)
    {
        // Subscribed only on the server, so disconnects are forwarded only there.
        VerityNet.OnClientDisconnected(clientId);
    }

    public override void OnNetworkDespawn()
    {
        // On clients, where the handler was never added, removing it has no effect.
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
        // Clears the static only while it still points at this hub.
        if (_instance == this)
            _instance = null;
    }

    /// <summary>
    /// Both version members only forward to VerityNet.
    /// </summary>
    public bool? LocalVersionOk => VerityNet.LocalVersionOk;

    public bool IsVersionVerifiedWithHost() => VerityNet.IsVersionAcceptable();

    // ── session RPCs ─────────────────────────────────────────────────────

    [ServerRpc(RequireOwnership = false)]
    public void RequestSessionServerRpc(string username)
    {
        // RequireOwnership = false lets any client call these RPCs. The body runs on the server
        // and forwards to VerityNet.
        VerityNet.RequestSession(username);
    }

    [ServerRpc(RequireOwnership = false)]
    public void RequestAndSubmitServerRpc(string username, string transcript)
    {
        VerityNet.RequestAndSubmit(username, transcript);
    }

    [ServerRpc(RequireOwnership = false)]
    public void SubmitTranscriptServerRpc(string username, string transcript)
    {
        VerityNet.SubmitTranscript(username, transcript);
    }

    [ServerRpc(RequireOwnership = false)]
    public void CancelSessionServerRpc()
    {
        VerityNet.CancelSession();
    }

    /// <summary>
    /// These are plain server-side helpers that delegate to VerityNet; they are not RPCs.
    /// </summary>
    public void SendReply(ulong targetClientId, string spokenText)
    {
        VerityNet.SendReply(targetClientId, spokenText);
    }

    public void SendErrorAndRelease(ulong targetClientId, string message)
    {
        VerityNet.SendErrorAndRelease(targetClientId, message);
    }

    public void BroadcastFace(Verity.Entity.VerityFaceState state)
    {
        VerityNet.BroadcastFace(state);
    }

    public void BroadcastAnnouncement(string message)
    {
        VerityNet.BroadcastAnnouncement(message);
    }
}
