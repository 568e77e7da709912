using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using OllamaStandIn;
using Unity.Netcode;
using UnityEngine;
using Verity.Audio;
using Verity.Networking;
using Verity.Ollama;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Verity.Tests
{
    /// <summary>
    /// One game for all tests, driven as the example host drives it: the plug-in loaded, the ship level
    /// built, the Start methods run and the lobby started as host, with the Ollama stand-in on a free
    /// loopback port set through the config file. Everything printed is kept for the tests to read.
    /// </summary>
    public static class Game
    {
        public const float Frame = 1f / 30f;
        public static readonly string ConfigPath = Path.Combine(Paths.ConfigPath, "yourname.lethalcompany.verity.cfg");
        public static readonly int OllamaPort = FreePort();
        public static OllamaServer? Ollama;

        private static readonly StringWriter Output = new StringWriter();
        private static readonly TextWriter Synced = TextWriter.Synchronized(Output);

        static Game()
        {
            Console.SetOut(Synced);
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(ConfigPath, $"[Ollama]\nPort = {OllamaPort}\n");
            Ollama = new OllamaServer(OllamaPort, new[] { "llama3.1:8b" });

            new GameObject("BepInEx_Manager").AddComponent<VerityPlugin>();
            ShipLevel.Load("Player");
            EngineLoop.RunFrame(Frame);
            NetworkManager.Singleton.StartHost();
            // The voice loads in the background, and the hub's audio source is attached 1.5 s after it spawns.
            RunUntil(() => VerityTts.IsVoiceReady && VerityNetworkManager.Instance != null
                && VerityTts.HasAudioSource(VerityNetworkManager.Instance.gameObject));
        }

        public static void Start() { }

        /// <summary>Everything printed since <paramref name="mark"/> (a length of the output).</summary>
        public static string Since(int mark)
        {
            lock (Synced) return Output.ToString().Substring(mark);
        }

        public static int Mark
        {
            get { lock (Synced) return Output.GetStringBuilder().Length; }
        }

        public static void RunFor(float seconds)
        {
            for (float t = 0; t < seconds; t += Frame)
                EngineLoop.RunFrame(Frame);
        }

        /// <summary>Runs frames, sleeping a little for the HTTP threads, until the condition holds or a minute of game time passes.</summary>
        public static bool RunUntil(Func<bool> condition, float maxSeconds = 60f)
        {
            for (float t = 0; t < maxSeconds; t += Frame)
            {
                if (condition()) return true;
                EngineLoop.RunFrame(Frame);
                Thread.Sleep(2);
            }
            return condition();
        }

        /// <summary>Runs frames until the output since the mark contains the text; returns that output.</summary>
        public static string WaitFor(int mark, string text, float maxSeconds = 60f)
        {
            RunUntil(() => Since(mark).Contains(text), maxSeconds);
            return Since(mark);
        }

        /// <summary>Says a line into the microphone once Verity is quiet: both speech engines hear it.</summary>
        public static int Say(string line)
        {
            int mark = Quiet();
            SpeechRecognitionAPI.Engine.Recognize(line);
            PySpeech.Engine.Recognize(line);
            return mark;
        }

        /// <summary>Waits until Verity is quiet and her echo guard has passed; returns the mark to read from.</summary>
        public static int Quiet()
        {
            RunUntil(() => !VerityTts.IsBusy(VerityNetworkManager.Instance.gameObject));
            RunFor(2.5f);
            return Mark;
        }

        /// <summary>What the model stand-in echoes becomes Verity's reply, run through the host's pipeline.</summary>
        public static string Think(string transcript, string expect)
        {
            int mark = Mark;
            OllamaPipelineHost.Instance.HandleTranscript(0, "Player", transcript);
            return WaitFor(mark, expect);
        }

        public static string Spoken(string text) => $"[TTS-Company] VerityNetworkManager says (verity): \"{text}\"";

        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
