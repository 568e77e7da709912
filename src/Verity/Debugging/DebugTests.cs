/*
 * Runs on-demand diagnostics as coroutines on one DebugTests MonoBehaviour and reports each step
 * to the BepInEx log. Each public entry point goes through RunTest, which finds or creates the
 * runner, refuses to start while another test is running, and hands the routine to Wrap. Wrap
 * prints start and done banners and owns the single-test flag. The listening tests subscribe to
 * VoiceListener.UtteranceHeard and set DebugHold for their window. The Ollama test links an async
 * call to a coroutine through a callback and a flag it polls each frame. The command tests call
 * CommandExecutor directly, without voice or AI.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Unity.Netcode;
using UnityEngine;
using Verity.Audio;
using Verity.Commands;
using Verity.Config;
using Verity.Entity;
using Verity.Networking;
using Verity.Ollama;
using Verity.Session;
using Verity.Voice;

namespace Verity.Debugging
{
    /// <summary>
    /// On-demand diagnostics triggered from the Lethal Config menu. Each test logs a clear
    /// banner to the BepInEx log so you can read exactly where the pipeline breaks.
    /// </summary>
    public class DebugTests : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, or by RunTest when no runner is cached. It is the only runner that tests
        /// start on.
        /// </summary>
        public static DebugTests Instance { get; private set; }

        /// <summary>
        /// Used for the wake-word and transcription listening windows, and as the maximum wait for
        /// the voice to load in TTS Status.
        /// </summary>
        private const float ListenWindowSeconds = 20f;
        private const string OllamaTestMessage = "Reply with one short sentence saying hello.";
        private const string TtsTestLine = "Hello, this is Verity. If you can hear this, my voice is working.";

        /// <summary>
        /// This is the single-test guard. Wrap sets it and clears it in its finally block, and
        /// RunTest reads it before queueing a new test.
        /// </summary>
        private bool _running;
        private string _runningName;

        private void Awake()
        {
            // If more than one runner awakens, the last one to do so becomes Instance.
            Instance = this;
        }

        // ------------------------------------------------------------------ Entry points

        public static void SystemInfoTest() => RunTest("System Info", t => t.SystemInfoRoutine());
        public static void WakeWordTest() => RunTest("Wake Word (Vosk)", t => t.WakeWordRoutine());
        public static void TranscriptionTest() => RunTest("Transcription", t => t.TranscriptionRoutine());
        public static void OllamaTest() => RunTest("Ollama", t => t.OllamaRoutine());
        public static void TtsStatusTest() => RunTest("TTS Status", t => t.TtsStatusRoutine());
        public static void TtsSpeakTest() => RunTest("TTS Speak", t => t.TtsSpeakRoutine());

        /// <summary>
        /// Each command test builds a ParsedCommand with a null argument, the same shape the
        /// command path receives, so it exercises only CommandExecutor.
        /// </summary>
        public static void LightsOnTest() => RunTest("Lights On", t => t.CommandRoutine("LightsOn", new ParsedCommand(CommandType.LightsOn, null)));
        public static void LightsOffTest() => RunTest("Lights Off", t => t.CommandRoutine("LightsOff", new ParsedCommand(CommandType.LightsOff, null)));
        public static void FaceMadTest() => RunTest("Face Mad", t => t.CommandRoutine("FaceMad", new ParsedCommand(CommandType.FaceMad, null)));
        public static void CheckScrapTest() => RunTest("Check Scrap", t => t.CommandRoutine("CheckScrap", new ParsedCommand(CommandType.CheckScrap, null)));

        // ------------------------------------------------------------------ Machinery

        private static void RunTest(string name, Func<DebugTests, IEnumerator> routine)
        {
            // Lookup order: the cached Instance first, then any DebugTests already in the scene,
            // and only then a new holder object.
            if (Instance == null)
            {
                Instance = FindObjectOfType<DebugTests>();
            }

            if (Instance == null)
            {
                // Should not normally happen, but recover by spawning a holder object.
                VerityPlugin.Log.LogWarning("[Verity][Test] Debug test runner wasn't found - creating one now.");
                var go = new GameObject("VerityDebugTestRunner");
                Instance = go.AddComponent<DebugTests>();
                // DontDestroyOnLoad keeps the created runner, and any coroutine on it, alive
                // across scene loads.
                DontDestroyOnLoad(go);
            }

            // Only one test runs at a time. A second press logs which test is blocking and returns
            // without queueing anything.
            if (Instance._running)
            {
                VerityPlugin.Log.LogWarning($"[Verity][Test] '{Instance._runningName}' is still running - wait for it to finish, then press '{name}' again.");
                return;
            }

            // routine(Instance) only creates the iterator; none of its body runs until the
            // coroutine steps it. Wrap yields that iterator as a nested coroutine, so the "done"
            // banner waits for the whole test.
            Instance.StartCoroutine(Instance.Wrap(name, routine(Instance)));
        }

        /// <summary>
        /// Wrapper for every test: it marks the runner busy, brackets the body with uppercase
        /// banners, and always resets the state in finally.
        /// </summary>
        private IEnumerator Wrap(string name, IEnumerator body)
        {
            _running = true;
            _runningName = name;
            try
            {
                LogSection(name.ToUpperInvariant() + " - start");
                yield return body;
                // Logged only after the body's iterator has run to its end.
                LogSection(name.ToUpperInvariant() + " - done");
            }
            finally
            {
                // This finally block is the only place that clears the busy flag. It also releases
                // DebugHold, so a listening test's hold cannot outlast the wrapper, even though
                // those routines reset it themselves.
                _running = false;
                _runningName = null;
                if (VoiceListener.Instance != null)
                {
                    VoiceListener.Instance.DebugHold = false;
                }
            }
        }

        // ------------------------------------------------------------------ Tests

        private IEnumerator SystemInfoRoutine()
        {
            Log("Verity version: 1.1.0");
            Log("PluginRoot: " + PathHelper.PluginRoot);
            Log($"SystemPromptOverridePath: {PathHelper.SystemPromptOverridePath} | exists: {File.Exists(PathHelper.SystemPromptOverridePath)}");
            Log($"Ollama: {VerityConfig.GetOllamaBaseUrl()} | model: {VerityConfig.OllamaModel.Value} | message limit: {VerityConfig.MessageLimit.Value}");
            Log($"Trigger words: {string.Join(", ", VerityConfig.GetTriggerWords())} | sensitivity: {VerityConfig.TriggerSensitivity.Value:0.00}");

            NetworkManager nm = NetworkManager.Singleton;
            // The live role is worked out in order: no manager gives "missing"; not listening
            // gives "not listening yet"; host or server gives HOST; anything else gives CLIENT. It
            // is logged next to HostDetector.IsHost so the two can be compared.
            string role = nm == null ? "NetworkManager missing"
                        : !nm.IsListening ? "network not listening yet"
                        : nm.IsHost || nm.IsServer ? "HOST"
                        : "CLIENT";
            Log($"Is host: {HostDetector.IsHost} | live NetworkManager role: {role}");

            var hub = VerityNetworkManager.Instance;
            // LocalVersionOk is a nullable result: no value means the host has not answered, true
            // means the versions match, and false means they differ.
            Log($"Verity network hub spawned: {hub != null}" + (hub != null ? " | version check with host: " + (hub.LocalVersionOk.HasValue ? (hub.LocalVersionOk.Value ? "OK (same version)" : "MISMATCH") : "not answered yet") : ""));
            Log($"Your location: {UsageGuard.DescribeLocalPlayerLocation()}");

            // FindBestAnchor returns the chosen anchor and, through out parameters, its name and
            // every candidate it considered. The candidates are printed even when a match is
            // found.
            var anchor = ShipLocator.FindBestAnchor(out string anchorName, out List<string> candidates);
            Log("Ship anchor match: " + (anchor != null ? anchorName : "NONE FOUND"));
            foreach (var c in candidates)
            {
                Log("  candidate seen: " + c);
            }

            Log($"Verity's body present in the ship: {VerityEntity.Instance != null}");

            var vl = VoiceListener.Instance;
            Log($"Voice listener present: {vl != null}");
            if (vl != null)
            {
                Log($"Wake word engine: Vosk (SpeechRecognitionAPI) | hooked: {vl.VoskHooked}");
                // The reported engine comes from the listener's live state, not just the config
                // checkbox. When Whisper isn't hooked, the note explains why Vosk is shown.
                Log($"Transcription engine: {(vl.UsingVoskForTranscription ? "Vosk (SpeechRecognitionAPI)" : "Whisper (PySpeech)")} " +
                    $"| LethalConfig 'UseVoskForTranscription' = {VerityConfig.UseVoskForTranscription.Value} | Whisper hooked: {vl.WhisperHooked}" +
                    (vl.WhisperHooked ? "" : " (Vosk is being used as the fallback)"));
            }
            Log("For TTS details press 'TTS Status'.");
            // The routine finishes in its first step; the yield break only makes it an iterator
            // that Wrap can run.
            yield break;
        }

        private IEnumerator WakeWordRoutine()
        {
            // Example: if the trigger words are verdi and verity, this prints: Say "verdi" or
            // "verity" now (20 second window).
            Log($"Say \"{string.Join("\" or \"", VerityConfig.GetTriggerWords())}\" now ({ListenWindowSeconds:0} second window).");
            Log("(Vosk reports a sentence once you pause, so say it, then stop talking for a moment.)");

            VoiceListener listener = VoiceListener.Instance;
            if (listener == null)
            {
                Log("Voice listener isn't running - nothing to test. Verity re-creates it automatically within a couple of seconds: press the button again, and look in the BepInEx log for a 'voice listener' error or for the line 'Trigger words: ... | wake word: Vosk' printed when it starts.");
                yield break;
            }
            if (!listener.VoskHooked)
            {
                Log("Vosk (SpeechRecognitionAPI) isn't hooked - the wake word can't work. See the startup errors in the log.");
                yield break;
            }

            // These locals are captured by the handler below and updated from inside it. The
            // polling loop reads matched to stop early.
            bool heardAnything = false;
            bool matched = false;
            float best = 0f;
            Action<string, TriggerMatch, SpeechSource> handler = (text, match, source) =>
            {
                // Whisper results come through the same event, so anything not from Vosk is
                // ignored here.
                if (source != SpeechSource.Vosk)
                {
                    return;
                }

                heardAnything = true;
                Log($"Vosk heard: \"{text}\"" + (match.Found ? $"  <- trigger '{match.Trigger}' (heard '{match.Heard}', similarity {match.Score:0.00})" : ""));
                if (match.Found)
                {
                    matched = true;
                    // Keeps the highest score among matches. The loop stops at the next 0.25 s
                    // check after a match, so usually only one or two are recorded.
                    best = Mathf.Max(best, match.Score);
                }
            };

            // The hold is set before subscribing and released right after unsubscribing, so it
            // covers exactly the listening window.
            listener.DebugHold = true;
            listener.UtteranceHeard += handler;
            // waited adds nominal 0.25 s steps, so the window is at most 80 waits. It ends early
            // once a trigger matches.
            for (float waited = 0f; waited < ListenWindowSeconds && !matched; waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            listener.UtteranceHeard -= handler;
            listener.DebugHold = false;

            // There are three outcomes: a match, speech with no match (Vosk's text was logged
            // above for spelling), or no Vosk output at all.
            if (matched)
            {
                Log($"RESULT: wake word DETECTED (similarity {best:0.00}).");
            }
            else if (heardAnything)
            {
                Log("RESULT: Vosk heard speech, but none of it matched a trigger word. Lower TriggerSensitivity or add the spelling Vosk produced (above) to TriggerWords.");
            }
            else
            {
                Log("RESULT: Vosk reported no speech at all. Check SpeechRecognitionAPI's own log lines (model loaded? microphone active in voice chat?).");
            }
        }

        private IEnumerator TranscriptionRoutine()
        {
            VoiceListener listener = VoiceListener.Instance;
            if (listener == null)
            {
                Log("Voice listener isn't running - nothing to test. Verity re-creates it automatically within a couple of seconds: press the button again, and look in the BepInEx log for a 'voice listener' error or for the line 'Trigger words: ... | wake word: Vosk' printed when it starts.");
                yield break;
            }

            // Test the engine the next command would actually use.
            SpeechSource engine = listener.UsingVoskForTranscription ? SpeechSource.Vosk : SpeechSource.Whisper;
            Log($"Engine under test: {engine} (change it with the 'UseVoskForTranscription' checkbox). Say anything now ({ListenWindowSeconds:0} second window).");
            if (engine == SpeechSource.Whisper)
            {
                Log("(Whisper is slower and works in chunks - speak, pause, and give it a few seconds.)");
            }

            string transcript = null;
            float started = Time.unscaledTime;
            Action<string, TriggerMatch, SpeechSource> handler = (text, match, source) =>
            {
                if (source != engine)
                {
                    return;
                }

                // Only the first non-blank text is kept; later utterances in the window are
                // ignored. Unscaled time keeps the timing correct when the game's timeScale
                // changes.
                if (transcript == null && !string.IsNullOrWhiteSpace(text))
                {
                    transcript = text;
                    // Example: the button is pressed at unscaled time 100.0 and text arrives at
                    // 103.4, so the log reads "3.4s after you pressed the button".
                    Log($"{engine} produced its text {Time.unscaledTime - started:0.0}s after you pressed the button.");
                }
            };

            listener.DebugHold = true;
            listener.UtteranceHeard += handler;
            for (float waited = 0f; waited < ListenWindowSeconds && transcript == null; waited += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
            }
            listener.UtteranceHeard -= handler;
            listener.DebugHold = false;

            if (string.IsNullOrWhiteSpace(transcript))
            {
                Log($"RESULT: {engine} produced nothing. " +
                    (engine == SpeechSource.Whisper
                        ? "Check PySpeech's log lines (is its Whisper backend running?), or tick UseVoskForTranscription to compare."
                        : "Check SpeechRecognitionAPI's log lines."));
            }
            else
            {
                Log("RESULT: transcribed \"" + transcript + "\"");
            }
        }

        private IEnumerator OllamaRoutine()
        {
            // Only the host talks to Ollama, so a client stops here with an explanation.
            if (!HostDetector.IsHost)
            {
                Log("You are a CLIENT: Ollama runs only on the host and your local Ollama settings are ignored. Run this test as the host.");
                yield break;
            }

            Log("Calling " + VerityConfig.GetOllamaBaseUrl() + "/api/chat with model '" + VerityConfig.OllamaModel.Value + "' (no system prompt, up to 45 s)...");

            string reply = null;
            string error = null;
            bool done = false;
            float started = Time.unscaledTime;

            // The async method returns at its first await. The callback sets reply, error and
            // done, and the loop below polls done once per frame.
            RunOllamaTestAsync(OllamaTestMessage, (r, e) => { reply = r; error = e; done = true; });

            // The coroutine has no timeout of its own. It ends because RunOllamaTestAsync always
            // calls onDone, either with the reply or with the exception message after the 45 s
            // cancellation.
            while (!done)
            {
                yield return null;
            }

            float elapsed = Time.unscaledTime - started;
            // A blank reply counts as a failure even without an exception. In that case error is
            // null and "empty reply" is shown.
            if (string.IsNullOrWhiteSpace(reply))
            {
                Log($"RESULT: FAILED after {elapsed:0.0}s - {error ?? "empty reply"}. Is Ollama running, is the IP/port right, and is the model name installed? (Use 'List available Ollama models'.)");
            }
            else
            {
                Log($"RESULT: Ollama replied in {elapsed:0.0}s: \"{reply.Trim()}\"");
            }
        }

        /// <summary>
        /// async void, so the caller cannot await it. Every exception, including the cancellation
        /// after 45 s, is caught and passed to onDone as its message.
        /// </summary>
        private async void RunOllamaTestAsync(string userText, Action<string, string> onDone)
        {
            try
            {
                var client = new OllamaClient();
                var messages = new List<ChatMessage> { new ChatMessage("user", userText) };
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    // The list holds only one user message, with no system prompt. The empty
                    // callback discards the streamed pieces, and only the final returned reply is
                    // reported.
                    string reply = await client.StreamChatAsync(messages, _ => { }, cts.Token);
                    onDone(reply, null);
                }
            }
            catch (Exception e)
            {
                onDone(null, e.Message);
            }
        }

        private IEnumerator TtsStatusRoutine()
        {
            VerityNetworkManager hub = VerityNetworkManager.Instance;
            GameObject hubObject = hub != null ? hub.gameObject : null;
            // The status report from VerityTts is printed first; the repair steps below run only
            // for the specific gaps they check.
            foreach (string line in VerityTts.DescribeStatus(hubObject))
            {
                Log(line);
            }

            bool attemptedRepair = false;

            // First repair: only when the hub exists, TTS-Company is present and the hub has no
            // audio source. The attachment is checked up to 20 times over 5 s.
            if (hub != null && VerityTts.IsTtsCompanyPresent && !VerityTts.HasAudioSource(hubObject))
            {
                Log("Audio source missing on the hub - asking TTS-Company to add it...");
                VerityTts.EnsureAudioSource(hubObject);
                for (float waited = 0f; waited < 5f && !VerityTts.HasAudioSource(hubObject); waited += 0.25f)
                {
                    yield return new WaitForSeconds(0.25f);
                }
                Log(VerityTts.HasAudioSource(hubObject)
                    ? "  -> audio source is now attached."
                    : "  -> still missing after 5 s. TTS-Company's networking (LethalNetworkAPI) may not be connected yet - are you in a lobby?");
                attemptedRepair = true;
            }

            // Second repair: restarts the voice preload and checks every 0.5 s for up to 20 s,
            // which is 40 checks.
            if (VerityTts.IsTtsCompanyPresent && !VerityTts.IsVoiceReady)
            {
                Log("Voice not loaded yet - restarting the load and waiting up to 20 s...");
                VerityTts.BeginPreload();
                for (float waited = 0f; waited < ListenWindowSeconds && !VerityTts.IsVoiceReady; waited += 0.5f)
                {
                    yield return new WaitForSeconds(0.5f);
                }
                Log(VerityTts.IsVoiceReady
                    ? "  -> voice '" + VerityTts.ActiveVoiceName + "' is now loaded."
                    : "  -> voice still not loaded. Last problem: " + (VerityTts.LastError ?? "none reported"));
                attemptedRepair = true;
            }

            // If either repair ran, the test points to TTS Speak. Otherwise it reports ready only
            // when the voice is loaded, the hub exists and the audio source is attached.
            Log(attemptedRepair
                ? "RESULT: attempted repairs above - run 'TTS Speak' to test the sound."
                : (VerityTts.IsVoiceReady && hub != null && VerityTts.HasAudioSource(hubObject)
                    ? "RESULT: TTS-Company looks ready - run 'TTS Speak' to test the sound."
                    : "RESULT: see the lines above for what is missing."));
        }

        private IEnumerator TtsSpeakRoutine()
        {
            VerityNetworkManager hub = VerityNetworkManager.Instance;
            // Audio plays through the hub's GameObject, so there is nothing to speak from without
            // it.
            if (hub == null)
            {
                Log("Verity's network hub isn't spawned (you need to be in a lobby, e.g. on the ship) - TTS-Company plays audio through that object.");
                yield break;
            }

            if (!VerityTts.IsTtsCompanyPresent)
            {
                Log("TTS-Company isn't usable: " + VerityTts.ResolveError);
                yield break;
            }

            GameObject hubObject = hub.gameObject;
            // Both positions are logged so distance from the hub can be judged, since playback is
            // spatial.
            Log($"Hub position: {hubObject.transform.position}; your position: {(GameNetworkManager.Instance?.localPlayerController != null ? GameNetworkManager.Instance.localPlayerController.transform.position.ToString() : "unknown")}");
            Log($"Voice ready: {VerityTts.IsVoiceReady} (using '{VerityTts.ActiveVoiceName}') | audio source attached: {VerityTts.HasAudioSource(hubObject)}");

            // If Speak returns false, the test ends. The error shown is LastError if set,
            // otherwise ResolveError, otherwise a generic pointer to the log.
            if (!VerityTts.Speak(hubObject, TtsTestLine))
            {
                Log("RESULT: sending the line to TTS-Company FAILED: " + (VerityTts.LastError ?? VerityTts.ResolveError ?? "see the error above"));
                yield break;
            }
            Log("Sent \"" + TtsTestLine + "\" to TTS-Company with voice '" + VerityTts.ActiveVoiceName + "'. Watching its state...");

            // TTS-Company generates first (Piper), then plays. Helps show which stage (if any) fails.
            float waited = 0f;
            // Starting from an empty string means the first non-empty state is always logged;
            // after that, only changes are logged, each stamped with the elapsed time.
            string lastState = "";
            bool sawBusy = false;
            while (waited < 45f)
            {
                yield return new WaitForSeconds(0.25f);
                waited += 0.25f;

                string state = VerityTts.ObjectState(hubObject);
                if (state != lastState)
                {
                    Log($"  TTS-Company state: {state} (+{waited:0.0}s)");
                    lastState = state;
                }

                bool busy = VerityTts.IsBusy(hubObject);
                if (busy)
                {
                    sawBusy = true;
                }
                // The loop stops when busy was seen and has cleared (finished playing), when busy
                // was never seen after 15 s (never started), or at the 45 s cap. Example: busy
                // from 0.5 s to 6.0 s ends the loop at the 6.0 s check.
                if ((sawBusy && !busy) || (!sawBusy && waited > 15f))
                {
                    break;
                }
            }

            // The verdict depends only on whether busy was ever seen, so a run that was still busy
            // at 45 s also reports success.
            Log(sawBusy
                ? "RESULT: TTS-Company generated and played the line. If you heard nothing, you may be far from the hub (spatial audio) or have game volume/voice effects turned down."
                : "RESULT: TTS-Company never started generating. Press 'TTS Status' - the usual causes are a missing voice file, the audio source not attached, or the Piper server not started (see TTS-Company's own log lines).");
        }

        private IEnumerator CommandRoutine(string label, ParsedCommand cmd)
        {
            // The whole routine runs in one frame; it yields only so that Wrap can run it.
            Log("Note: lights and scrap are server-authoritative - run this as the host for a full test.");
            try
            {
                // Runs the command directly, with no voice or model involved. "OK" means only that
                // Execute returned without throwing; an exception is reported as FAILED with its
                // message.
                CommandExecutor.Execute(cmd);
                Log("RESULT: " + label + " invoked OK (watch the ship / chat; the BepInEx log says which path was used).");
            }
            catch (Exception e)
            {
                Log("RESULT: " + label + " FAILED - " + e.Message);
            }
            yield break;
        }

        // ------------------------------------------------------------------ Logging helpers

        private static void Log(string msg)
        {
            // Every test line carries this prefix, so a test's output can be filtered out of the
            // shared BepInEx log.
            VerityPlugin.Log.LogInfo("[Verity][Test] " + msg);
        }

        private static void LogSection(string title)
        {
            VerityPlugin.Log.LogInfo("[Verity][Test] ===== " + title + " =====");
        }
    }
}
