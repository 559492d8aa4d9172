using System;
using System.Collections.Generic;

namespace ValdaTec.InternalLibraries.Diffing
{
    /// <summary>
    /// Options of <see cref="JsonDiffer"/>.
    /// </summary>
    public class Options
    {
        /// <summary>
        /// Per element type, the comparer that tells which items of two arrays are the same item, so that arrays of
        /// such items are compared item by item (added / removed / changed) rather than as a whole.
        /// </summary>
        public Dictionary<Type, IIdentifierEqualityComparer> ArrayEqualityComparers { get; set; } = new Dictionary<Type, IIdentifierEqualityComparer>();

        /// <summary>
        /// Text written in place of values marked with <see cref="RedactValueAttribute"/>.
        /// </summary>
        public string RedactedValueText { get; set; } = "********";

        /// <summary>
        /// Nesting depth beyond which objects are compared as whole values.
        /// </summary>
        public int MaxDepth { get; set; } = 32;
    }
}
