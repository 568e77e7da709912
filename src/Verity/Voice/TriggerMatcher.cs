using System;
using System.Collections.Generic;
using System.Text;

namespace Verity.Voice
{
    /// <summary>
    /// Fuzzy trigger matching that jumps over a leading filler-word preamble.
    /// </summary>
    public static class TriggerMatcher
    {
        /// <summary>
        /// Words that say nothing about intent. They are never joined into a two-word
        /// trigger candidate and are stripped from the start of the query.
        /// </summary>
        private static readonly HashSet<string> Fillers = new HashSet<string>
        {
            "hey", "hi", "hello", "okay", "ok", "yo", "oh", "so", "uh", "um", "uhm", "well", "and", "please"
        };

        /// <summary>
        /// Common words that sound close to a trigger. As single tokens they only match
        /// a trigger exactly, never through a fuzzy guess.
        /// </summary>
        private static readonly HashSet<string> NeverFuzzyTrigger = new HashSet<string>
        {
            "very", "every", "vary", "verse", "verb", "verge", "versus", "verdict", "verify", "variety", "various",
            "berry", "merry", "ferry", "sherry", "cherry", "merit", "marity", "charity", "clarity", "parity", "purity", "sanity", "vanity", "gravity", "safety", "city", "pretty", "dirty", "party", "thirty", "forty", "sixty", "empty", "verdant", "wordy", "nerdy", "nerdi", "birdie", "bernie"
        };

        /// <summary>
        /// Lower-cases and splits on anything but letters, digits and apostrophes, so "Hey,
        /// Verity's" gives ["hey", "verity's"].
        /// </summary>
        public static string[] Tokenize(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return Array.Empty<string>();

            List<string> tokens = new List<string>();
            StringBuilder current = new StringBuilder();

            foreach (char ch in text.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(ch) || ch == '\'')
                {
                    current.Append(ch);
                }
                else if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Length = 0;
                }
            }

            if (current.Length > 0)
                tokens.Add(current.ToString());

            return tokens.ToArray();
        }

        /// <summary>
        /// Tries every single token and every adjacent pair as a trigger candidate; pairs let a
        /// name split by the recogniser, such as "ver itty", be joined back together.
        /// </summary>
        public static TriggerMatch Match(string text, IList<string> triggers, float minSimilarity)
        {
            TriggerMatch result = new TriggerMatch
            {
                Found = false,
                Query = string.Empty,
                Trigger = string.Empty,
                Heard = string.Empty
            };

            string[] tokens = Tokenize(text);
            // With no tokens or triggers, Found stays false and every string field is empty.
            if (tokens.Length == 0 || triggers == null || triggers.Count == 0)
                return result;

            int bestStart = int.MaxValue;
            float bestScore = -1f;
            int bestLength = 0;
            string? bestTrigger = null;
            string? bestHeard = null;

            for (int start = 0; start < tokens.Length; start++)
            {
                for (int length = 1; length <= 2 && start + length <= tokens.Length; length++)
                {
                    string candidate;

                    if (length == 1)
                    {
                        candidate = tokens[start];
                    }
                    else
                    {
                        // A pair that includes a filler is skipped, so "hey" is never glued onto
                        // the next word.
                        if (Fillers.Contains(tokens[start]) || Fillers.Contains(tokens[start + 1]))
                            continue;

                        candidate = tokens[start] + tokens[start + 1];
                    }

                    foreach (string trigger in triggers)
                    {
                        if (string.IsNullOrEmpty(trigger))
                            continue;

                        // A single token from the never-fuzzy list only counts as an exact match.
                        if (candidate != trigger && length == 1 && NeverFuzzyTrigger.Contains(candidate))
                            continue;

                        float score = Similarity(candidate, trigger);
                        if (score < minSimilarity)
                            continue;

                        // Higher score wins; on a tie prefer the shorter phrase, then the
                        // earliest position.
                        if (score > bestScore + 0.0001f || (Math.Abs(score - bestScore) <= 0.0001f && (length < bestLength || (length == bestLength && start < bestStart))))
                        {
                            bestStart = start;
                            bestScore = score;
                            bestLength = length;
                            bestTrigger = trigger;
                            bestHeard = candidate;
                        }
                    }
                }
            }

            if (bestTrigger == null)
                return result;

            result.Found = true;
            result.Trigger = bestTrigger;
            result.Heard = bestHeard;
            result.Score = bestScore;
            result.StartToken = bestStart;
            result.TokenCount = bestLength;
            result.Query = BuildQuery(tokens, bestStart, bestLength);
            return result;
        }

        /// <summary>
        /// Everything except the consumed trigger words. If the utterance began with
        /// filler words, that whole preamble is treated as having been the "trigger" and
        /// skipped too - leading filler words (stutters, politeness) are not the start of
        /// the request.
        /// </summary>
        private static string BuildQuery(string[] tokens, int start, int length)
        {
            bool fillerPreamble = true;
            for (int i = 0; i < start; i++)
            {
                if (!Fillers.Contains(tokens[i]))
                {
                    fillerPreamble = false;
                    break;
                }
            }

            List<string> query = new List<string>();

            if (!fillerPreamble)
            {
                for (int i = 0; i < start; i++)
                    query.Add(tokens[i]);
            }

            for (int i = start + length; i < tokens.Length; i++)
                query.Add(tokens[i]);

            // Drop any filler words still leading the query.
            while (query.Count > 0 && Fillers.Contains(query[0]))
                query.RemoveAt(0);

            return string.Join(" ", query.ToArray());
        }

        /// <summary>
        /// Similarity of the phonetic forms: one minus the edit distance divided by the
        /// longer length, so a long phrase cannot match a short trigger by accident.
        /// </summary>
        public static float Similarity(string a, string b)
        {
            // Both sides go through the same phonetic form, so "Verity" and "veritee" both become
            // "vériti" style strings and compare equal.
            a = Phonetic(a);
            b = Phonetic(b);

            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return 0f;

            int max = Math.Max(a.Length, b.Length);
            int distance = Levenshtein(a, b);
            // Example: distance 1 over a longer length of 6 gives 1 - 1/6, about 0.83.
            return 1f - (float)distance / max;
        }

        /// <summary>
        /// Lower-cases, merges a few spellings of the same sound and collapses
        /// repeated letters.
        /// </summary>
        private static string Phonetic(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            // "ph" sounds as "f"; "ee", "ea", "ey" and "y" sound as "i".
            s = s.ToLowerInvariant()
                 .Replace("ph", "f")
                 .Replace("ee", "i").Replace("ea", "i").Replace("ey", "i")
                 .Replace("y", "i");

            StringBuilder sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                if (sb.Length > 0 && sb[sb.Length - 1] == ch)
                    continue;

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Two-row Levenshtein distance that keeps only the previous and current rows; memory is
        /// O(length of s2).
        /// </summary>
        private static int Levenshtein(string s1, string s2)
        {
            int[] previous = new int[s2.Length + 1];
            int[] current = new int[s2.Length + 1];

            for (int j = 0; j <= s2.Length; j++)
                previous[j] = j;

            for (int i = 1; i <= s1.Length; i++)
            {
                current[0] = i;
                for (int j = 1; j <= s2.Length; j++)
                {
                    int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                    current[j] = Math.Min(
                        Math.Min(previous[j] + 1, current[j - 1] + 1),
                        previous[j - 1] + cost);
                }

                // After the swap, previous holds the row just finished, so the result is read from
                // previous.
                int[] swap = previous;
                previous = current;
                current = swap;
            }

            return previous[s2.Length];
        }
    }
}
