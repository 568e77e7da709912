/*
 * Returns the system prompt text. A system_prompt.txt beside the DLL wins, then the embedded
 * resource, and then a one-line built-in default.
 */
using System.IO;
using System.Reflection;

namespace Verity
{
    public static class SystemPromptLoader
    {
        public static string Load()
        {
            if (File.Exists(PathHelper.SystemPromptOverridePath))
                return File.ReadAllText(PathHelper.SystemPromptOverridePath);

            using (Stream? s = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Verity.Resources.system_prompt.txt"))
            {
                // This default is used only when the override file is absent and the embedded
                // resource is not found.
                if (s == null)
                    return "You are Verity, a shipboard AI.";
                using StreamReader r = new StreamReader(s);
                return r.ReadToEnd();
            }
        }
    }
}
