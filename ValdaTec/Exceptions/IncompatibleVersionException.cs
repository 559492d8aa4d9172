using System;
using System.Collections.Generic;
using System.Linq;

namespace ValdaTec.Exceptions
{
    /// <summary>
    /// Thrown when settings cannot be saved because other domain controllers run a newer settings schema.
    /// </summary>
    public class IncompatibleVersionException : Exception
    {
        public IncompatibleVersionException(string message, IEnumerable<string> updatableServerNames)
            : base(message)
        {
            UpdatableServerNames = (updatableServerNames ?? Enumerable.Empty<string>()).ToArray();
        }

        /// <summary>
        /// The servers that can update the settings.
        /// </summary>
        public IReadOnlyList<string> UpdatableServerNames { get; }
    }
}
