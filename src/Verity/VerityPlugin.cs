/*
 * BepInEx entry point for the mod. Awake publishes the static Instance and Log, then starts each
 * subsystem in its own try block so a failure is logged and the later ones still start: config,
 * messaging, the LethalConfig menu, the system prompt, Harmony patches, the scene hook, voice
 * components and TTS preload. Update drains the main-thread queue every frame, rechecks the voice
 * listener every 2 seconds and refreshes networking every 0.5 seconds. Scene loads also trigger a
 * refresh. OnDestroy removes the scene hook and the patches.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Verity.Audio;
using Verity.Config;
using Verity.Debugging;
using Verity.Networking;
using Verity.Ollama;
using Verity.Session;
using Verity.Voice;

namespace Verity
{
    /// <summary>
    /// BepInEx will not load this plugin unless every hard dependency listed below is present.
    /// </summary>
    [BepInPlugin("yourname.lethalcompany.verity", "Verity", "1.1.0")]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("JS03.SpeechRecognitionAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("JS03.PySpeech", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("LethalNetworkAPI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("PixelIndieDev_TTSCompany", BepInDependency.DependencyFlags.HardDependency)]
    public class VerityPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Kept so OnDestroy can remove exactly the patches this instance applied.
        /// </summary>
        private Harmony? _harmony;
        /// <summary>
        /// Unscaled-time deadlines that start at 0, so the first Update runs both the voice check
        /// and the network refresh.
        /// </summary>
        private float _nextNetworkRefresh;
        private float _nextVoiceCheck;
        /// <summary>
        /// Counts re-creations after startup; it never resets, so self-healing stops after five for
        /// the plugin's lifetime.
        /// </summary>
        private int _voiceHealAttempts;

        public static VerityPlugin Instance { get; private set; } = null!;
        public static ManualLogSource Log { get; private set; } = null!;

        private void Awake()
        {
            // Set before anything else because the steps below, and ChatBridge, log through
            // VerityPlugin.Log.
            Instance = this;
            Log = base.Logger;

            try
            {
                VerityConfig.Bind(Config);
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] Config binding failed: {ex}");
            }

            try
            {
                VerityNet.Init();
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] Messaging setup failed - Verity cannot talk to the host: {ex}");
            }

            try
            {
                LethalConfigSetup.Register();
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] LethalConfig menu registration failed: {ex}");
            }

            try
            {
                // The prompt text comes from SystemPromptLoader, meaning the override file first
                // and then the embedded resource.
                OllamaPipelineHost.Instance.LoadSystemPrompt(SystemPromptLoader.Load());
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] System prompt failed to load: {ex}");
            }

            try
            {
                _harmony = new Harmony("yourname.lethalcompany.verity");
                // PatchAll applies every Harmony patch class found in this assembly.
                _harmony.PatchAll();
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] Harmony patching failed - Verity will not spawn and commands will not work: {ex}");
            }

            SceneManager.sceneLoaded += OnSceneLoaded;

            // initial = true creates the listener without counting toward the five re-creation
            // attempts.
            EnsureVoiceComponents(true);

            try
            {
                VerityTts.BeginPreload();
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] TTS voice preload failed to start: {ex}");
            }

            Log.LogInfo("Verity v1.1.0 loaded.");
        }

        private void EnsureVoiceComponents(bool initial)
        {
            try
            {
                if (VoiceListener.Instance == null)
                {
                    if (!initial)
                    {
                        // After five re-creations a missing listener is left missing instead of
                        // being rebuilt every two seconds.
                        if (_voiceHealAttempts >= 5)
                            return;

                        _voiceHealAttempts++;
                        Log.LogWarning($"[Verity] The voice listener was missing (attempt {_voiceHealAttempts}/5) - re-creating it. " +
                                       "If this repeats, look above for an error from Verity's voice listener starting up.");
                    }

                    // A VoiceListener component can still be attached while Instance is null, so
                    // that component is destroyed before a fresh one is added.
                    VoiceListener existing = GetComponent<VoiceListener>();
                    if (existing != null)
                        Destroy(existing);

                    gameObject.AddComponent<VoiceListener>();
                }

                // Added only when there is neither a DebugTests Instance nor a component on this
                // object, so repeated checks do not stack copies.
                if (DebugTests.Instance == null && GetComponent<DebugTests>() == null)
                    gameObject.AddComponent<DebugTests>();
            }
            catch (Exception ex)
            {
                Log.LogError($"[Verity] Voice listener failed to start: {ex}");
            }
        }

        private void Update()
        {
            // Runs first each frame, so actions posted from other threads execute on the main
            // thread before the periodic checks.
            UnityMainThread.Pump();

            // unscaledTime keeps these timers running while the game's time scale is changed or
            // set to zero.
            if (Time.unscaledTime >= _nextVoiceCheck)
            {
                _nextVoiceCheck = Time.unscaledTime + 2f;
                EnsureVoiceComponents(false);
            }

            if (Time.unscaledTime < _nextNetworkRefresh)
                return;

            // Schedules the next refresh 0.5 s ahead; at 60 fps that is roughly every 30th frame.
            _nextNetworkRefresh = Time.unscaledTime + 0.5f;
            RefreshNetworking();
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Refreshing on load means a new scene does not wait up to half a second for the next
            // timed refresh in Update.
            RefreshNetworking();
        }

        private static void RefreshNetworking()
        {
            NetworkManager networkManager = NetworkManager.Singleton;
            // Without a Netcode NetworkManager there is nothing to register or spawn yet.
            if (networkManager == null)
                return;

            // Prefab registration and role detection run on every refresh; spawning waits until
            // the NetworkManager is listening.
            VerityNetworkManager.RegisterNetworkPrefab();
            HostDetector.RefreshRole();

            if (networkManager.IsListening)
                VerityNetworkManager.EnsureSpawned();
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            // UnpatchAll with this instance's Id removes only the patches made under that Id,
            // leaving other Harmony patches in place.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
