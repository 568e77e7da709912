/*
 * Binds Verity's voice to TTS-Company through reflection and caches the method handles it finds.
 * Resolve does the binding once, on the first use of any public member, and keeps the result, so a
 * failed bind stays failed. BeginPreload picks the voice file and starts loading it in the
 * background. Speak, IsBusy and the state queries then call the cached methods with the hub object
 * as the speaker. LastError is shared by every entry point and holds the latest failure message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using UnityEngine;

namespace Verity.Audio
{
    /// <summary>
    /// Verity's voice, through TTS-Company (Piper). TTS-Company is bound at run time, so Verity
    /// still loads when it is missing or its API changed; <see cref="ResolveError"/> then says why.
    /// The voice model is the first .onnx file in <see cref="PathHelper.TtsVoicesDir"/>, and lines
    /// are spoken at the hub's NetworkObject, so everyone hears them from her ball.
    /// </summary>
    public static class VerityTts
    {
        /// <summary>
        /// These names are assembly-qualified, so Type.GetType can find them in the TTS-Company
        /// assembly. AudioSourceType is not qualified, so it is looked up in the API type's own
        /// assembly instead.
        /// </summary>
        private const string ApiType = "TTSCompany.TTSCompanyAPI, TTS-Company";
        private const string UtilsType = "TTSCompany.TTSCompanyUtils, TTS-Company";
        // Internal in TTS-Company: the component its audio source lives on.
        private const string AudioSourceType = "TTSCompany.TTSAudioSourcesComponent";

        /// <summary>
        /// _resolved is set before the binding is tried, so binding runs at most once. A null
        /// _resolveError after that means the binding succeeded.
        /// </summary>
        private static bool _resolved;
        private static string? _resolveError;
        private static Type? _audioSourceType;
        /// <summary>
        /// These handles are set by Resolve, and the later uses with "!" depend on each caller
        /// checking Resolve() first.
        /// </summary>
        private static MethodInfo? _preload, _foundVoices, _loadedVoices, _isLoaded, _addAudioSource, _speak, _isSpeaking, _isGenerating, _state;

        /// <summary>The last error from preload or speak, or null.</summary>
        public static string? LastError { get; private set; }

        /// <summary>Why TTS-Company could not be bound, or null.</summary>
        public static string? ResolveError => Resolve() ? null : _resolveError;

        public static bool IsTtsCompanyPresent => Resolve();

        public static string ActiveVoiceName { get; private set; } = string.Empty;

        /// <summary>
        /// An empty voice name short-circuits, so TTS-Company is never asked about a blank voice.
        /// </summary>
        public static bool IsVoiceReady =>
            Resolve() && ActiveVoiceName.Length > 0 && (bool)Call(_isLoaded!, ActiveVoiceName)!;

        /// <summary>Starts loading the voice model in the background; calling it again restarts the load.</summary>
        public static void BeginPreload()
        {
            if (!Resolve())
            {
                LastError = _resolveError;
                VerityPlugin.Log.LogWarning("[Verity] TTS-Company isn't usable: " + _resolveError);
                return;
            }
            // The ordinal sort makes the choice independent of file system order and culture:
            // "B.onnx" comes before "a.onnx" because uppercase letters have lower code points.
            string? file = Directory.Exists(PathHelper.TtsVoicesDir)
                ? Directory.GetFiles(PathHelper.TtsVoicesDir, "*.onnx").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault()
                : null;
            if (file == null)
            {
                ActiveVoiceName = string.Empty;
                LastError = "no voice model (.onnx) in " + PathHelper.TtsVoicesDir;
                VerityPlugin.Log.LogWarning("[Verity] TTS: " + LastError);
                return;
            }
            // For example, "verity.onnx" becomes "verity". That name is passed to TTS-Company, and
            // DescribeStatus rebuilds the path from it.
            ActiveVoiceName = Path.GetFileNameWithoutExtension(file);
            LastError = null;
            // The load is fire-and-forget and catches its own exceptions. BeginPreload returns at
            // once, so IsVoiceReady stays false until the load completes.
            _ = PreloadAsync(ActiveVoiceName);
        }

        private static async Task PreloadAsync(string voice)
        {
            try
            {
                // If the real return type differs from this tuple task, the cast throws and the
                // catch below records the message. Because of ConfigureAwait(false), the
                // continuation may run off Unity's main thread.
                var load = (Task<(bool Success, string Error)>)Call(_preload!, voice)!;
                (bool success, string error) = await load.ConfigureAwait(false);
                if (success)
                    VerityPlugin.Log.LogInfo("[Verity] TTS voice '" + voice + "' loaded.");
                else
                    VerityPlugin.Log.LogWarning("[Verity] TTS voice '" + voice + "' failed to load: " + (LastError = error));
            }
            catch (Exception ex)
            {
                // Unwrap reports the exception thrown inside TTS-Company rather than the
                // reflection wrapper around it.
                VerityPlugin.Log.LogWarning("[Verity] TTS voice '" + voice + "' failed to load: " + (LastError = Unwrap(ex).Message));
            }
        }

        /// <summary>Asks TTS-Company to speak the line at the speaker; false (and LastError) when it can't.</summary>
        public static bool Speak(GameObject speaker, string text)
        {
            if (!Resolve())
            {
                LastError = _resolveError;
                return false;
            }
            if (!IsVoiceReady)
            {
                // "??=" keeps an earlier, more specific message, such as a load failure, instead
                // of replacing it with this generic one.
                LastError ??= "voice '" + ActiveVoiceName + "' isn't loaded yet";
                return false;
            }
            try
            {
                if ((bool)Call(_speak!, speaker, text)!)
                {
                    LastError = null;
                    return true;
                }
                // When the line is refused, checking for the component separates a missing audio
                // source from other refusals.
                LastError = HasAudioSource(speaker)
                    ? "TTS-Company refused the line"
                    : "TTS-Company's audio source isn't attached to Verity's hub yet";
            }
            catch (Exception ex)
            {
                LastError = Unwrap(ex).Message;
            }
            return false;
        }

        /// <summary>True while TTS-Company is generating or playing on the speaker.</summary>
        public static bool IsBusy(GameObject speaker) =>
            Resolve() && speaker != null
            && ((bool)Call(_isSpeaking!, speaker, true)! || (bool)Call(_isGenerating!, speaker, true)!);

        /// <summary>
        /// The check looks for TTS-Company's internal component, which exists only once
        /// EnsureAudioSource's request has taken effect.
        /// </summary>
        public static bool HasAudioSource(GameObject speaker) =>
            Resolve() && speaker != null && speaker.GetComponent(_audioSourceType!) != null;

        /// <summary>Asks TTS-Company to attach its audio source; it may appear a few frames later.</summary>
        public static void EnsureAudioSource(GameObject speaker)
        {
            if (!Resolve() || speaker == null) return;
            try
            {
                // A failure is only recorded here, so callers can poll HasAudioSource in later
                // frames.
                Call(_addAudioSource!, speaker);
            }
            catch (Exception ex)
            {
                LastError = Unwrap(ex).Message;
            }
        }

        /// <summary>TTS-Company's state for the object: Invalid, Idle, GeneratingTTS or ActivelySpeaking.</summary>
        public static string ObjectState(GameObject speaker) =>
            Resolve() && speaker != null ? Call(_state!, speaker, true)!.ToString()! : "Invalid";

        /// <summary>
        /// The lines are produced lazily, so each value is read as the line is consumed, not when
        /// the method is called.
        /// </summary>
        public static IEnumerable<string> DescribeStatus(GameObject? hub)
        {
            if (!Resolve())
            {
                yield return "TTS-Company: NOT usable - " + _resolveError;
                yield break;
            }
            yield return "TTS-Company: bound";
            // The casts assume that both utility methods return string arrays.
            yield return "Voices found: " + Describe((string[])Call(_foundVoices!)!);
            yield return "Voices loaded: " + Describe((string[])Call(_loadedVoices!)!);
            yield return ActiveVoiceName.Length > 0
                ? "Voice file: " + Path.Combine(PathHelper.TtsVoicesDir, ActiveVoiceName + ".onnx") + " | loaded: " + IsVoiceReady
                : "Voice file: none in " + PathHelper.TtsVoicesDir;
            yield return hub == null
                ? "Hub: not spawned (join a lobby first)"
                : "Audio source on the hub: " + HasAudioSource(hub) + " | hub state: " + ObjectState(hub);
            if (LastError != null)
                yield return "Last problem: " + LastError;
        }

        private static string Describe(string[] names) => names.Length == 0 ? "none" : string.Join(", ", names);

        private static bool Resolve()
        {
            // Later calls return the cached answer without touching reflection again.
            if (_resolved) return _resolveError == null;
            _resolved = true;
            try
            {
                // Passing true for throwOnError makes a missing type throw instead of returning
                // null. Find throws the same way, so any missing piece ends in the catch and sets
                // _resolveError.
                Type api = Type.GetType(ApiType, true)!;
                Type utils = Type.GetType(UtilsType, true)!;
                _audioSourceType = api.Assembly.GetType(AudioSourceType, true);
                _preload = Find(api, "PreloadTTSVoiceModelInMemory");
                _addAudioSource = Find(api, "AddTTSAudioSourceOnNetworkObject");
                _speak = Find(api, "SpeakTTSAtNetworkObject");
                _foundVoices = Find(utils, "GetAllFoundTTSVoiceNames");
                _loadedVoices = Find(utils, "GetAllLoadedTTSVoiceNames");
                _isLoaded = Find(utils, "HasTTSVoiceModelBeenLoadedIntoMemory");
                _isSpeaking = Find(utils, "IsNetworkObjectCurrentlySpeaking");
                _isGenerating = Find(utils, "IsNetworkObjectAwaitingTTSGeneration");
                _state = Find(utils, "GetTTSNetworkObjectState");
            }
            catch (Exception ex)
            {
                // Handles bound before the failure stay assigned but are never used, because
                // Resolve returns false.
                _resolveError = "TTS-Company could not be bound (" + Unwrap(ex).Message + ")";
            }
            return _resolveError == null;
        }

        /// <summary>
        /// Only public static methods match. An overloaded name makes GetMethod throw an ambiguity
        /// exception, which also lands in Resolve's catch.
        /// </summary>
        private static MethodInfo Find(Type type, string name) =>
            type.GetMethod(name, BindingFlags.Public | BindingFlags.Static) ?? throw new MissingMethodException(type.FullName, name);

        /// <summary>Invokes with the given arguments; optional parameters after them keep their defaults.</summary>
        private static object? Call(MethodInfo method, params object[] args) =>
            method.Invoke(null, args.Concat(Enumerable.Repeat(Type.Missing, method.GetParameters().Length - args.Length)).ToArray());

        /// <summary>
        /// MethodInfo.Invoke wraps exceptions thrown by the target in TargetInvocationException.
        /// Unwrapping exposes the real message for LastError and the logs.
        /// </summary>
        private static Exception Unwrap(Exception ex) => ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
    }
}
