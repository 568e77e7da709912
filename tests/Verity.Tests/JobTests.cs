/*
 * End-to-end tests on the one shared game. Each test speaks lines to both speech engines, hands
 * transcripts straight to the pipeline host, sends network messages or presses LethalConfig
 * buttons, then reads the captured output from a mark taken beforehand. Tests that change shared
 * state restore it before they end: config values, the player's place or the player list. A later
 * test relies on Vosk being the transcriber and on the Ollama port being correct.
 */
using GameNetcodeStuff;
using LethalConfig;
using LethalNetworkAPI;
using UnityEngine;
using Verity.Config;
using Verity.Entity;
using Xunit;

namespace Verity.Tests
{
    /// <summary>One test a job, driven as a player and the example host drive it.</summary>
    public class JobTests
    {
        /// <summary>
        /// Game.Start is empty. Calling it makes C# run Game's static constructor, which builds the
        /// game once before the first test touches it.
        /// </summary>
        public JobTests() => Game.Start();

        private static PlayerControllerB Player => GameNetworkManager.Instance.localPlayerController;

        [Fact]
        public void AVoiceRequestIsAnsweredByTheModelAndSpokenFromTheHub()
        {
            int mark = Game.Say("verity what time is it");
            Assert.Contains(Game.Spoken("what time is it"), Game.WaitFor(mark, "[TTS-Company]"));
        }

        [Fact]
        public void TheTriggerWordAloneOpensAWindowForTheRequest()
        {
            // The wake word alone gets a Listening tip. The request then arrives two seconds later
            // and only on SpeechRecognitionAPI, the Vosk engine, and is still answered.
            int mark = Game.Say("verity");
            Assert.Contains("[Tip] Verity: Listening...", Game.WaitFor(mark, "[Tip]"));
            Game.RunFor(2f);
            SpeechRecognitionAPI.Engine.Recognize("tell me a joke");
            Assert.Contains(Game.Spoken("tell me a joke"), Game.WaitFor(mark, "[TTS-Company]"));
        }

        [Fact]
        public void WhisperSuppliesTheRequestAndVoskIsTheFallback()
        {
            // Switches transcription to Whisper (PySpeech). The finally block puts Vosk back for
            // the tests that follow.
            VerityConfig.UseVoskForTranscription.Value = false;
            try
            {
                int mark = Game.Say("verity");
                SpeechRecognitionAPI.Engine.Recognize("what is the date");
                PySpeech.Engine.Recognize("what day is it");
                // The two engines heard different requests, and the reply follows PySpeech's,
                // showing that Whisper's text wins.
                Assert.Contains(Game.Spoken("what day is it"), Game.WaitFor(mark, "[TTS-Company]"));

                mark = Game.Say("verity");
                // This time only Vosk gets text, so Whisper times out and the request falls back
                // to Vosk's words.
                Game.RunFor(1f);
                SpeechRecognitionAPI.Engine.Recognize("open the doors");
                string output = Game.WaitFor(mark, "[TTS-Company]");
                Assert.Contains("Whisper (PySpeech) produced no text in time", output);
                Assert.Contains(Game.Spoken("open the doors"), output);
            }
            finally
            {
                VerityConfig.UseVoskForTranscription.Value = true;
            }
        }

        [Fact]
        public void ARequestFromOutsideTheShipIsRefusedInChat()
        {
            Player.isInHangarShipRoom = false;
            // Clears the ship-room flag and moves the player 80 units out along z, so both say the
            // player is outside.
            Player.transform.position = new Vector3(0f, 0f, 80f);
            try
            {
                int mark = Game.Say("verity open the door");
                string output = Game.WaitFor(mark, "[Chat]");
                Assert.Contains("[Chat] Verity: You need to be inside the ship to talk to Verity.", output);
                // The refusal goes to chat only: nothing is spoken.
                Assert.DoesNotContain("[TTS-Company]", output);
            }
            finally
            {
                Player.isInHangarShipRoom = true;
                // ShipLevel.InsideShip returns the player to a spot inside the ship.
                Player.transform.position = ShipLevel.InsideShip;
            }
        }

        [Fact]
        public void WhenOllamaIsUnreachableThePlayerIsToldAndVerityListensAgain()
        {
            // Nothing listens on port 1. The port is restored right after the wait and before the
            // assert, so a failing assert cannot leave the other tests without Ollama.
            VerityConfig.OllamaPort.Value = 1;
            int mark = Game.Say("verity open up");
            string output = Game.WaitFor(mark, "[Chat]");
            VerityConfig.OllamaPort.Value = Game.OllamaPort;
            Assert.Contains("[Chat] Verity: Verity couldn't reach Ollama just now.", output);

            // An answer to the next request shows Verity went back to listening after the failure.
            mark = Game.Say("verity are you back");
            Assert.Contains(Game.Spoken("are you back"), Game.WaitFor(mark, "[TTS-Company]"));
        }

        [Fact]
        public void LightTagsSwitchTheShipLightsAndAreNotSpoken()
        {
            // Passing true includes inactive lights, so no ship light is missed.
            Light[] lights = GameObject.Find("HangarShip")!.transform.GetComponentsInChildren<Light>(true);
            // The tag is removed from the text, and only "Lights off." is spoken.
            Assert.Contains(Game.Spoken("Lights off."), Game.Think("Lights off. [[LIGHTS_OFF]]", "[TTS-Company]"));
            Assert.All(lights, l => Assert.False(l.enabled));
            // The tag still works in lower case and with spaces inside the brackets. The wait is
            // for the game's own message because nothing is spoken.
            Game.Think("[[ lights_on ]]", "[Game] Ship lights on.");
            Assert.All(lights, l => Assert.True(l.enabled));
        }

        [Fact]
        public void TheMadFaceTagShowsTheMadFaceForTenSeconds()
        {
            // The renderer's main texture is the face. Comparing references shows whether the mad
            // texture has replaced it.
            Material face = VerityEntity.Instance.GetComponent<MeshRenderer>().material;
            Texture happy = face.mainTexture!;
            Game.Think("Grr. [[FACE_MAD]]", "[TTS-Company]");
            Assert.NotSame(happy, face.mainTexture);
            Game.RunFor(9f);
            Assert.NotSame(happy, face.mainTexture);
            Game.RunFor(1.5f);
            // After 9 + 1.5 = 10.5 seconds the original texture object is back.
            Assert.Same(happy, face.mainTexture);
        }

        [Fact]
        public void TheScrapTagAnnouncesTheScrapInTheShipLeavingHeldItemsOut()
        {
            // Only the chat announcement is checked, not the spoken part of the reply.
            Assert.Contains("[Chat] Verity: [Verity] Ship scrap value checked: 165 credits worth of scrap aboard.",
                Game.Think("Counting. [[CHECK_SCRAP]]", "[Chat]"));
        }

        [Fact]
        public void AKillWorksOncePerConversation()
        {
            // Reloads the system prompt before the first kill, so the kill allowance starts fresh
            // no matter what earlier tests did.
            OllamaPipelineHostReset();
            // The target stands second among the round's players, so the kill must name its index.
            PlayerControllerB bystander = new GameObject("Bystander").AddComponent<PlayerControllerB>();
            bystander.playerUsername = "Bystander";
            StartOfRound.Instance.allPlayerScripts = new[] { bystander, Player };
            try
            {
                // The tag names "player" in lower case and still kills Player, not the first
                // entry, Bystander.
                string first = Game.Think("Sorry. [[KILL: player]]", "[TTS-Company]");
                Assert.Contains("[Game] Player died (Unknown).", first);
                Assert.DoesNotContain("Bystander died", first);
                // The second kill in the same conversation is refused and nobody dies.
                string second = Game.Think("Again. [[KILL: Player]]", "[TTS-Company]");
                Assert.Contains("attempted a second kill", second);
                Assert.DoesNotContain("died", second);
            }
            finally
            {
                // Restores the single-player list and removes the extra object, so the other tests
                // see the round as before.
                StartOfRound.Instance.allPlayerScripts = new[] { Player };
                Object.Destroy(bystander.gameObject);
            }
        }

        /// <summary>
        /// Loads the prompt through SystemPromptLoader and hands it to the running host.
        /// </summary>
        private static void OllamaPipelineHostReset() =>
            Verity.Ollama.OllamaPipelineHost.Instance.LoadSystemPrompt(SystemPromptLoader.Load());

        [Fact]
        public void TheModelListButtonListsTheInstalledModelsOrSaysWhyNot()
        {
            int mark = Game.Mark;
            // The assert needs a button with exactly this label to exist.
            Assert.True(LethalConfigManager.PressButton("List available Ollama models"));
            Assert.Contains("  - llama3.1:8b", Game.WaitFor(mark, "  - "));

            // The same button against a closed port reports the address it tried. The port is set
            // back before asserting.
            VerityConfig.OllamaPort.Value = 1;
            mark = Game.Mark;
            LethalConfigManager.PressButton("List available Ollama models");
            string output = Game.WaitFor(mark, "Could not reach Ollama");
            VerityConfig.OllamaPort.Value = Game.OllamaPort;
            Assert.Contains("Could not reach Ollama at http://127.0.0.1:1", output);
        }

        [Fact]
        public void TheSystemInfoButtonReportsRoleVersionLocationAndAnchor()
        {
            string output = Press("1. System Info");
            Assert.Contains("live NetworkManager role: HOST", output);
            Assert.Contains("version check with host: OK (same version)", output);
            Assert.Contains("counts as INSIDE THE SHIP: True", output);
            Assert.Contains("Ship anchor match: HangarShip", output);
        }

        [Fact]
        public void TheWakeWordButtonReportsWhatVoskHeardAndHoldsItBack()
        {
            int mark = Game.Quiet();
            // Test button two listens for the wake word; a second later Vosk hears a phrase that
            // starts with it.
            LethalConfigManager.PressButton("2. Wake Word (Vosk)");
            Game.RunFor(1f);
            SpeechRecognitionAPI.Engine.Recognize("hey verdi open up");
            string output = Game.WaitFor(mark, "WAKE WORD (VOSK) - done");
            Assert.Contains("RESULT: wake word DETECTED (similarity 1.00).", output);
            // Waits up to 5 seconds to show the request after the wake word is not passed on and
            // spoken.
            Assert.DoesNotContain("[TTS-Company]", Game.WaitFor(mark, "[TTS-Company]", 5f));
        }

        [Fact]
        public void TheTranscriptionButtonTimesTheSelectedEngine()
        {
            int mark = Game.Mark;
            LethalConfigManager.PressButton("3. Transcription");
            Game.RunFor(1f);
            // Say also feeds PySpeech, but Vosk is the selected engine because the Whisper test
            // set it back.
            Game.Say("the quick brown fox");
            string output = Game.WaitFor(mark, "TRANSCRIPTION - done");
            Assert.Contains("Engine under test: Vosk", output);
            Assert.Contains("RESULT: transcribed \"the quick brown fox\"", output);
        }

        [Fact]
        public void TheOllamaButtonTimesAReplyFromTheModel()
        {
            string output = Press("4. Ollama");
            Assert.Contains("RESULT: Ollama replied in", output);
            Assert.Contains("\"Reply with one short sentence saying hello.\"", output);
        }

        [Fact]
        public void TheTtsStatusButtonReportsTheVoiceAndTheHubsAudioSource()
        {
            string output = Press("5. TTS Status");
            Assert.Contains("Voices loaded: verity", output);
            Assert.Contains("Audio source on the hub: True", output);
            Assert.Contains("RESULT: TTS-Company looks ready", output);
        }

        [Fact]
        public void TheTtsSpeakButtonSpeaksAndFollowsTheStates()
        {
            string output = Press("6. TTS Speak");
            Assert.Contains(Game.Spoken("Hello, this is Verity. If you can hear this, my voice is working."), output);
            Assert.Contains("TTS-Company state: GeneratingTTS", output);
            Assert.Contains("TTS-Company state: ActivelySpeaking", output);
            Assert.Contains("RESULT: TTS-Company generated and played the line.", output);
        }

        /// <summary>
        /// Presses a button and waits for its end line: the label after the first space,
        /// upper-cased, plus " - done". For example, "1. System Info" waits for "SYSTEM INFO -
        /// done".
        /// </summary>
        private static string Press(string button)
        {
            int mark = Game.Mark;
            Assert.True(LethalConfigManager.PressButton(button));
            return Game.WaitFor(mark, button.Substring(button.IndexOf(' ') + 1).ToUpperInvariant() + " - done");
        }

        [Fact]
        public void AClientOnAnotherVersionIsRefusedWithTheMessage()
        {
            int mark = Game.Mark;
            // The message joins version, player name and text with the unit-separator character.
            // The refusal is read without running frames, so it is handled inside SendServer.
            LNetworkMessage<string>.Connect("Verity.msg.RequestAndSubmit").SendServer("1.0.0\u001fBob\u001fhello");
            Assert.Contains("[Chat] Verity: Your Verity version (1.0.0) doesn't match the host's (1.1.0).", Game.Since(mark));

            // The handshake reports a client version; sending 1.0.0 marks the versions as
            // mismatched.
            LNetworkMessage<string> handshake = LNetworkMessage<string>.Connect("Verity.msg.Handshake");
            handshake.SendServer("1.0.0");
            string output = Game.Since(mark);
            Assert.Contains("Client 0 is on Verity 1.0.0; the host is on 1.1.0.", output);
            Assert.Contains("Version mismatch: the host runs Verity 1.1.0", output);
            Assert.False(Networking.VerityNet.IsVersionAcceptable());
            // Sending the host's own version makes the versions acceptable again, so the shared
            // game is left matching.
            handshake.SendServer("1.1.0");
            Assert.True(Networking.VerityNet.IsVersionAcceptable());
        }
    }
}
