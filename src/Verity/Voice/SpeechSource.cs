namespace Verity.Voice
{
    /// <summary>
    /// Which speech engine heard an utterance: Vosk (SpeechRecognitionAPI) or Whisper (PySpeech).
    /// </summary>
    public enum SpeechSource
    {
        Vosk,
        Whisper
    }
}
