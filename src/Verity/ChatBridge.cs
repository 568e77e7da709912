/*
 * Routes Verity's text into the game's HUD. Both public entry points drop blank messages and go
 * through AddLocalChatLine. AddLocalChatLine looks up the HUDManager singleton by reflection and
 * calls AddChatMessage with the sender name. With no HUD the text only reaches the BepInEx log.
 * When no overload accepts the arguments, or the call throws, it warns, lists the HUD's chat and
 * tip methods once, and falls back to ShowLocalTip, which calls DisplayTip the same way and logs
 * if that fails too. TryInvoke does the overload matching for both calls.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace Verity
{
    /// <summary>
    /// Shows Verity's replies and alerts in the game's chat box under the sender name "Verity".
    /// HUDManager is reached by reflection; if no usable AddChatMessage overload exists,
    /// the line is shown as an on-screen tip instead.
    /// </summary>
    public static class ChatBridge
    {
        /// <summary>
        /// Passed as the second argument to AddChatMessage and used as the header of the tip
        /// fallback.
        /// </summary>
        private const string SenderName = "Verity";

        // Last-resort diagnostics, logged once if chat output fails
        private static bool _loggedChatMethods;

        /// <summary>
        /// A private reply for this client's chat box; its tip fallback is shown as a warning.
        /// </summary>
        public static void ShowPrivateChat(string message)
        {
            // Blank or whitespace-only messages are dropped here, so nothing reaches the HUD or
            // the log.
            if (string.IsNullOrWhiteSpace(message))
                return;

            // true gives the tip fallback the warning style.
            AddLocalChatLine(message, true);
        }

        /// <summary>
        /// Local chat output; its tip fallback is shown as a normal tip.
        /// </summary>
        public static void AddSystemChatMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;

            // false gives the tip fallback the normal style.
            AddLocalChatLine(message, false);
        }

        private static void AddLocalChatLine(string message, bool isWarning)
        {
            // The HUD is looked up again on each call rather than cached, so a HUD that appears or
            // is replaced later is picked up.
            object? hud = FindHudManager();
            if (hud == null)
            {
                // Without a HUD the text only reaches the log; the tip path is not tried because
                // ShowLocalTip would find no HUD either.
                VerityPlugin.Log.LogInfo($"[Verity chat] {message}");
                return;
            }

            // TryInvoke returns false both when no overload fits (message, sender) and when the
            // call throws, so either case ends in the tip fallback below.
            if (TryInvoke(hud, "AddChatMessage", message, SenderName))
                return;

            // No usable AddChatMessage overload - show the line as a local tip instead.
            VerityPlugin.Log.LogWarning("[Verity] HUDManager.AddChatMessage was not found - falling back to an on-screen tip.");
            // Runs after the warning so the method list appears next to it, and only on the first
            // failure.
            LogChatMethodsOnce(hud);

            ShowLocalTip(SenderName, message, isWarning);
        }

        /// <summary>
        /// Shows a tip through HUDManager.DisplayTip, or logs it when that is not available.
        /// </summary>
        public static void ShowLocalTip(string header, string body, bool isWarning)
        {
            object? hud = FindHudManager();
            if (hud == null)
            {
                // Uses the same log format, with the header prefixed, whenever the HUD or
                // DisplayTip is unavailable.
                VerityPlugin.Log.LogInfo($"[Verity tip] {header}: {body}");
                return;
            }

            // DisplayTip(string header, string body, bool isWarningTip, string prefabTipName)
            if (!TryInvoke(hud, "DisplayTip", header, body, isWarning, "smallTip"))
                VerityPlugin.Log.LogInfo($"[Verity tip] {header}: {body}");
        }

        // ----------------------------------------------------------------
        // Reflection plumbing
        // ----------------------------------------------------------------

        private static object? FindHudManager()
        {
            // Resolves only if a HUDManager type is loaded from Assembly-CSharp; otherwise GetType
            // returns null and every caller falls back to logging.
            Type? hudType = Type.GetType("HUDManager, Assembly-CSharp");
            if (hudType == null)
                return null;

            // A static Instance property is tried first, then a static field of the same name;
            // public and non-public members both count.
            PropertyInfo? property = hudType.GetProperty(
                "Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null)
                return property.GetValue(null, null);

            FieldInfo? field = hudType.GetField(
                "Instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            // Null when neither member exists or when the singleton has not been assigned yet.
            return field?.GetValue(null);
        }

        private static void LogChatMethodsOnce(object hud)
        {
            if (_loggedChatMethods)
                return;

            // The flag is set before the listing is tried, so a listing that throws is never
            // retried.
            _loggedChatMethods = true;

            try
            {
                List<string> found = new List<string>();

                // DeclaredOnly restricts the list to methods HUDManager declares itself, leaving
                // out inherited ones.
                foreach (MethodInfo method in hud.GetType().GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    // Keeps names containing "chat" or "tip" in any letter case, such as
                    // AddChatMessage or DisplayTip.
                    if (method.Name.IndexOf("chat", StringComparison.OrdinalIgnoreCase) < 0 &&
                        method.Name.IndexOf("Tip", StringComparison.OrdinalIgnoreCase) < 0)
                        continue;

                    string parameters = string.Join(", ", method.GetParameters()
                        .Select(p => p.ParameterType.Name + " " + p.Name).ToArray());

                    // Each entry is a signature-like line: visibility, return type name, method
                    // name and the typed parameter list.
                    found.Add((method.IsPublic ? "public" : "non-public") + " " +
                              method.ReturnType.Name + " " + method.Name + "(" + parameters + ")");
                }

                VerityPlugin.Log.LogWarning(
                    "[Verity] HUDManager chat/tip methods in this game version: " +
                    (found.Count > 0 ? string.Join(" | ", found.ToArray()) : "none found"));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invokes the first overload of methodName whose parameters accept args by position and
        /// returns true; returns false if none fits or the call throws.
        /// </summary>
        private static bool TryInvoke(object target, string methodName, params object[] args)
        {
            // The catch sits outside the loop, so an overload that throws ends the whole search
            // instead of letting the next overload be tried.
            try
            {
                foreach (MethodInfo method in target.GetType().GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                {
                    if (method.Name != methodName)
                        continue;

                    ParameterInfo[] parameters = method.GetParameters();
                    // Parameterless overloads are skipped.
                    if (parameters.Length == 0)
                        continue;

                    int requiredParameters = 0;
                    foreach (ParameterInfo parameter in parameters)
                    {
                        if (!parameter.IsOptional)
                            requiredParameters++;
                    }

                    // An overload needing more arguments than were supplied is skipped; supplied
                    // arguments beyond an overload's parameter count are simply not passed.
                    if (requiredParameters > args.Length)
                        continue;

                    object?[] invokeArgs = new object?[parameters.Length];
                    bool compatible = true;

                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // An argument fits only if it is non-null and an instance of the parameter
                        // type. A boxed bool matches a bool parameter, but a null argument never
                        // matches.
                        if (i < args.Length && args[i] != null && parameters[i].ParameterType.IsInstanceOfType(args[i]))
                        {
                            invokeArgs[i] = args[i];
                        }
                        else if (parameters[i].IsOptional)
                        {
                            // Type.Missing makes Invoke use the declared default. For example,
                            // with args (message, sender), an optional third parameter gets its
                            // default.
                            invokeArgs[i] = Type.Missing;
                        }
                        else
                        {
                            // A required parameter with no fitting argument rejects this overload,
                            // and the loop moves to the next one.
                            compatible = false;
                            break;
                        }
                    }

                    if (!compatible)
                        continue;

                    method.Invoke(target, invokeArgs);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Invoke wraps exceptions thrown inside the target method in
                // TargetInvocationException; the inner exception carries the game's own message.
                Exception unwrapped = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException
                    : ex;

                VerityPlugin.Log.LogWarning($"[Verity] {methodName} failed: {unwrapped.Message}");
            }

            return false;
        }
    }
}
