/*
 * Registers the mod's settings and diagnostic buttons with LethalConfig's in-game menu; nothing
 * appears there until Register is called. Each setting item wraps an existing VerityConfig entry,
 * so the menu reads and writes the same values the rest of the mod uses. Every item sets
 * RequiresRestart to false, so edits are expected to take effect while the game runs. The numbered
 * buttons call DebugTests' static entry points, which queue coroutines and log results to the
 * BepInEx log. One extra button asks Ollama for its installed models.
 */
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Verity.Debugging;
using Verity.Ollama;

namespace Verity.Config
{
    /// <summary>
    /// Builds the LethalConfig in-game settings menu.
    /// </summary>
    public static class LethalConfigSetup
    {
        /// <summary>
        /// Every diagnostic button shares the "Debug Tests" section and the "Run" label, so only
        /// the name, description and handler differ per call. The plain Action is wrapped in
        /// LethalConfig's GenericButtonHandler delegate type, which the button item requires.
        /// </summary>
        private static void AddTestButton(string name, string description, System.Action handler)
        {
            LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
                "Debug Tests",
                name,
                description,
                "Run",
                new GenericButtonOptions.GenericButtonHandler(handler)));
        }

        /// <summary>
        /// Adds every menu item in one pass: the Ollama settings, the voice and trigger settings,
        /// the follow-up and logging options, and then the test buttons.
        /// </summary>
        public static void Register()
        {
            // This description names the wake words and engines; keep it in step with the trigger
            // words and engine options if they change.
            LethalConfigManager.SetModDescription("Voice-activated ship AI. Say \"Verdi\" or \"Verity\" while inside the ship. Wake word: Vosk (SpeechRecognitionAPI). Transcription: Whisper (PySpeech) or Vosk. Voice: Piper (TTS-Company). Brain: Ollama (host only).");

            // --- Ollama (host only) ---
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(
                VerityConfig.OllamaIP, new TextInputFieldOptions { RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(
                VerityConfig.OllamaPort, new IntInputFieldOptions { RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(
                VerityConfig.OllamaModel, new TextInputFieldOptions { RequiresRestart = false }));
            // This is the only button outside "Debug Tests". It queries the configured Ollama
            // address and prints the model names, so the user can copy one into the Model text
            // field registered just above.
            LethalConfigManager.AddConfigItem(new GenericButtonConfigItem(
                "Ollama",
                "List available Ollama models",
                "Queries the configured Ollama address and prints installed models to the console/chat so you can copy one into the Model field above.",
                "Refresh",
                new GenericButtonOptions.GenericButtonHandler(OllamaModelList.RequestAndAnnounceInstalledModels)));
            // The slider limits the message limit to 4–200 in the menu; it does not check values
            // set elsewhere.
            LethalConfigManager.AddConfigItem(new IntSliderConfigItem(
                VerityConfig.MessageLimit,
                new IntSliderOptions { Min = 4, Max = 200, RequiresRestart = false }));

            // --- Voice / triggers ---
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(
                VerityConfig.UseVoskForTranscription, new BoolCheckBoxOptions { RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new TextInputFieldConfigItem(
                VerityConfig.TriggerWords, new TextInputFieldOptions { RequiresRestart = false }));
            // Sensitivity can be set from 0.5 to 1. The wake-word test compares its logged
            // similarity scores against this value and suggests lowering it when speech does not
            // match.
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                VerityConfig.TriggerSensitivity,
                new FloatSliderOptions { Min = 0.5f, Max = 1f, RequiresRestart = false }));

            // --- Follow-up window / diagnostics ---
            LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(
                VerityConfig.FollowUpWindowSeconds,
                new FloatSliderOptions { Min = 3f, Max = 20f, RequiresRestart = false }));
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(
                VerityConfig.DebugLogging, new BoolCheckBoxOptions { RequiresRestart = false }));

            // --- Debug tests ---
            AddTestButton("1. System Info", "Prints paths, host/client role, version check, ship anchor and which speech engines are hooked.", DebugTests.SystemInfoTest);
            AddTestButton("2. Wake Word (Vosk)", "Say \"Verdi\" or \"Verity\" within 20 seconds. Shows everything Vosk hears and whether it matched.", DebugTests.WakeWordTest);
            AddTestButton("3. Transcription", "Say anything within 20 seconds. Tests the engine selected by 'UseVoskForTranscription' (Whisper via PySpeech, or Vosk) and times it.", DebugTests.TranscriptionTest);
            AddTestButton("4. Ollama", "Host only: sends a short test message to the configured Ollama IP/port/model and times the reply.", DebugTests.OllamaTest);
            AddTestButton("5. TTS Status", "Full TTS-Company report (binding, voices found/loaded, voice file, audio source, hub state) and tries to repair what is missing.", DebugTests.TtsStatusTest);
            AddTestButton("6. TTS Speak", "Verity says a test line through TTS-Company from her ball. Stand in the ship, within ~35 m.", DebugTests.TtsSpeakTest);
            AddTestButton("7. Lights On", "Runs the Lights On command directly (no AI). Run as host.", DebugTests.LightsOnTest);
            AddTestButton("8. Lights Off", "Runs the Lights Off command directly (no AI). Run as host.", DebugTests.LightsOffTest);
            AddTestButton("9. Face Mad", "Runs the mad-face command directly; she turns happy again after 10 seconds.", DebugTests.FaceMadTest);
            AddTestButton("10. Check Scrap", "Runs the scrap check directly and posts the total (excluding held items) to everyone's chat.", DebugTests.CheckScrapTest);
        }
    }
}
