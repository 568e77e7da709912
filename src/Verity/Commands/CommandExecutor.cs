/*
 * Turns bracketed command tags in model output into game actions. ExtractAndStrip removes the tags
 * from each text chunk and queues ParsedCommand values. Execute later sends each queued command to
 * a lights, face, scrap or kill handler, and logs any exception instead of letting it escape. The
 * lights and kill handlers first try a game RPC found by reflection, then fall back to acting on
 * local objects. The only shared state is a per-conversation kill flag. DoKill sets it once a
 * target is found, and only NotifyConversationReset clears it.
 */
using GameNetcodeStuff;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Unity.Netcode;
using UnityEngine;
using Verity.Entity;
using Verity.Networking;

namespace Verity.Commands;

public static class CommandExecutor
{
    /// <summary>
    /// Becomes true once a kill target has been resolved. While it is true, every later Kill
    /// command is dropped until NotifyConversationReset clears it.
    /// </summary>
    private static bool _killUsedThisConversation;

    /// <summary>
    /// Clearing the flag allows one more kill in the next conversation.
    /// </summary>
    public static void NotifyConversationReset() => _killUsedThisConversation = false;

    /// <summary>
    /// Group 1 captures the tag body. KILL needs a colon and at least one non-']' character after
    /// it, so "[[KILL]]" without a name is not matched and stays in the text. Case is ignored and
    /// spaces inside the brackets are allowed, e.g. "[[ lights_on ]]".
    /// </summary>
    private static readonly Regex TagPattern = new Regex(
        @"\[\[\s*(LIGHTS_ON|LIGHTS_OFF|FACE_MAD|CHECK_SCRAP|KILL\s*:\s*[^\]]+)\s*\]\]",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Pulls every [[TAG]] out of a chunk of model text, queues them into <paramref name="collector"/>,
    /// and returns the chunk with the tags removed so it isn't spoken aloud or shown on screen.
    /// </summary>
    public static string ExtractAndStrip(string chunk, List<ParsedCommand> collector)
    {
        var stripped = TagPattern.Replace(chunk, match =>
        {
            // Trim removes trailing whitespace that the greedy [^\]]+ part can capture. For
            // example, "[[KILL: Alice ]]" gives "KILL: Alice".
            var body = match.Groups[1].Value.Trim();
            if (body.StartsWith("KILL", StringComparison.OrdinalIgnoreCase))
            {
                // Only the text between the first and second colon is used, so "KILL: Bob:x" gives
                // victim "Bob". With "[[KILL: ]]" the regex captures a single space as the name,
                // which trims to empty, and DoKill then ignores it.
                var parts = body.Split(':');
                var victim = parts.ElementAtOrDefault(1)?.Trim();
                collector.Add(new ParsedCommand(CommandType.Kill, victim));
            }
            else if (body.Equals("LIGHTS_ON", StringComparison.OrdinalIgnoreCase))
            {
                collector.Add(new ParsedCommand(CommandType.LightsOn));
            }
            else if (body.Equals("LIGHTS_OFF", StringComparison.OrdinalIgnoreCase))
            {
                collector.Add(new ParsedCommand(CommandType.LightsOff));
            }
            else if (body.Equals("FACE_MAD", StringComparison.OrdinalIgnoreCase))
            {
                collector.Add(new ParsedCommand(CommandType.FaceMad));
            }
            else if (body.Equals("CHECK_SCRAP", StringComparison.OrdinalIgnoreCase))
            {
                collector.Add(new ParsedCommand(CommandType.CheckScrap));
            }
            // Returning an empty string deletes the whole tag, brackets included, so the text is
            // left without it.
            return string.Empty;
        });

        // Collapse any runs of whitespace the tag removal leaves behind.
        return Regex.Replace(stripped, @"\s{2,}", " ").Trim();
    }

    /// <summary>
    /// Command types the switch does not list do nothing. A handler exception is logged with the
    /// command type and is not rethrown to the caller.
    /// </summary>
    public static void Execute(ParsedCommand cmd)
    {
        try
        {
            switch (cmd.Type)
            {
                case CommandType.LightsOn: ToggleShipLights(true); break;
                case CommandType.LightsOff: ToggleShipLights(false); break;
                case CommandType.FaceMad: DoFaceMad(); break;
                case CommandType.CheckScrap: DoCheckScrap(); break;
                case CommandType.Kill: DoKill(cmd.Argument); break;
            }
        }
        catch (Exception ex)
        {
            VerityPlugin.Log.LogError($"[Verity] Command {cmd.Type} failed: {ex}");
        }
    }

    /// <summary>
    /// Tries three routes in order and stops at the first that applies. First is the ShipLights
    /// server RPC. Second is setting enabled on every Light under the ship anchor, inactive objects
    /// included. Third is interacting with a light switch object found by name, which does not use
    /// the on flag.
    /// </summary>
    private static void ToggleShipLights(bool on)
    {
        // Preferred path: the ShipLights network RPC.
        if (TryToggleViaShipLightsRpc(on)) return;

        // Fallback: toggle the Light components under the ship anchor, or the switch object.
        var anchor = ShipLocator.FindBestAnchor(out var anchorName, out _);
        if (anchor != null)
        {
            var lights = anchor.GetComponentsInChildren<Light>(true);
            if (lights.Length > 0)
            {
                foreach (var l in lights) l.enabled = on;
                VerityPlugin.Log.LogInfo($"[Verity] Toggled {lights.Length} light(s) under '{anchorName}' to {(on ? "on" : "off")}.");
                return;
            }
        }

        // "light switch" is looked up first, and "ShipLightSwitch" only if that is not found.
        var switchObj = GameObject.Find("light switch") ?? GameObject.Find("ShipLightSwitch");
        if (switchObj == null)
        {
            VerityPlugin.Log.LogWarning("[Verity] Could not find any ship lights to toggle (no ShipLights RPC, no Light components under the ship anchor, and no light switch object).");
            return;
        }

        // An InteractTrigger is used when present. Otherwise SendMessage calls any Interact method
        // on the object's components, and DontRequireReceiver makes a missing receiver a no-op.
        var trigger = switchObj.GetComponent<InteractTrigger>();
        if (trigger != null)
        {
            trigger.Interact(null);
            return;
        }

        switchObj.SendMessage("Interact", null, SendMessageOptions.DontRequireReceiver);
    }

    /// <summary>
    /// Returns true only when the type, a live instance and the method were all found and the call
    /// did not throw. Any missing piece or exception returns false, so the caller moves on to its
    /// fallbacks.
    /// </summary>
    private static bool TryToggleViaShipLightsRpc(bool on)
    {
        try
        {
            var shipLightsType = ReflectionHelpers.FindType("ShipLights");
            if (shipLightsType == null) return false;
            var instance = UnityEngine.Object.FindObjectOfType(shipLightsType);
            if (instance == null) return false;
            var m = shipLightsType.GetMethod("SetShipLightsServerRpc");
            if (m == null) return false;
            // The on flag is passed as the method's single argument.
            m.Invoke(instance, new object[] { on });
            VerityPlugin.Log.LogInfo($"[Verity] Ship lights set to {(on ? "on" : "off")} via ShipLights.SetShipLightsServerRpc.");
            return true;
        }
        catch (Exception ex)
        {
            VerityPlugin.Log.LogWarning($"[Verity] ShipLights.SetShipLightsServerRpc attempt failed, falling back: {ex.Message}");
            return false;
        }
    }

    private static void DoFaceMad()
    {
        // With no network manager instance the null-conditional call does nothing.
        VerityNetworkManager.Instance?.BroadcastFace(VerityFaceState.Mad);
    }

    private static void DoCheckScrap()
    {
        var allItems = UnityEngine.Object.FindObjectsOfType<GrabbableObject>();
        var shipBounds = GameObject.Find("ShipInsideRoomBounds")?.GetComponent<Collider>();

        // A long total avoids int overflow when many items are summed.
        long totalValue = 0;
        int count = 0;
        foreach (var item in allItems)
        {
            // Skip objects still held by a player.
            if (item.isHeld) continue;
            // Each TryGetBool result is a nullable bool. The test below rejects an item only on an
            // explicit isScrap false or isPocketed true, so a null result lets the item count.
            var isScrap = ReflectionHelpers.TryGetBool(item.itemProperties, "isScrap");
            var inShipRoom = ReflectionHelpers.TryGetBool(item, "isInShipRoom");
            var pocketed = ReflectionHelpers.TryGetBool(item, "isPocketed");
            // Ship membership uses the first available source: the item's own isInShipRoom flag,
            // else whether its position lies inside the ShipInsideRoomBounds collider, else
            // whether its root object's name contains "Ship". For example, an item with no flag,
            // no bounds object and root "HangarShip" counts.
            if (isScrap != false && pocketed != true &&
                (inShipRoom.HasValue ? inShipRoom.Value
                    : shipBounds != null ? shipBounds.bounds.Contains(item.transform.position)
                    : item.transform.root.name.Contains("Ship")))
            {
                totalValue += item.scrapValue;
                count++;
            }
        }
        VerityPlugin.Log.LogInfo($"[Verity] Scrap check: {count} item(s), {totalValue} total value in ship.");

        VerityNetworkManager.Instance?.BroadcastAnnouncement($"[Verity] Ship scrap value checked: {totalValue} credits worth of scrap aboard.");
    }

    /// <summary>
    /// The kill flag is checked before anything else but set only after a target is found, so a
    /// blank or unknown name does not use up the conversation's one kill.
    /// </summary>
    private static void DoKill(string targetUsername)
    {
        if (_killUsedThisConversation)
        {
            VerityPlugin.Log.LogWarning("[Verity] Model attempted a second kill in the same conversation - blocked by safety backstop.");
            return;
        }
        if (string.IsNullOrWhiteSpace(targetUsername)) return;

        // Checks connected clients' player objects for a PlayerControllerB whose playerUsername
        // matches case-insensitively. Clients without a player object or controller are skipped,
        // and the first match wins.
        var target = NetworkManager.Singleton.ConnectedClientsList
            .Select(c => c.PlayerObject?.GetComponent<PlayerControllerB>())
            .FirstOrDefault(p => p != null && p.playerUsername.Equals(targetUsername, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            VerityPlugin.Log.LogWarning($"[Verity] Kill target '{targetUsername}' not found.");
            return;
        }

        _killUsedThisConversation = true;
        VerityPlugin.Log.LogWarning($"[Verity] Executing kill command against {targetUsername}.");

        // The direct KillPlayer call on the target runs only when the reflected server RPC is
        // missing or throws.
        if (!TryKillViaServerRpc(target))
        {
            VerityPlugin.Log.LogWarning("[Verity] KillPlayerServerRpc not found/failed - falling back to direct KillPlayer (may not sync correctly for a remote player).");
            target.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown, 0, default(Vector3), false);
        }
    }

    /// <summary>
    /// Calls KillPlayerServerRpc via reflection, filling each parameter by its name and type.
    /// </summary>
    private static bool TryKillViaServerRpc(PlayerControllerB target)
    {
        // The first method with the name is used, and each argument is chosen by name first, then
        // by type, so an enum named "cause…" gets value 0, an int "player…" parameter the target's
        // index among the round's players, and any "anim…" parameter gets 0.
        try
        {
            var method = typeof(PlayerControllerB).GetMethods()
                .FirstOrDefault(m => m.Name == "KillPlayerServerRpc");
            if (method == null) return false;

            // args is filled in parameter order so it lines up with the method's signature for
            // Invoke.
            var parameters = method.GetParameters();
            var args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                var pName = parameters[i].Name?.ToLowerInvariant() ?? "";
                var pType = parameters[i].ParameterType;

                // Branch order settles overlaps, because name tests come before type tests. An int
                // named "playerClientId" gets the index, while other ints get 0. A Vector3, bool,
                // int or float type match also beats a declared default. Array.IndexOf gives -1 if
                // the target is not in allPlayerScripts.
                if (pName.Contains("cause") && pType.IsEnum)
                    args[i] = Enum.ToObject(pType, 0); // CauseOfDeath.Unknown
                else if (pName.Contains("player") && pType == typeof(int))
                    args[i] = Array.IndexOf(StartOfRound.Instance.allPlayerScripts, target);
                else if (pName.Contains("anim"))
                    args[i] = 0;
                else if (pType == typeof(Vector3))
                    args[i] = Vector3.zero;
                else if (pType == typeof(bool))
                    args[i] = true;
                else if (pType == typeof(int))
                    args[i] = 0;
                else if (pType == typeof(float))
                    args[i] = 0f;
                else if (parameters[i].HasDefaultValue)
                    args[i] = parameters[i].DefaultValue;
                else
                    args[i] = pType.IsValueType ? Activator.CreateInstance(pType) : null;
            }

            // An exception thrown inside the RPC arrives wrapped in a TargetInvocationException.
            // It is caught below and turned into false.
            method.Invoke(target, args);
            VerityPlugin.Log.LogInfo("[Verity] Kill executed via PlayerControllerB.KillPlayerServerRpc.");
            return true;
        }
        catch (Exception ex)
        {
            VerityPlugin.Log.LogWarning($"[Verity] KillPlayerServerRpc reflection attempt failed: {ex.Message}");
            return false;
        }
    }
}
