/*
 * After GameNetworkManager.Start, registers Verity's network prefab; any exception is logged
 * rather than thrown, so a failure does not escape into the game's Start.
 */
using System;
using HarmonyLib;
using Verity.Networking;

namespace Verity.Patches
{
    [HarmonyPatch(typeof(GameNetworkManager), "Start")]
    public static class VerityNetworkPrefabPatch
    {
        [HarmonyPostfix]
        public static void Postfix()
        {
            try
            {
                VerityNetworkManager.RegisterNetworkPrefab();
            }
            catch (Exception ex)
            {
                VerityPlugin.Log.LogError($"[Verity] Network prefab registration patch failed: {ex}");
            }
        }
    }
}
