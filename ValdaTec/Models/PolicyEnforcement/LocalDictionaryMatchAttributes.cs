/*
 * Lists the dictionary terms behind a match, carrying the base TypeToken; Terms starts as an empty
 * array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Models.PolicyEnforcement
{
    public class LocalDictionaryMatchAttributes : MatchAttributesBase
    {
        public string[] Terms { get; set; } = new string[0];
        [JsonConstructor]
        public LocalDictionaryMatchAttributes() { }
        public LocalDictionaryMatchAttributes(IEnumerable<string> terms)
        {
            // Copies terms into a new array.
            Terms = terms.ToArray();
        }
    }
}
