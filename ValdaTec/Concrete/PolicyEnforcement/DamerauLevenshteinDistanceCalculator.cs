/*
 * Computes the optimal-string-alignment form of the Damerau–Levenshtein distance with a full
 * (m+1)×(n+1) dynamic-programming table, counting insertions, deletions, substitutions and
 * adjacent transpositions as one edit each.
 */
using System;
using ValdaTec.Abstract.PolicyEnforcement;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class DamerauLevenshteinDistanceCalculator : IPasswordDifferenceCalculator
    {
        public int Calculate(string s, string t)
        {
            var bounds = new { Height = s.Length + 1, Width = t.Length + 1 };

            int[,] matrix = new int[bounds.Height, bounds.Width];

            // The first column and row hold the cost of building each prefix from an empty string,
            // so the distance from an empty string is the other string's length.
            for (int height = 0; height < bounds.Height; height++) { matrix[height, 0] = height; };
            for (int width = 0; width < bounds.Width; width++) { matrix[0, width] = width; };

            for (int height = 1; height < bounds.Height; height++)
            {
                for (int width = 1; width < bounds.Width; width++)
                {
                    int cost = (s[height - 1] == t[width - 1]) ? 0 : 1;
                    int insertion = matrix[height, width - 1] + 1;
                    int deletion = matrix[height - 1, width] + 1;
                    int substitution = matrix[height - 1, width - 1] + cost;

                    int distance = Math.Min(insertion, Math.Min(deletion, substitution));

                    // For adjacent transpositions, take "ab" against "ba": at cell (2,2) the cost
                    // is 1 and matrix[0,0] + 1 gives 1, instead of 2 substitutions.
                    if (height > 1 && width > 1 && s[height - 1] == t[width - 2] && s[height - 2] == t[width - 1])
                    {
                        distance = Math.Min(distance, matrix[height - 2, width - 2] + cost);
                    }

                    matrix[height, width] = distance;
                }
            }

            // The bottom-right cell holds the distance between the full strings; for example,
            // "kitten" and "sitting" give 3.
            return matrix[bounds.Height - 1, bounds.Width - 1];
        }
    }
}
