// Stand-in for SpeechRecognitionAPI (Vosk): the recognised-speech event and handler registration.
// The host raises the event with what the microphone heard, as Vosk would after a pause.
using System;

namespace SpeechRecognitionAPI
{
    public class SpeechEventArgs : EventArgs
    {
        public SpeechEventArgs(string text) { Text = text; }
        public string Text { get; }
    }

    public static class Engine
    {
        public static event EventHandler<SpeechEventArgs>? SpeechRecognized;

        public static void Recognize(string text) => SpeechRecognized?.Invoke(null, new SpeechEventArgs(text));
    }

    public static class Speech
    {
        public static EventHandler<SpeechEventArgs> RegisterCustomHandler(EventHandler<SpeechEventArgs> callback)
        {
            Engine.SpeechRecognized += callback;
            return callback;
        }
    }
}
