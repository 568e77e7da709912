/*
 * Checks through the Game harness that starting the game loads the plugin from end to end: the
 * config file and LethalConfig entries, networking, a conversation seeded with the system prompt,
 * and the entity parented to the ship showing its happy texture. It also checks that a round start
 * repeats an anchor search that an unload cut short. Private fields are read by reflection.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using LethalConfig;
using LethalConfig.ConfigItems;
using UnityEngine;
using Verity.Entity;
using Verity.Networking;
using Verity.Ollama;
using Xunit;

namespace Verity.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadingThePluginBindsRegistersAndSpawnsVerityInTheShipWithTheHappyFace()
        {
            Game.Start();

            // Comment lines starting with # are dropped and only "key = value" lines are counted,
            // so the nine settings match the nine non-button LethalConfig items below.
            string[] settings = File.ReadAllLines(Game.ConfigPath).Where(l => !l.StartsWith("#") && l.Contains(" = ")).ToArray();
            Assert.Equal(9, settings.Length);
            Assert.Contains($"Port = {Game.OllamaPort}", settings);
            Assert.Equal(11, LethalConfigManager.Items.OfType<GenericButtonConfigItem>().Count());
            Assert.Equal(9, LethalConfigManager.Items.Count(i => !(i is GenericButtonConfigItem)));
            Assert.True(VerityNet.IsInitialized);

            var conversation = (ConversationStore)typeof(OllamaPipelineHost).GetField("_conversation", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(OllamaPipelineHost.Instance)!;
            // Message 0 is the system prompt, so finding the kill tag there shows the prompt was
            // loaded with its command syntax.
            Assert.Contains("[[KILL: <username>]]", conversation.Messages[0].Content);

            Assert.NotNull(VerityNetworkManager.Instance);
            VerityEntity body = VerityEntity.Instance;
            Assert.NotNull(body);
            Assert.Equal("HangarShip", body.transform.parent!.name);
            Texture happy = (Texture)typeof(VerityEntity).GetField("_happyTex", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(body)!;
            // Assert.Same compares instances, so the material must hold exactly the happy texture
            // object.
            Assert.Same(happy, body.GetComponent<MeshRenderer>().material.mainTexture);
            Assert.Equal(256, happy.width);
        }

        [Fact]
        public void ARoundStartAfterAnAnchorSearchCutShortByAnUnloadSearchesAgain()
        {
            Game.Start();
            GameObject environment = GameObject.Find("Environment")!;
            MethodInfo roundStart = typeof(StartOfRound).GetMethod("Start", BindingFlags.NonPublic | BindingFlags.Instance)!;
            environment.SetActive(false);
            roundStart.Invoke(StartOfRound.Instance, null);
            Game.RunFor(1f);
            // Destroying the runner one second into a search started while Environment was hidden
            // ends that search as an unload would.
            Object.Destroy(GameObject.Find("VerityShipAnchorRunner"));
            Game.RunFor(0.1f);
            environment.SetActive(true);

            // Mark limits WaitFor to output after the second Start, which must log the anchor
            // within two seconds.
            int mark = Game.Mark;
            roundStart.Invoke(StartOfRound.Instance, null);
            Assert.Contains("Anchored to 'HangarShip'.", Game.WaitFor(mark, "Anchored to", 2f));
        }
    }
}
