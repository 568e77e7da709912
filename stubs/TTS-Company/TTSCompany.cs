// Stand-in for TTS-Company: voice models found as .onnx files under the game folder and loaded in the
// background, an audio source attached to a network object, and speech that prints the line, then
// passes through generating and speaking over game time before the object is idle again.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace TTSCompany
{
    public enum TTSNetworkObjectState { Invalid, Idle, GeneratingTTS, ActivelySpeaking }

    public static class TTSCompanyAPI
    {
        private const float GenerateSeconds = 0.5f;
        private const float SecondsPerWord = 0.35f;

        public static async Task<(bool Success, string Error)> PreloadTTSVoiceModelInMemory(string voiceName)
        {
            if (!TTSCompanyUtils.GetAllFoundTTSVoiceNames().Contains(voiceName))
                return (false, $"No voice model named '{voiceName}' was found.");
            await Task.Delay(200).ConfigureAwait(false);
            lock (TTSCompanyUtils.Loaded) TTSCompanyUtils.Loaded.Add(voiceName);
            return (true, string.Empty);
        }

        public static void AddTTSAudioSourceOnNetworkObject(GameObject networkObject, bool useGlobalAudioSource = true)
        {
            if (networkObject.GetComponent<TTSAudioSourcesComponent>() == null)
                networkObject.AddComponent<TTSAudioSourcesComponent>();
        }

        /// <summary>False when the object has no audio source or no voice is loaded.</summary>
        public static bool SpeakTTSAtNetworkObject(GameObject networkObject, string text, bool useGlobalAudioSource = true)
        {
            TTSAudioSourcesComponent source = networkObject.GetComponent<TTSAudioSourcesComponent>();
            string? voice;
            lock (TTSCompanyUtils.Loaded) voice = TTSCompanyUtils.Loaded.LastOrDefault();
            if (source == null || voice == null)
                return false;
            Console.WriteLine($"[TTS-Company] {networkObject.name} says ({voice}): \"{text}\"");
            source.SpeakingFrom = Time.unscaledTime + GenerateSeconds;
            source.SpeakingUntil = source.SpeakingFrom + SecondsPerWord * text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
            source.GeneratingFrom = Time.unscaledTime;
            return true;
        }
    }

    public static class TTSCompanyUtils
    {
        internal static readonly List<string> Loaded = new List<string>();

        public static string[] GetAllFoundTTSVoiceNames() =>
            Directory.EnumerateFiles(AppContext.BaseDirectory, "*.onnx", SearchOption.AllDirectories)
                .Select(Path.GetFileNameWithoutExtension).Distinct().ToArray()!;

        public static string[] GetAllLoadedTTSVoiceNames()
        {
            lock (Loaded) return Loaded.ToArray();
        }

        public static bool HasTTSVoiceModelBeenLoadedIntoMemory(string voiceName)
        {
            lock (Loaded) return Loaded.Contains(voiceName);
        }

        public static bool IsNetworkObjectCurrentlySpeaking(GameObject networkObject, bool useGlobalAudioSource) =>
            GetTTSNetworkObjectState(networkObject, useGlobalAudioSource) == TTSNetworkObjectState.ActivelySpeaking;

        public static bool IsNetworkObjectAwaitingTTSGeneration(GameObject networkObject, bool useGlobalAudioSource) =>
            GetTTSNetworkObjectState(networkObject, useGlobalAudioSource) == TTSNetworkObjectState.GeneratingTTS;

        public static TTSNetworkObjectState GetTTSNetworkObjectState(GameObject networkObject, bool useGlobalAudioSource)
        {
            TTSAudioSourcesComponent source = networkObject != null ? networkObject.GetComponent<TTSAudioSourcesComponent>() : null!;
            float now = Time.unscaledTime;
            return source == null ? TTSNetworkObjectState.Invalid
                : now >= source.GeneratingFrom && now < source.SpeakingFrom ? TTSNetworkObjectState.GeneratingTTS
                : now >= source.SpeakingFrom && now < source.SpeakingUntil ? TTSNetworkObjectState.ActivelySpeaking
                : TTSNetworkObjectState.Idle;
        }
    }

    internal sealed class TTSAudioSourcesComponent : MonoBehaviour
    {
        internal float GeneratingFrom = float.MaxValue;
        internal float SpeakingFrom = float.MaxValue;
        internal float SpeakingUntil = float.MinValue;
    }
}
