using System.Collections.Generic;

namespace ValdaTec.Abstract.DataStorage.ActiveDirectory.Management
{
    /// <summary>
    /// Conflicts come back as plain strings in a sequence, which may hold no entries.
    /// </summary>
    public interface IGarsaviaAdContainerConflictFinder
    {
        /// <summary>
        ///     Returns the set of objects and containers whose DN depth is less than the computed TTL-any. This is used to aid
        ///     in determining housekeeping conflicts.
        /// </summary>
        /// <returns></returns>
        IEnumerable<string> FindConflicts();
    }
}
