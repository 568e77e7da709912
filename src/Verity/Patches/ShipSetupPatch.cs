/*
 * After each StartOfRound.Start, creates a throwaway GameObject whose coroutine polls ShipLocator
 * for a ship anchor and then spawns Verity 1.5 units above it. The search waits between attempts,
 * so the anchor can appear a few frames late. The shared _runnerActive flag makes a new Postfix
 * return early while a search is in progress. The runner clears the flag and destroys itself when
 * done, or clears it from OnDestroy if the scene unloads first.
 */
using System.Collections;
using HarmonyLib;
using UnityEngine;
using Verity.Entity;

namespace Verity.Patches
{
    [HarmonyPatch(typeof(StartOfRound), "Start")]
    public static class ShipSetupPatch
    {
        /// <summary>
        /// Set by the coroutine when the search starts and cleared on finish or destroy.
        /// </summary>
        private static bool _runnerActive = false;

        [HarmonyPostfix]
        public static void Postfix()
        {
            if (_runnerActive) return;

            GameObject runnerObj = new GameObject("VerityShipAnchorRunner");
            runnerObj.AddComponent<AnchorFinderRunner>();
        }

        private class AnchorFinderRunner : MonoBehaviour
        {
            private void Start()
            {
                StartCoroutine(FindAnchorAndSpawn());
            }

            private IEnumerator FindAnchorAndSpawn()
            {
                _runnerActive = true;

                Transform anchor = null;
                // At most 30 attempts with 0.5 s waits between them, about 15 s in all. The loop
                // ends on the first attempt that returns an anchor.
                for (int attempt = 0; attempt < 30 && anchor == null; attempt++)
                {
                    anchor = ShipLocator.FindBestAnchor(
                        out string sourceDescription,
                        out _);

                    if (anchor == null)
                    {
                        yield return new WaitForSeconds(0.5f);
                        continue;
                    }

                    VerityPlugin.Log.LogInfo($"[Verity] Anchored to '{sourceDescription}'.");
                }

                if (anchor == null)
                {
                    VerityPlugin.Log.LogError("[Verity] Could not find any ship anchor after 15 seconds - " +
                        "Verity was placed at world origin and will not be visible. Press the " +
                        "'1. System Info' button in the LethalConfig menu while standing in the ship " +
                        "- it lists every candidate object found so you can " +
                        "identify the right one and add it to ShipLocator.KnownAnchorNames.");
                }

                // Runs whether or not an anchor was found, so a failed search still spawns with a
                // null anchor.
                VerityEntity.SpawnInShip(anchor, new Vector3(0f, 1.5f, 0f));

                _runnerActive = false;
                Destroy(gameObject);
            }

            // A runner destroyed mid-search (the scene unloads) lets the next round start search again.
            private void OnDestroy() => _runnerActive = false;
        }
    }
}
