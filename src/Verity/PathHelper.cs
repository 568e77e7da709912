/*
 * Builds paths next to the plugin's own DLL: the plugin folder, a TTS voices folder and an
 * optional system prompt override file.
 */
using System.IO;
using System.Reflection;

namespace Verity
{
    public static class PathHelper
    {
        public static string PluginRoot =>
            Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        public static string TtsVoicesDir => Path.Combine(PluginRoot, "TTS-Company-Voices");

        public static string SystemPromptOverridePath => Path.Combine(PluginRoot, "system_prompt.txt");
    }
}
