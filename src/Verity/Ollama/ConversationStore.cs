/*
 * Keeps the running chat history sent to the model, alongside the JSON shapes for chat requests,
 * streamed chunks and the model tag list; Newtonsoft attributes map each field to its wire name.
 * LoadSystemPrompt must come first, because every reset seeds the history with a system message
 * built from the stored prompt. Each exchange adds a user turn through BuildRequestWithUserTurn,
 * which returns a snapshot to send. The reply is then added through AppendAssistantReply, which
 * wipes the history back to the system message once it grows past the configured limit.
 */
using System.Collections.Generic;
using Verity.Config;

namespace Verity.Ollama
{
    public class ChatMessage
    {
        [Newtonsoft.Json.JsonProperty("role")]    public string Role;
        [Newtonsoft.Json.JsonProperty("content")] public string Content;
        public ChatMessage() { }
        public ChatMessage(string role, string content) { Role = role; Content = content; }
    }

    public class ChatRequest
    {
        [Newtonsoft.Json.JsonProperty("model")]      public string Model;
        [Newtonsoft.Json.JsonProperty("messages")]   public List<ChatMessage> Messages;
        [Newtonsoft.Json.JsonProperty("stream")]     public bool Stream = true;
        [Newtonsoft.Json.JsonProperty("keep_alive")] public string KeepAlive = "30m";
        [Newtonsoft.Json.JsonProperty("options")]    public ChatOptions Options = new ChatOptions();
    }

    public class ChatOptions
    {
        [Newtonsoft.Json.JsonProperty("num_predict")] public int NumPredict = 200;
        [Newtonsoft.Json.JsonProperty("temperature")] public float Temperature = 0.7f;
    }

    public class ChatStreamChunk
    {
        [Newtonsoft.Json.JsonProperty("model")]   public string Model;
        [Newtonsoft.Json.JsonProperty("message")] public ChatMessage Message;
        [Newtonsoft.Json.JsonProperty("done")]    public bool Done;
    }

    public class TagsResponse
    {
        [Newtonsoft.Json.JsonProperty("models")] public List<TagModel> Models;
    }
    public class TagModel
    {
        [Newtonsoft.Json.JsonProperty("name")] public string Name;
    }

    public class ConversationStore
    {
        private readonly List<ChatMessage> _messages = new List<ChatMessage>();
        private string _systemPrompt;

        public void LoadSystemPrompt(string systemPrompt)
        {
            _systemPrompt = systemPrompt;
            ResetConversation();
        }

        public void ResetConversation()
        {
            _messages.Clear();
            // Index 0 is always the system message after a reset; before LoadSystemPrompt runs its
            // content is null.
            _messages.Add(new ChatMessage("system", _systemPrompt));
        }

        public IReadOnlyList<ChatMessage> Messages => _messages;

        public List<ChatMessage> BuildRequestWithUserTurn(string speakerUsername, string transcript)
        {
            // The speaker's name goes in brackets so the model can tell players apart, e.g.
            // "[Pilot]: open the doors".
            string content = "[" + speakerUsername + "]: " + transcript;
            _messages.Add(new ChatMessage("user", content));
            // A copy is returned, so later appends do not change the list already handed to the
            // caller; the user turn stays in history even if no reply is ever appended.
            return new List<ChatMessage>(_messages);
        }

        public void AppendAssistantReply(string reply)
        {
            _messages.Add(new ChatMessage("assistant", reply));
            // With a limit of 21, the system message plus 10 exchanges makes 21 and is kept; the
            // next user turn gives 22, and its reply gives 23 > 21, so everything but a fresh
            // system message is dropped.
            if (_messages.Count > VerityConfig.MessageLimit.Value)
                ResetConversation();
        }
    }
}
