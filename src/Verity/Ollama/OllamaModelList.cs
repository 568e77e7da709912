using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Verity.Config;
using Verity.Session;

namespace Verity.Ollama
{
    /// <summary>
    /// Fetches the list of models installed in the local Ollama instance via
    /// <c>GET /api/tags</c> and logs them.
    /// </summary>
    /// <remarks>
    /// Each client queries their OWN machine (<see cref="VerityConfig.GetOllamaBaseUrl"/>), not
    /// the host's: Ollama is local per-machine, so "which models can MY instance run" is the
    /// useful question. The note below covers the non-host case.
    /// </remarks>
    public static class OllamaModelList
    {
        /// <summary>
        /// A short timeout is used because this is only a listing call and the player is waiting on
        /// a log line.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };

        /// <summary>Runs the fetch asynchronously; the result is logged, nothing is returned.</summary>
        public static void RequestAndAnnounceInstalledModels()
        {
            // Intentionally unawaited - RunAsync catches and logs its own failures.
            RunAsync();
        }

        /// <summary>
        /// This is never awaited, so every exception must be caught in here or it would go
        /// unobserved.
        /// </summary>
        private static async Task RunAsync()
        {
            try
            {
                if (!HostDetector.IsHost)
                {
                    VerityPlugin.Log.LogInfo("[Verity] Note: Ollama is only used by the host. As a client this just checks YOUR machine's configured address.");
                }

                string baseUrl = VerityConfig.GetOllamaBaseUrl();
                // GetStringAsync throws on a non-success status, which lands in the catch below
                // alongside connection failures.
                string json = await Http.GetStringAsync(baseUrl + "/api/tags").ConfigureAwait(false);
                var response = JsonConvert.DeserializeObject<TagsResponse>(json);

                if (response?.Models == null || response.Models.Count == 0)
                {
                    VerityPlugin.Log.LogWarning("[Verity] Ollama returned no installed models.");
                    return;
                }

                VerityPlugin.Log.LogInfo("[Verity] Installed Ollama models (copy one into the Model field):");
                foreach (TagModel m in response.Models)
                {
                    VerityPlugin.Log.LogInfo("  - " + m.Name);
                }
            }
            catch (Exception ex)
            {
                // The address is included because a wrong host or port is the usual cause.
                VerityPlugin.Log.LogError("[Verity] Could not reach Ollama at " + VerityConfig.GetOllamaBaseUrl() + ": " + ex.Message);
            }
        }
    }
}
