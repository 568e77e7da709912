/*
 * Finds the ship's transform for Verity to anchor to and reports every candidate it looked at for
 * diagnostics. Fixed names are tried in order first. Otherwise every Transform is scanned, and the
 * one whose name contains "ship" with the most children is kept. GetPath formats a hierarchy path
 * for those diagnostic lines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Verity
{
    /// <summary>
    /// Finds the ship's transform: first by known object names, then by scanning for the
    /// "ship" object with the most children.
    /// </summary>
    public static class ShipLocator
    {
        /// <summary>
        /// Tried in this order, and the first hit wins; the last entry is a hierarchy path, which
        /// GameObject.Find also accepts.
        /// </summary>
        public static readonly string[] KnownAnchorNames = { "HangarShip", "ShipInside", "Environment/HangarShip" };

        public static Transform? FindBestAnchor(out string? matchedName, out List<string> allCandidatesSeen)
        {
            allCandidatesSeen = new List<string>();

            foreach (string name in KnownAnchorNames)
            {
                GameObject found = GameObject.Find(name);
                if (found != null)
                {
                    matchedName = name;
                    allCandidatesSeen.Add(name + " (known-name match)");
                    return found.transform;
                }
            }

            Transform? best = null;

            // Only objects returned by FindObjectsOfType are scanned, and the candidate list grows
            // by one line per match.
            foreach (Transform candidate in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (candidate.name.IndexOf("ship", StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // Names starting with "Verity" and anything under a Camera are excluded, so
                // Verity's own objects and camera rigs cannot win.
                if (candidate.name.StartsWith("Verity", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (candidate.GetComponentInParent<Camera>() != null)
                    continue;

                allCandidatesSeen.Add($"{candidate.name} (fallback scan, {candidate.childCount} children, path: {GetPath(candidate)})");

                // The comparison is strictly greater, so on equal child counts the first candidate
                // found is kept.
                if (best == null || candidate.childCount > best.childCount)
                    best = candidate;
            }

            matchedName = best != null ? best.name + " (fallback scan)" : null;
            return best;
        }

        /// <summary>
        /// Walks parent links up to the root and reverses them, giving a root-first path such as
        /// "A/B/C"; null yields an empty string.
        /// </summary>
        public static string GetPath(Transform? t)
        {
            List<string> parts = new List<string>();
            for (; t != null; t = t.parent)
                parts.Add(t.name);

            parts.Reverse();
            return string.Join("/", parts);
        }
    }
}
