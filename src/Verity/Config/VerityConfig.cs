/*
 * Registers the plugin's BepInEx settings for the Ollama connection, conversation length, voice
 * input and debug logging, and turns two of them into ready-to-use values. The entries stay null
 * until Bind runs. GetOllamaBaseUrl and GetTriggerWords handle that null case with built-in
 * defaults. The base URL combines the IP and Port entries. The trigger list is split from a
 * delimited string and normalized.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Verity.Config;

public static class VerityConfig
{
    public static ConfigEntry<string> OllamaIP { get; private set; }
    public static ConfigEntry<int> OllamaPort { get; private set; }
    public static ConfigEntry<string> OllamaModel { get; private set; }
    public static ConfigEntry<int> MessageLimit { get; private set; }
    public static ConfigEntry<bool> UseVoskForTranscription { get; private set; }
    /// <summary>
    /// Comma-separated list of trigger words (e.g. "Verdi, verity"). Can be extended in BepInEx/config/Verity.cfg.
    /// </summary>
    public static ConfigEntry<string> TriggerWords { get; private set; }
    /// <summary>
    /// 0.5..1 similarity cutoff for a recognized word to count as a trigger word.
    /// Lower = more forgiving, higher = stricter.
    /// </summary>
    public static ConfigEntry<float> TriggerSensitivity { get; private set; }
    public static ConfigEntry<float> FollowUpWindowSeconds { get; private set; }
    public static ConfigEntry<bool> DebugLogging { get; private set; }

    public const string DefaultTriggerWords = "Verdi, verity";

    /// <summary>
    /// For each Bind call, the section and key name the entry in the config file and the third
    /// argument is its default. The ConfigDescription overloads also attach an acceptable range: 4
    /// to 200 messages, 0.5 to 1 sensitivity, 3 to 20 seconds.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        OllamaIP = cfg.Bind("Ollama", "IP", "127.0.0.1",
            "IP address (or hostname) of the machine running Ollama. Only matters for whoever is hosting the lobby. 127.0.0.1 means \"this PC\". You may also type a full address such as 192.168.1.20:11434.");
        OllamaPort = cfg.Bind("Ollama", "Port", 11434,
            "Port Ollama's API is listening on (Ollama's default is 11434). Ignored if the IP field already contains a port.");
        OllamaModel = cfg.Bind("Ollama", "Model", "llama3.1:8b",
            "Which installed Ollama model Verity uses. Use the \"List available Ollama models\" button in the LethalConfig menu to see what is installed.");
        MessageLimit = cfg.Bind("Conversation", "MessageLimit", 20,
            new ConfigDescription("Number of messages (user+assistant) kept before the conversation is reset and the system prompt reloaded.", new AcceptableValueRange<int>(4, 200)));
        UseVoskForTranscription = cfg.Bind("Voice", "UseVoskForTranscription", true,
            "How your request is transcribed after the trigger word. OFF = Whisper via PySpeech: theoretically more accurate, slower. Not recommended ON = Vosk via SpeechRecognitionAPI: faster and lighter; Vosk handles both the trigger word and your request. The trigger word itself is ALWAYS detected by Vosk. This is a per-player setting (each player picks for their own PC).");
        TriggerWords = cfg.Bind("Voice", "TriggerWords", DefaultTriggerWords,
            "Words that wake Verity, separated by commas. The trigger word is detected by Vosk (SpeechRecognitionAPI), which can mis-hear names, so adding a couple of spellings it tends to produce for your voice helps.");
        TriggerSensitivity = cfg.Bind("Voice", "TriggerSensitivity", 0.75f,
            new ConfigDescription("How closely a recognized word must match a trigger word (0.5 = very forgiving, 1.0 = exact). Lower = catches more mis-hearings but may trigger by accident.",
                new AcceptableValueRange<float>(0.5f, 1f)));
        FollowUpWindowSeconds = cfg.Bind("Voice", "FollowUpWindowSeconds", 8f,
            new ConfigDescription("If you only say a trigger word (\"Verity.\"), how many seconds Verity keeps listening for the rest of your request.",
                new AcceptableValueRange<float>(3f, 20f)));
        DebugLogging = cfg.Bind("Debug", "VerboseLogging", false,
            "Logs every recognized utterance and trigger-match score to the BepInEx console.");
    }

    public static string GetOllamaBaseUrl()
    {
        var raw = (OllamaIP?.Value ?? "").Trim();
        if (raw.Length == 0) raw = "127.0.0.1";

        // Allow the user to paste a full URL too.
        var scheme = "http://";
        // An http prefix is removed and re-added as the default scheme, while https is kept. 7 and
        // 8 are the lengths of the two prefixes.
        if (raw.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) { raw = raw.Substring(7); }
        else if (raw.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { scheme = "https://"; raw = raw.Substring(8); }
        raw = raw.TrimEnd('/');

        // A port counts as present only when ":digits" ends the string or is followed by a path.
        // So "host:8080" or "host:8080/x" is kept as is, and the Port entry is ignored.
        if (!Regex.IsMatch(raw, @":\d+(/.*)?$"))
        {
            var port = OllamaPort?.Value ?? 11434;
            // An out-of-range Port value is replaced by 11434.
            if (port <= 0 || port > 65535) port = 11434;
            var slash = raw.IndexOf('/');
            raw = slash >= 0 ? raw.Substring(0, slash) + ":" + port + raw.Substring(slash) : raw + ":" + port;
        }
        return scheme + raw;
    }

    /// <summary>Lowercased forms of every configured trigger word (letters, digits and apostrophes; 3+ chars each).</summary>
    public static string[] GetTriggerWords()
    {
        var result = new List<string>();
        var raw = TriggerWords?.Value;
        if (string.IsNullOrWhiteSpace(raw)) raw = DefaultTriggerWords;
        // Comma, semicolon and pipe all separate words. Parts that are under 3 characters after
        // normalization, or already listed, are dropped. For example, "Verdi, ve; VERDI" gives
        // only "verdi".
        foreach (var part in raw.Split(new[] { ',', ';', '|' }))
        {
            var norm = Normalize(part);
            if (norm.Length >= 3 && !result.Contains(norm)) result.Add(norm);
        }
        // If every part was dropped, the two default words are used, so callers never get an empty
        // array.
        if (result.Count == 0) { result.Add("verdi"); result.Add("verity"); }
        return result.ToArray();
    }

    /// <summary>
    /// Lowercases with the invariant culture and keeps only letters, digits and apostrophes.
    /// "Ver-dy!" becomes "verdy", and null becomes an empty string.
    /// </summary>
    private static string Normalize(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in (s ?? string.Empty).ToLowerInvariant())
            if (char.IsLetterOrDigit(ch) || ch == '\'') sb.Append(ch);
        return sb.ToString();
    }
}
