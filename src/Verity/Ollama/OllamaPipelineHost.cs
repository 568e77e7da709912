using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Unity.Netcode;
using Verity.Commands;
using Verity.Networking;
using Verity.Voice;

namespace Verity.Ollama
{
    /// <summary>
    /// Host-side orchestrator. Owns the single Ollama reasoning path: conversation memory,
    /// <see cref="OllamaClient"/> calls, and routing finished replies back to the requesting
    /// client via <see cref="VerityNetworkManager"/>.
    /// </summary>
    public class OllamaPipelineHost
    {
        /// <summary>
        /// This holds state across turns, so there is one conversation for the whole lobby, not one
        /// per player.
        /// </summary>
        private readonly ConversationStore _conversation = new ConversationStore();
        private readonly OllamaClient _client = new OllamaClient();
        private CancellationTokenSource _cts;

        public static OllamaPipelineHost Instance { get; } = new OllamaPipelineHost();

        /// <summary>Sets the base Verity personality prompt and resets memory for a new conversation.</summary>
        public void LoadSystemPrompt(string systemPrompt)
        {
            // The system prompt replaces the memory before command state is reset, so both
            // describe the same new conversation.
            _conversation.LoadSystemPrompt(systemPrompt);
            // A new system prompt means a new conversation, so per-conversation command state
            // is reset here as well.
            CommandExecutor.NotifyConversationReset();
        }

        /// <summary>
        /// Runs one Ollama turn to completion and routes the reply back to the client that asked.
        /// Called on the host for each incoming transcript.
        /// </summary>
        public async void HandleTranscript(ulong clientId, string username, string transcript)
        {
            // Only the host may call Ollama. Anywhere else, fail loudly instead of calling
            // this machine's own localhost.
            NetworkManager nm = NetworkManager.Singleton;
            // NetworkManager is null outside a session, so null is treated as not-host.
            if (nm == null || !nm.IsServer)
            {
                VerityPlugin.Log.LogError("[Verity] A request reached the Ollama pipeline on a machine that is NOT the host, so Ollama was not called. This should never happen - please report it.");
                // Chat and the listener are Unity objects, so they are only touched on the main
                // thread.
                UnityMainThread.Post(() =>
                {
                    ChatBridge.ShowPrivateChat("Verity can only think on the host, and your request didn't reach it. Please report this.");
                    VoiceListener.Instance?.OnReplyFailed();
                });
                return; 
            }

            // A newer transcript cancels the previous turn's stream. The older turn stops at its
            // next line check.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();

            try
            {
                // The user turn is recorded before the request, so it stays in memory even if the
                // request fails.
                List<ChatMessage> messages = _conversation.BuildRequestWithUserTurn(username, transcript);

                // Commands can arrive anywhere within a model turn, including mid-stream
                // (potentially spanning a chunk boundary). So:
                // 1) Each raw sentence goes through ExtractStreamingChunk, which buffers any
                //    dangling "[[" tag fragment across chunk boundaries instead of
                //    forwarding it, and strips complete tags out. 2) Only clean spoken text
                //    makes it into `spokenParts`, and only completed tags land in
                //    `pendingCommands` (stripped via CommandExecutor.ExtractAndStrip).
                var pendingCommands = new List<ParsedCommand>();
                // incompleteTag persists across sentence callbacks and holds a "[[" fragment still
                // waiting for its "]]".
                var incompleteTag = new StringBuilder();
                var spokenParts = new List<string>();
                // The callback runs on whichever thread the stream continuation is on after
                // ConfigureAwait(false), not the main thread.
                var spokenLock = new object();

                // After this await the code may be on a pool thread, which is why all game-facing
                // work below goes through UnityMainThread.Post.
                string fullReply = await _client
                    .StreamChatAsync(messages, sentence =>
                    {
                        string streamable = ExtractStreamingChunk(sentence, incompleteTag, pendingCommands);
                        if (!string.IsNullOrWhiteSpace(streamable))
                        {
                            lock (spokenLock) { spokenParts.Add(streamable.Trim()); }
                        }
                    }, _cts.Token);

                // A tag the model opened but never closed ("[[IDENTIFY") stays buffered in
                // incompleteTag waiting for a "]]" that doesn't come - flush it here so it is
                // still parsed and any text in it is kept.
                if (incompleteTag.Length > 0)
                {
                    // Whatever text ExtractAndStrip leaves from the unclosed tag is spoken rather
                    // than dropped.
                    string dangling = CommandExecutor.ExtractAndStrip(incompleteTag.ToString(), pendingCommands);
                    incompleteTag.Clear();
                    if (!string.IsNullOrWhiteSpace(dangling))
                    {
                        lock (spokenLock) { spokenParts.Add(dangling.Trim()); }
                    }
                }

                string spokenText;
                // Parts are joined with spaces because each was trimmed when added.
                lock (spokenLock) { spokenText = string.Join(" ", spokenParts); }

                // Strip any remaining "[[...]]" or unterminated "[[..<end of string>" by shape:
                // the spoken reply must never contain a command tag.
                spokenText = Regex.Replace(spokenText, @"\[\[.*?(\]\]|$)", " ", RegexOptions.Singleline).Trim();

                // Copy parsed commands now so the main-thread closure below sees a fixed
                // snapshot. They are executed before SendReply releases the slot.
                var commands = new List<ParsedCommand>(pendingCommands);

                UnityMainThread.Post(() =>
                {
                    // The raw reply, tags included, goes into memory, so the model sees its own
                    // earlier commands.
                    _conversation.AppendAssistantReply(fullReply);

                    // This must come after the append, because the check reads the message count
                    // that results from it.
                    if (WasConversationReset(fullReply))
                    {
                        CommandExecutor.NotifyConversationReset();
                    }

                    foreach (ParsedCommand command in commands)
                    {
                        CommandExecutor.Execute(command);
                    }

                    // This must be last: SendReply ends the session, and commands should run while
                    // the slot is still held.
                    VerityNetworkManager.Instance?.SendReply(clientId, spokenText);
                });
            }
            catch (Exception ex)
            {
                // A cancellation thrown during the send also lands here and releases the slot for
                // this turn's client.
                VerityPlugin.Log.LogError("[Verity] Ollama pipeline failed: " + ex.Message);

                UnityMainThread.Post(() =>
                {
                    VerityNetworkManager.Instance?.SendErrorAndRelease(
                        clientId,
                        "Verity couldn't reach Ollama just now. Check that Ollama is running on the host.");
                });
            }
        }

        /// <summary>
        /// Streams a raw chunk of Ollama output (possibly a full sentence, possibly mid-sentence
        /// with a command tag straddling chunk boundaries) and returns only the clean,
        /// spoken-safe text from it, buffering any command tags it encounters into
        /// <paramref name="commands"/>.
        /// </summary>
        /// <remarks>
        /// State carried across calls in <paramref name="incompleteTag"/>: a "[[" fragment with
        /// no closing "]]" within the same batch gets held here and prepended to the next
        /// incoming batch before extraction runs again, so a tag like "[[FACE_" / "HAPPY]]"
        /// split across two TTS chunk boundaries is still recognised as one tag instead of
        /// being spoken aloud as two separate fragments. An unclosed "[[" at the very end of
        /// the whole stream is flushed by the caller (HandleTranscript) using
        /// <see cref="CommandExecutor.ExtractAndStrip"/> rather than silently dropped.
        /// </remarks>
        private static string ExtractStreamingChunk(string chunk, StringBuilder incompleteTag, List<ParsedCommand> commands)
        {
            // Any fragment held from the previous call is prepended so a split tag is parsed
            // whole. For example, "Hi [[FACE_" returns "Hi" and holds "[[FACE_". Then "HAPPY]]
            // ok." completes the tag and returns "ok.".
            incompleteTag.Append(chunk ?? string.Empty);
            string buffered = incompleteTag.ToString();

            // Process all COMPLETE tags first, then peel off at most one trailing incomplete
            // tag to hold for the next chunk.
            int searchFrom = 0;
            string spokenSoFar = string.Empty;
            while (true)
            {
                // searchFrom marks the end of text already handed to ExtractAndStrip, so nothing
                // is parsed twice.
                int open = buffered.IndexOf("[[", searchFrom, StringComparison.Ordinal);

                if (open < 0)
                {
                    string safe = buffered.Substring(searchFrom);
                    incompleteTag.Clear();
                    return JoinSpoken(spokenSoFar, CommandExecutor.ExtractAndStrip(safe, commands));
                }

                int close = buffered.IndexOf("]]", open + 2, StringComparison.Ordinal);

                if (close < 0)
                {
                    // Only the text before the unclosed "[[" is spoken. The fragment is held back
                    // whole.
                    string safe = buffered.Substring(searchFrom, open - searchFrom);
                    incompleteTag.Clear();
                    incompleteTag.Append(buffered.Substring(open));
                    return JoinSpoken(spokenSoFar, CommandExecutor.ExtractAndStrip(safe, commands));
                }

                // Text before the tag and the tag itself go to ExtractAndStrip together, which
                // records the command and removes the tag.
                string consumed = JoinSpoken(spokenSoFar, CommandExecutor.ExtractAndStrip(
                    buffered.Substring(searchFrom, close + 2 - searchFrom),
                    commands));

                searchFrom = close + 2;

                // A buffer that ends exactly on "]]" leaves nothing to carry over.
                if (searchFrom >= buffered.Length)
                {
                    incompleteTag.Clear();
                    return consumed;
                }

                // Found a complete tag but more text still follows in this batch - check the
                // rest for another tag too (could be back-to-back tags in one chunk).
                if (searchFrom > 0 && buffered.IndexOf("[[", searchFrom, StringComparison.Ordinal) >= 0)
                {
                    // Re-run extraction from here; it'll either yield more complete tags or hold
                    // any trailing fragment per the logic above.
                    spokenSoFar = consumed;
                    continue;
                }

                // Rest of buffer has no "[[" at all - just strip it and make sure nothing
                // from this batch stays buffered for the next one.
                string remainder = buffered.Substring(searchFrom);
                incompleteTag.Clear();
                // Trim covers the case where the remainder strips down to nothing.
                return (consumed + " " + CommandExecutor.ExtractAndStrip(remainder, commands)).Trim();
            }
        }

        private static string JoinSpoken(string earlier, string next)
        {
            // An empty earlier part adds no leading space.
            return string.IsNullOrEmpty(earlier) ? next : (earlier + " " + next).Trim();
        }

        /// <summary>
        /// True when the conversation holds no more than one message after this turn's reply
        /// was appended.
        /// </summary>
        private bool WasConversationReset(string _)
        {
            // At most one message left after appending means the history was cleared during this
            // turn.
            return _conversation.Messages.Count <= 1;
        }
    }
}
