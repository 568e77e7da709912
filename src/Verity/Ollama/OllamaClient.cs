using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Verity.Config;

namespace Verity.Ollama
{
    /// <summary>
    /// Thin HTTP client for the host's local Ollama instance.
    /// </summary>
    public class OllamaClient
    {
        /// <summary>
        /// One client is shared by every call. Timeout applies to each whole request, so a streamed
        /// reply that takes longer than 60 seconds in total is cut off as well.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            // Overall cap on any single request. Long enough for a slow first token, but not so
            // long that a crashed Ollama daemon freezes the host's request forever.
            Timeout = TimeSpan.FromSeconds(60)
        };

        /// <summary>
        /// Pre-loads the configured model into VRAM so the first real request doesn't pay the
        /// cold-start cost. Called when Ollama becomes the active backend.
        /// </summary>
        /// <remarks>
        /// This uses <c>/api/chat</c> with an empty <c>messages</c> array, which makes Ollama
        /// load the model and answer immediately. Nothing is added to the conversation history.
        ///
        /// Best-effort either way - a failure here just means the first command is slower.
        /// </remarks>
        public async Task WarmUpAsync()
        {
            try
            {
                // The URL is read per call, so a config change takes effect on the next warm-up
                // without a restart.
                string baseUrl = VerityConfig.GetOllamaBaseUrl();
                string body = JsonConvert.SerializeObject(new
                {
                    model      = VerityConfig.OllamaModel.Value,
                    messages   = new object[] { },
                    keep_alive = "30m"
                });

                // This token and the client-wide Timeout both apply, and whichever expires first
                // cancels the send.
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(120)))
                using (var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat"))
                {
                    req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    // The body is never read. Only the status code matters for the log line.
                    using (HttpResponseMessage resp = await Http.SendAsync(req, cts.Token).ConfigureAwait(false))
                    {
                        VerityPlugin.Log.LogInfo(resp.IsSuccessStatusCode
                            ? "[Verity] Ollama model '" + VerityConfig.OllamaModel.Value + "' warmed up."
                            : "[Verity] Ollama warm-up returned " + (int)resp.StatusCode + " (is the model name right?).");
                    }
                }
            }
            catch (Exception ex)
            {
                // Info rather than error: warm-up is optional, and a later real request reports
                // any failure itself.
                VerityPlugin.Log.LogInfo("[Verity] Ollama warm-up skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends a chat request to Ollama and streams the reply, invoking
        /// <paramref name="onSentenceReady"/> with each complete sentence as it arrives so TTS can
        /// start speaking before the full reply is generated. Returns the full raw reply text.
        /// </summary>
        public async Task<string> StreamChatAsync(
            List<ChatMessage> messages,
            Action<string> onSentenceReady,
            CancellationToken ct)
        {
            string baseUrl = VerityConfig.GetOllamaBaseUrl();
            string body = JsonConvert.SerializeObject(new ChatRequest
            {
                Model    = VerityConfig.OllamaModel.Value,
                Messages = messages,
                Stream   = true
            });

            using (var httpReq = new HttpRequestMessage(HttpMethod.Post, baseUrl + "/api/chat"))
            {
                httpReq.Content = new StringContent(body, Encoding.UTF8, "application/json");

                // ResponseHeadersRead returns as soon as headers arrive, so lines can be read
                // while Ollama is still generating instead of after the whole body is buffered.
                using (HttpResponseMessage response = await Http.SendAsync(
                    httpReq, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    // A non-2xx status throws before any sentence is emitted, and the caller's
                    // catch then turns it into a player-facing error.
                    response.EnsureSuccessStatusCode();

                    Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                    using (var reader = new StreamReader(stream))
                    {
                        var fullReply = new StringBuilder();
                        var pendingSentence = new StringBuilder();

                        // Cancellation is only checked between lines. A ReadLineAsync already
                        // waiting is not interrupted by this check.
                        while (!reader.EndOfStream && !ct.IsCancellationRequested)
                        {
                            string line = await reader.ReadLineAsync().ConfigureAwait(false);
                            if (string.IsNullOrWhiteSpace(line)) continue;

                            // Ollama streams one JSON object per line. A malformed line throws out
                            // of the whole call rather than being skipped.
                            ChatStreamChunk chunk = JsonConvert.DeserializeObject<ChatStreamChunk>(line);

                            // Chunks without message content, such as a bare final stats object,
                            // add nothing but can still stop the loop through Done.
                            if (chunk?.Message?.Content == null) continue;

                            fullReply.Append(chunk.Message.Content);
                            pendingSentence.Append(chunk.Message.Content);

                            string current = pendingSentence.ToString();
                            // This splits at the LAST ender, so several sentences in one chunk are
                            // emitted as one callback. For example, pending "Hi. Ok! Th" sends
                            // "Hi. Ok!" and keeps " Th". A decimal such as "3.5" also splits at
                            // its point.
                            int sentenceEnd = current.LastIndexOfAny(SentenceEnders);
                            if (sentenceEnd >= 0)
                            {
                                string ready = current.Substring(0, sentenceEnd + 1).Trim();
                                string leftover = current.Substring(sentenceEnd + 1);

                                if (ready.Length > 0)
                                {
                                    onSentenceReady(ready);
                                }

                                pendingSentence.Clear();
                                pendingSentence.Append(leftover);
                            }

                            // The Done chunk ends reading even if the server keeps the connection
                            // open.
                            if (chunk.Done) break;
                        }

                        // Text after the last ender, for example a reply with no final
                        // punctuation, would otherwise never be spoken.
                        string trailing = pendingSentence.ToString().Trim();
                        if (trailing.Length > 0)
                        {
                            onSentenceReady(trailing);
                        }

                        // This is the raw text, command tags included. Only the callbacks see text
                        // meant for speech.
                        return fullReply.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// A newline counts as an ender, so list-style replies are spoken line by line.
        /// </summary>
        private static readonly char[] SentenceEnders = { '.', '!', '?', '\n' };
    }
}
