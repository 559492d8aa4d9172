/*
 * Holds the variants that produced a non-exact match, with the base TypeToken naming this subtype;
 * MatchedVariants starts empty.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.PolicyEnforcement
{
    public class NonExactMatchAttributes : MatchAttributesBase
    {
        public string[] MatchedVariants { get; set; } = new string[0];
        [JsonConstructor]
        public NonExactMatchAttributes() { }
        public NonExactMatchAttributes(IEnumerable<string> matchedVariants)
        {
            MatchedVariants = matchedVariants.ToArray();
        }
        public NonExactMatchAttributes(string matchedVariant)
        {
            // A single variant, even null, becomes a one-element array.
            MatchedVariants = new string[] { matchedVariant };
        }
    }
}
