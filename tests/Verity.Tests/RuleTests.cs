/*
 * Tests single rules against the running test game: address and trigger-word parsing, trigger
 * matching, conversation trimming, tag handling in streamed replies, the single-user session
 * guard, network payload checks, the system prompt override and chat fallbacks. Tests that change
 * config values, players, the HUD or files put them back in finally blocks, so later tests start
 * from defaults.
 */
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using LethalNetworkAPI;
using Unity.Netcode;
using UnityEngine;
using Verity.Config;
using Verity.Ollama;
using Verity.Session;
using Verity.Voice;
using Xunit;

namespace Verity.Tests
{
    /// <summary>The rules the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so Game.Start runs before every test.
        /// </summary>
        public RuleTests() => Game.Start();

        /// <summary>
        /// The finally restores the loopback IP and the harness port even if building the URL
        /// throws.
        /// </summary>
        private static string BaseUrl(string ip, int port)
        {
            VerityConfig.OllamaIP.Value = ip;
            VerityConfig.OllamaPort.Value = port;
            try { return VerityConfig.GetOllamaBaseUrl(); }
            finally
            {
                VerityConfig.OllamaIP.Value = "127.0.0.1";
                VerityConfig.OllamaPort.Value = Game.OllamaPort;
            }
        }

        [Fact]
        public void TheOllamaAddressTakesSchemePortAndPathFromTheIpField()
        {
            Assert.Equal("http://10.0.0.5:11434", BaseUrl(" 10.0.0.5 ", 11434));
            Assert.Equal("https://ai.example:9000", BaseUrl("https://ai.example:9000/", 11434));
            Assert.Equal("http://ai.example:8080/ollama", BaseUrl("http://ai.example/ollama", 8080));
            Assert.Equal("http://127.0.0.1:11434", BaseUrl("", 70000));
        }

        [Fact]
        public void TriggerWordsAreSplitCleanedAndNeverEmpty()
        {
            try
            {
                // The separators ;, | and , all split words; case is lowered, and ! is stripped
                // while the apostrophe stays; "ok" is left out, and the second "computer" is
                // dropped as a duplicate.
                VerityConfig.TriggerWords.Value = "Computer; HAL|ok, Mother's!, computer";
                Assert.Equal(new[] { "computer", "hal", "mother's" }, VerityConfig.GetTriggerWords());
                VerityConfig.TriggerWords.Value = "a, b ,!!";
                // When no usable word remains, the defaults verdi and verity are returned instead
                // of an empty list.
                Assert.Equal(new[] { "verdi", "verity" }, VerityConfig.GetTriggerWords());
            }
            finally
            {
                VerityConfig.TriggerWords.Value = VerityConfig.DefaultTriggerWords;
            }
        }

        [Fact]
        public void TheMatcherSkipsAFillerPreambleAndJoinsASplitName()
        {
            string[] triggers = { "verdi", "verity" };
            // The last argument is the sensitivity cutoff. The filler words before the name are
            // skipped, and Query is only what follows the name.
            TriggerMatch match = TriggerMatcher.Match("Hey, um, Verity please open the door", triggers, 0.75f);
            Assert.True(match.Found);
            Assert.Equal("open the door", match.Query);

            // When real words come before the name, they are kept and joined to the rest of the
            // query.
            Assert.Equal("can you open the door", TriggerMatcher.Match("can you verity open the door", triggers, 0.75f).Query);

            // The adjacent tokens "ver" and "itty" are joined into "veritty", which is reported in
            // Heard and matches fuzzily.
            match = TriggerMatcher.Match("ver itty lights off", triggers, 0.75f);
            Assert.True(match.Found);
            Assert.Equal("veritty", match.Heard);
            Assert.Equal("lights off", match.Query);
        }

        [Fact]
        public void CommonLookAlikeWordsNeverMatchFuzzilyAndSensitivityIsTheCutoff()
        {
            string[] triggers = { "verdi", "verity" };
            // "verify" and "nerdy" are refused at 0.75 even though their spelling is close, yet
            // "verify" matches once it is itself a trigger, so the refusal applies only to fuzzy
            // matching.
            Assert.False(TriggerMatcher.Match("verify the lights", triggers, 0.75f).Found);
            Assert.False(TriggerMatcher.Match("so nerdy", triggers, 0.75f).Found);
            Assert.True(TriggerMatcher.Match("verify", new[] { "verify" }, 1f).Found);

            // "varity" passes at 0.75 and fails at 0.9, so the sensitivity is the least similarity
            // accepted.
            Assert.True(TriggerMatcher.Match("varity open", triggers, 0.75f).Found);
            Assert.False(TriggerMatcher.Match("varity open", triggers, 0.9f).Found);
        }

        [Fact]
        public void TheConversationIsResetPastTheMessageLimitKeepingTheSystemPrompt()
        {
            ConversationStore store = new ConversationStore();
            store.LoadSystemPrompt("You are Verity.");
            VerityConfig.MessageLimit.Value = 4;
            try
            {
                // System, "[Ann]: one" and "two" make three messages; the second exchange pushes
                // past the limit of 4, so after the reply "four" only the system message remains.
                store.BuildRequestWithUserTurn("Ann", "one");
                store.AppendAssistantReply("two");
                Assert.Equal(3, store.Messages.Count);
                Assert.Equal("[Ann]: one", store.Messages[1].Content);
                store.BuildRequestWithUserTurn("Bob", "three");
                store.AppendAssistantReply("four");
                Assert.Single(store.Messages);
                Assert.Equal("system", store.Messages[0].Role);
                Assert.Equal("You are Verity.", store.Messages[0].Content);
            }
            finally
            {
                VerityConfig.MessageLimit.Value = 20;
            }
        }

        [Fact]
        public void ATagSplitAcrossStreamedSentencesStillActsAndAnUnclosedTagIsNeverSpoken()
        {
            // "Dr." ends a streamed sentence in the middle of the tag.
            string output = Game.Think("Fine. [[KILL: Dr.Who]] Done.", "[TTS-Company]");
            // The kill tag still acts though "Dr." splits it across sentences: the unknown target
            // is reported, and the tag is cut from the spoken "Fine. Done.".
            Assert.Contains("Kill target 'Dr.Who' not found.", output);
            Assert.Contains(Game.Spoken("Fine. Done."), output);

            Light light = GameObject.Find("HangarShip")!.transform.GetComponentsInChildren<Light>(true)[0];
            // An unclosed tag at the end is neither spoken nor run, so the first ship light stays
            // enabled.
            output = Game.Think("Bye now. [[LIGHTS_OFF", "[TTS-Company]");
            Assert.Contains(Game.Spoken("Bye now."), output);
            Assert.True(light.enabled);
        }

        [Fact]
        public void OnlyOnePlayerHoldsTheSessionUntilTheyEndItOrDisconnect()
        {
            PlayerControllerB second = new GameObject("Player2").AddComponent<PlayerControllerB>();
            second.actualClientId = 1;
            second.isInHangarShipRoom = true;
            // Take(1) in the finally removes the added player again and keeps only the first
            // entry.
            StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Append(second).ToArray();
            try
            {
                // The holder may begin again, but another player is refused with AlreadyInUse.
                Assert.True(UsageGuard.TryBeginSession(1, out _));
                Assert.True(UsageGuard.TryBeginSession(1, out _));
                Assert.False(UsageGuard.TryBeginSession(0, out UsageDenyReason reason));
                Assert.Equal(UsageDenyReason.AlreadyInUse, reason);

                // The disconnect frees the session, so client 0 takes it and client 1 is then
                // refused.
                NetworkManager.Singleton.DisconnectClient(1);
                Assert.True(UsageGuard.TryBeginSession(0, out _));
                Assert.False(UsageGuard.TryBeginSession(1, out _));
                UsageGuard.EndSession(0);
                // After client 0 ends its session, client 1 has its room flag cleared and is moved
                // 80 units out, so it is refused with NotInShip.
                second.isInHangarShipRoom = false;
                second.transform.position = new Vector3(0f, 0f, 80f);
                Assert.False(UsageGuard.TryBeginSession(1, out reason));
                Assert.Equal(UsageDenyReason.NotInShip, reason);
            }
            finally
            {
                UsageGuard.EndSession(0);
                UsageGuard.EndSession(1);
                StartOfRound.Instance.allPlayerScripts = StartOfRound.Instance.allPlayerScripts.Take(1).ToArray();
                Object.Destroy(second.gameObject);
            }
        }

        [Fact]
        public void APayloadMissingFieldsIsRefusedAndExtraSeparatorsStayInTheTranscript()
        {
            int mark = Game.Mark;
            // An empty payload carries no version, so the reply shows empty parentheses for the
            // sender's version.
            LNetworkMessage<string>.Connect("Verity.msg.RequestSession").SendServer(string.Empty);
            Assert.Contains("[Chat] Verity: Your Verity version () doesn't match the host's (1.1.0).", Game.Since(mark));
            // A payload with only a version is refused without an internal error, and the wait
            // ends once client 0 no longer holds the session.
            LNetworkMessage<string>.Connect("Verity.msg.RequestAndSubmit").SendServer("1.1.0");
            Assert.True(Game.RunUntil(() => !UsageGuard.IsActiveUser(0)));
            Assert.DoesNotContain("internal error", Game.Since(mark));

            LNetworkMessage<string>.Connect("Verity.msg.RequestAndSubmit").SendServer("1.1.0\u001fBob\u001fsay\u001fagain");
            Assert.Contains(Game.Spoken("say\u001fagain"), Game.WaitFor(mark, "[TTS-Company]"));
        }

        [Fact]
        public void ASystemPromptFileBesideTheDllOverridesTheEmbeddedOne()
        {
            // Without a file at the override path, the embedded prompt with its LIGHTS_ON tag
            // loads; once the file is written it wins, and the finally deletes it.
            Assert.Contains("[[LIGHTS_ON]]", SystemPromptLoader.Load());
            File.WriteAllText(PathHelper.SystemPromptOverridePath, "You are a toaster.");
            try
            {
                Assert.Equal("You are a toaster.", SystemPromptLoader.Load());
            }
            finally
            {
                File.Delete(PathHelper.SystemPromptOverridePath);
            }
        }

        /// <summary>A HUD whose chat refuses lines, as when the game's chat method is gone or fails.</summary>
        private sealed class ChatlessHud : HUDManager
        {
            public new void AddChatMessage(string chatMessage, string nameOfUserWhoTyped = "") => throw new System.InvalidOperationException("the chat is closed");
        }

        [Fact]
        public void ChatFallsBackToATipAndWithoutAHudToTheLog()
        {
            // The current HUD is saved so the finally can put it back after Instance is set to
            // null below.
            HUDManager hud = HUDManager.Instance;
            ChatlessHud chatless = new GameObject("ChatlessHud").AddComponent<ChatlessHud>();
            try
            {
                int mark = Game.Mark;
                // With the chat refusing the line, the text appears as a warning tip and no chat
                // line is logged.
                ChatBridge.ShowPrivateChat("The chat is closed.");
                Assert.Contains("[Tip (warning)] Verity: The chat is closed.", Game.Since(mark));
                Assert.DoesNotContain("[Chat]", Game.Since(mark));

                HUDManager.Instance = null!;
                mark = Game.Mark;
                // With no HUD instance, the line goes to the log with the "[Verity chat]" prefix
                // and no tip is tried.
                ChatBridge.AddSystemChatMessage("Nobody sees this.");
                Assert.Contains("[Verity chat] Nobody sees this.", Game.Since(mark));
                Assert.DoesNotContain("[Tip", Game.Since(mark));
            }
            finally
            {
                HUDManager.Instance = hud;
                Object.Destroy(chatless.gameObject);
            }
        }
    }
}
