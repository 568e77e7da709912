using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using SpeechRecognitionAPI;
using UnityEngine;
using Verity.Audio;
using Verity.Config;
using Verity.Networking;

namespace Verity.Voice
{
    /// <summary>
    /// Local voice I/O, client side of the flow.
    /// Wake word: SpeechRecognitionAPI (Vosk).
    /// Transcript: PySpeech (Whisper), with Vosk as the fallback. Vosk is used for the
    /// transcript too when configured, or when PySpeech could not be hooked.
    /// While armed, the first usable utterance that arrives within the window is used.
    /// </summary>
    public class VoiceListener : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still points at this instance, so a
        /// newer listener is never unset by an older one being destroyed.
        /// </summary>
        public static VoiceListener Instance { get; private set; }
        public bool VoskHooked => _voskHooked;
        public bool WhisperHooked => _whisperHooked;

        /// <summary>
        /// When true, utterances are still reported to listeners but nothing reaches the
        /// pilot: no request, no session, no reply.
        /// </summary>
        public bool DebugHold { get; set; }

        private const float SessionRequestTimeout = 6f;
        private const float ReplyTimeout = 90f;
        // After the follow-up window first runs out, keep listening this much longer when
        // Whisper's transcript is the primary source: it transcribes clips of a few seconds,
        // and on a breath or comma it can end the utterance a beat early and deliver the
        // remainder as its own event.
        private const float WhisperExtraWaitSeconds = 4f;
        // How long before the trigger a Whisper utterance can have been heard and still
        // belong to the command.
        private const float WhisperLookBackSeconds = 1.5f;
        private const float NoticeCooldownSeconds = 3f;
        private const float EchoTailSeconds = 2f;
        private const float BusyPollInterval = 0.2f;

        /// <summary>
        /// Any utterance-heard listener gets the raw text, which trigger it matched (if any),
        /// and the query extracted after that trigger, so it can show that an utterance came
        /// in but found no trigger word. Fires for both engines when both are running; the
        /// source says which one the text came from.
        /// </summary>
        public event Action<string, TriggerMatch, SpeechSource> UtteranceHeard;

        /// <summary>
        /// Vosk also carries the transcript whenever PySpeech could not be hooked, whatever the
        /// config says, so there is always a transcript source as long as Vosk is hooked.
        /// </summary>
        public bool UsingVoskForTranscription => VerityConfig.UseVoskForTranscription.Value || !_whisperHooked;

        /// <summary>
        /// Listening until a trigger, AwaitingSession until the host grants the single-user
        /// session, Armed while collecting the request, WaitingForReply until the answer or a
        /// timeout.
        /// </summary>
        private enum State { Listening, AwaitingSession, Armed, WaitingForReply }
        private State _state = State.Listening;
        /// <summary>
        /// Starts far in the past so the echo window is not active at startup.
        /// </summary>
        private float _lastSpeakingAt = -100f;
        private float _stateSince;
        private float _armedUntil;
        private float _triggerAt;
        private string _voskFallback;          // Vosk's query, used if the Whisper transcript never arrives
        /// <summary>
        /// Starts far in the past so the first notice is always shown.
        /// </summary>
        private float _lastNoticeAt = -100f;
        private float _nextBusyPoll;
        /// <summary>
        /// Checked at every entry point because engine callbacks and posted main-thread work can
        /// still arrive after OnDestroy.
        /// </summary>
        private bool _destroyed;               // engine events can still fire after destroy
        private bool _loggedWhisperFallback;
        private EventHandler<SpeechRecognitionAPI.SpeechEventArgs> _voskHandler;
        private EventHandler<PySpeech.SpeechEventArgs> _whisperHandler;
        private bool _voskHooked;
        private bool _whisperHooked;
        /// <summary>
        /// Pairs of arrival time and text; kept so a Whisper clip that came in before the session
        /// was approved can still become the command.
        /// </summary>
        private readonly List<KeyValuePair<float, string>> _recentWhisper = new List<KeyValuePair<float, string>>();

        private void Awake()
        {
            _destroyed = false;
            Instance = this;
            try
            {
                // Each engine is hooked separately so one failing to load does not stop the other.
                _voskHandler = Speech.RegisterCustomHandler(OnVoskRecognized);
                _voskHooked = true;
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError($"[Verity] Could not hook SpeechRecognitionAPI (Vosk) - the trigger word will not work: {ex}");
            }
            try
            {
                _whisperHandler = PySpeech.Speech.RegisterCustomHandler(OnWhisperRecognized);
                _whisperHooked = true;
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError("[Verity] Could not hook PySpeech (Whisper) - Vosk will be used for transcription instead: " + ex.Message);
            }
            VerityPlugin.Log.LogInfo("[Verity] Trigger words: " + string.Join(", ", VerityConfig.GetTriggerWords())
                + " | wake word: Vosk | transcription: " + (UsingVoskForTranscription ? "Vosk (SpeechRecognitionAPI)" : "Whisper (PySpeech)"));
        }

        // Speech handlers may fire off the main thread. Everything Unity is hopped to the main thread.
        private void OnVoskRecognized(object sender, SpeechRecognitionAPI.SpeechEventArgs e) =>
            Enqueue(e?.Text, SpeechSource.Vosk);

        private void OnWhisperRecognized(object sender, PySpeech.SpeechEventArgs e) =>
            Enqueue(e?.Text, SpeechSource.Whisper);

        /// <summary>
        /// Whitespace-only results are dropped here, before any main-thread work is posted.
        /// </summary>
        private void Enqueue(string text, SpeechSource source)
        {
            if (_destroyed || string.IsNullOrWhiteSpace(text)) return;
            UnityMainThread.Post(() => HandleUtterance(text.Trim(), source));
        }

        private void HandleUtterance(string text, SpeechSource source)
        {
            if (_destroyed) return;
            // Match against the configured wake words regardless of which engine heard them.
            TriggerMatch match = TriggerMatcher.Match(text, VerityConfig.GetTriggerWords(), VerityConfig.TriggerSensitivity.Value);
            if (VerityConfig.DebugLogging.Value)
            {
                VerityPlugin.Log.LogInfo(match.Found
                    ? $"[Verity] {source} heard: \"{text}\" -> trigger '{match.Trigger}' (heard '{match.Heard}', score {match.Score:0.00}), query: \"{match.Query}\""
                    : $"[Verity] {source} heard: \"{text}\" (no trigger word)");
            }
            // Listeners are told about everything heard, even while the pilot isn't ready.
            try { UtteranceHeard?.Invoke(text, match, source); } catch (Exception ex) { VerityPlugin.Log.LogWarning($"[Verity] Utterance listener threw: {ex.Message}"); }
            // Returns after listeners are told, so debug mode still shows what was heard.
            if (DebugHold) return;
            // Hard ignore window: utterances for a while after Verity is speaking (covers TTS reverb).
            if (Time.unscaledTime - _lastSpeakingAt < EchoTailSeconds || IsVerityTalking())
            {
                if (VerityConfig.DebugLogging.Value) VerityPlugin.Log.LogInfo("[Verity] Ignored that utterance: Verity is (or just was) speaking.");
                return;
            }

            // Whisper text is never used to detect the trigger; it only supplies the transcript
            // once the session is armed.
            if (source == SpeechSource.Whisper)
            {
                RememberWhisper(text);
                // While armed, Whisper's transcript is the better one - the first utterance that
                // arrives within the window becomes the command.
                if (_state == State.Armed && !UsingVoskForTranscription)
                    TryUseWhisper(text, Time.unscaledTime);
                return;
            }

            switch (_state)
            {
                case State.Listening:
                    // Only Vosk text reaches here, so Vosk alone starts a command.
                    if (match.Found) OnTriggerHeard(match.Query);
                    break;
                case State.Armed:
                    if (UsingVoskForTranscription)
                    {
                        // With no trigger in this utterance, the whole text is taken as the
                        // request, since the trigger was already heard.
                        string query = match.Found ? match.Query : text;
                        if (string.IsNullOrWhiteSpace(query))
                        {
                            // They said the trigger word and then paused - keep waiting for their request.
                            _armedUntil = Time.unscaledTime + VerityConfig.FollowUpWindowSeconds.Value;
                        }
                        else
                        {
                            SubmitTranscript(query.Trim());
                        }
                    }
                    else if (string.IsNullOrWhiteSpace(_voskFallback))
                    {
                        // Whisper is the transcript source: latch Vosk's query as the fallback,
                        // submitted if Whisper delivers nothing before the window runs out.
                        string query = match.Found ? match.Query : text;
                        if (!string.IsNullOrWhiteSpace(query)) _voskFallback = query.Trim();
                    }
                    break;
            }
        }

        private void OnTriggerHeard(string voskQuery)
        {
            // Checked before anything is sent, so nothing goes to the host while the manager is
            // missing or the version check has not passed.
            if (!IsReady()) return;
            _triggerAt = Time.unscaledTime;
            _voskFallback = string.IsNullOrWhiteSpace(voskQuery) ? null : voskQuery.Trim();
            _loggedWhisperFallback = false;

            // If Vosk heard only the trigger with nothing after it, it falls through and asks for
            // a session so it can wait for the request.
            if (UsingVoskForTranscription && _voskFallback != null)
            {
                // Vosk path: no need to wait for Whisper - submit right now (1 round trip).
                VerityNetworkManager mgr = VerityNetworkManager.Instance;
                SetState(State.WaitingForReply);
                // Asks for the session and submits in one call, so the client skips
                // AwaitingSession and Armed.
                mgr.RequestAndSubmitServerRpc(GetLocalUsername(), _voskFallback);
                return;
            }

            SetState(State.AwaitingSession);
            VerityNetworkManager.Instance.RequestSessionServerRpc(GetLocalUsername());
        }

        private bool IsReady()
        {
            VerityNetworkManager mgr = VerityNetworkManager.Instance;
            if (mgr == null) { Notify("Verity's network connection isn't ready yet. Give it a moment after landing or joining."); return false; }
            if (!mgr.IsVersionVerifiedWithHost())
            {
                bool? ok = mgr.LocalVersionOk;
                // LocalVersionOk is three-state: false means a confirmed mismatch, and null is
                // treated as still syncing.
                Notify(ok == false ? "Your Verity version doesn't match the host's, so she is disabled for you. Install the same version." : "Verity is still syncing with the host. Try again in a moment.");
                return false;
            }
            return true;
        }

        // --- utterances that arrive while Whisper is the transcript source ---------------

        private void RememberWhisper(string text)
        {
            float now = Time.unscaledTime;
            _recentWhisper.Add(new KeyValuePair<float, string>(now, text));
            // Entries older than 12 seconds are dropped on each add, which is well beyond the
            // look-back needed.
            _recentWhisper.RemoveAll(p => now - p.Key > 12f); // keep the buffer bounded
        }

        /// <summary>
        /// Use a recent Whisper utterance as the transcript (Whisper mode). Either it names the
        /// trigger word - the query is the rest - or it is a bare phrase that arrived on the
        /// command's own clip. Returns false if it is too old or nothing usable was heard.
        /// </summary>
        private bool TryUseWhisper(string text, float heardAt)
        {
            // Example: trigger at t=10 accepts clips from t=8.5 on; a clip at t=8 is rejected.
            if (heardAt < _triggerAt - WhisperLookBackSeconds) return false; // predates this command: echo tail or a previous reply
            TriggerMatch match = TriggerMatcher.Match(text, VerityConfig.GetTriggerWords(), VerityConfig.TriggerSensitivity.Value);
            string query = match.Found ? match.Query : text.Trim();
            if (match.Found && string.IsNullOrWhiteSpace(query))
            {
                // The trigger word arrived on this clip but its words did not; keep waiting.
                _armedUntil = Time.unscaledTime + VerityConfig.FollowUpWindowSeconds.Value + WhisperExtraWaitSeconds;
                // Returns true without submitting, so the caller sees the state still Armed and
                // keeps scanning.
                return true;
            }
            if (string.IsNullOrWhiteSpace(query)) return false;
            SubmitTranscript(query);
            return true;
        }

        // --- server responses ---

        public void OnSessionApproved()
        {
            if (_destroyed) return;
            // A late approval for a command that already timed out or was reset is given back, so
            // the host does not hold the session for this player.
            if (_state != State.AwaitingSession)
            {
                VerityNetworkManager.Instance?.CancelSessionServerRpc(); // stale
                return;
            }
            SetState(State.Armed);
            float extra = UsingVoskForTranscription ? 0f : WhisperExtraWaitSeconds;
            // Example: a 5 second follow-up window in Whisper mode keeps the listener armed for 9
            // seconds.
            _armedUntil = Time.unscaledTime + VerityConfig.FollowUpWindowSeconds.Value + extra;

            if (!UsingVoskForTranscription)
            {
                // The command's audio may have arrived BEFORE the session did: it happens when the
                // pilot keeps talking past the trigger word.
                foreach (KeyValuePair<float, string> recent in new List<KeyValuePair<float, string>>(_recentWhisper))
                    if (TryUseWhisper(recent.Value, recent.Key) && _state != State.Armed) return;
            }

            // The tip is skipped when a Vosk fallback exists, since the request has already been
            // heard.
            if (_state == State.Armed && string.IsNullOrWhiteSpace(_voskFallback))
                ChatBridge.ShowLocalTip("Verity", "Listening...", isWarning: false);
        }

        public void OnSessionDenied(string reason)
        {
            if (_destroyed) return;
            ChatBridge.ShowPrivateChat(reason);
            ResetToListening();
        }

        public void OnReply(string spokenText)
        {
            if (_destroyed) return;
            // The state is reset before speaking, and the echo window set from the busy poll keeps
            // her own voice from retriggering.
            ResetToListening();
            if (string.IsNullOrWhiteSpace(spokenText)) return;
            VerityNetworkManager mgr = VerityNetworkManager.Instance;
            if (mgr == null || !VerityTts.Speak(mgr.gameObject, spokenText))
            {
                // Reports the speak-time error first, then the resolve error, then a generic
                // pointer.
                string why = VerityTts.LastError ?? VerityTts.ResolveError ?? "see the BepInEx log";
                ChatBridge.ShowPrivateChat($"Verity's voice isn't available ({why}). She said: {spokenText}");
            }
        }

        public void OnReplyFailed()
        {
            if (_destroyed) return;
            ResetToListening();
        }

        // --- state ---

        private void SubmitTranscript(string transcript)
        {
            VerityNetworkManager mgr = VerityNetworkManager.Instance;
            if (mgr == null)
            {
                Notify("Your request was heard, but the connection to the host isn't available.");
                // Instance is null here, so this call does nothing; the reset still frees the
                // local state.
                VerityNetworkManager.Instance?.CancelSessionServerRpc();
                ResetToListening();
                return;
            }
            SetState(State.WaitingForReply);
            mgr.SubmitTranscriptServerRpc(GetLocalUsername(), transcript);
        }

        private static bool IsVerityTalking()
        {
            VerityNetworkManager mgr = VerityNetworkManager.Instance;
            return mgr != null && VerityTts.IsBusy(mgr.gameObject);
        }

        private void Update()
        {
            // Polled (cheaply) rather than only checking right after HandleUtterance: a reply can
            // arrive while no utterance is being handled, and we must not re-arm onto our own voice.
            if (Time.unscaledTime >= _nextBusyPoll)
            {
                _nextBusyPoll = Time.unscaledTime + BusyPollInterval;
                // Refreshed every 0.2 seconds while TTS plays, so the two-second echo tail counts
                // from the end of speech.
                if (IsVerityTalking()) _lastSpeakingAt = Time.unscaledTime;
            }

            switch (_state)
            {
                case State.AwaitingSession:
                    if (Time.unscaledTime - _stateSince > SessionRequestTimeout)
                    {
                        Notify("The host didn't answer Verity's request in time. Check your connection to the host.");
                        VerityNetworkManager.Instance?.CancelSessionServerRpc();
                        ResetToListening();
                    }
                    break;
                case State.Armed:
                    if (Time.unscaledTime > _armedUntil)
                    {
                        // Vosk's fallback is submitted only in Whisper mode; in Vosk mode a
                        // request would already have been submitted when it was heard.
                        if (!UsingVoskForTranscription && !string.IsNullOrWhiteSpace(_voskFallback))
                        {
                            if (!_loggedWhisperFallback)
                            {
                                // Warns once per command, not on every frame.
                                _loggedWhisperFallback = true;
                                VerityPlugin.Log.LogWarning("[Verity] Whisper (PySpeech) produced no text in time - using Vosk's transcription for this request.");
                            }
                            SubmitTranscript(_voskFallback);
                        }
                        else
                        {
                            VerityNetworkManager.Instance?.CancelSessionServerRpc();
                            ResetToListening();
                        }
                    }
                    break;
                case State.WaitingForReply:
                    if (Time.unscaledTime - _stateSince > ReplyTimeout)
                    {
                        Notify("Verity took too long to answer. Is Ollama running on the host?");
                        VerityNetworkManager.Instance?.CancelSessionServerRpc();
                        ResetToListening();
                    }
                    break;
            }
        }

        private void SetState(State state) { _state = state; _stateSince = Time.unscaledTime; }
        /// <summary>
        /// Clearing the fallback stops a stale query from being submitted on the next command.
        /// </summary>
        private void ResetToListening() { if (_destroyed) return; _voskFallback = null; SetState(State.Listening); }

        private void Notify(string message)
        {
            VerityPlugin.Log.LogWarning("[Verity] " + message);
            // Every notice is logged, but chat only shows one every 3 seconds.
            if (Time.unscaledTime - _lastNoticeAt < NoticeCooldownSeconds) return;
            _lastNoticeAt = Time.unscaledTime;
            ChatBridge.ShowPrivateChat(message);
        }

        private static string GetLocalUsername()
        {
            PlayerControllerB pc = GameNetworkManager.Instance?.localPlayerController;
            // Falls back to "Unknown" when no local player exists, so the RPC always has a name.
            return pc != null ? pc.playerUsername : "Unknown";
        }

        private void OnDestroy()
        {
            _destroyed = true;
            try { if (_voskHandler != null) SpeechRecognitionAPI.Engine.SpeechRecognized -= _voskHandler; } catch { /* engine already torn down */ }
            _voskHandler = null;
            try
            {
                if (_whisperHandler != null)
                {
                    // Detached through reflection on PySpeech.Engine's event remover, since only
                    // registration is called directly here.
                    System.Reflection.MethodInfo remover = typeof(PySpeech.Speech).Assembly
                        .GetType("PySpeech.Engine")?.GetMethod("remove_SpeechRecognized", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    remover?.Invoke(null, new object[] { _whisperHandler });
                }
            }
            catch { /* engine already torn down */ }
            _whisperHandler = null;
            if (Instance == this) Instance = null;
        }
    }
}
