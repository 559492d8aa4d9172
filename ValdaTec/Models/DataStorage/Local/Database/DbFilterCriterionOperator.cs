using System;

namespace ValdaTec.Models.DataStorage.Local.Database
{
    /// <summary>
    /// Comparison of a database filter criterion; <see cref="Not"/> may be combined with any other value to negate it.
    /// </summary>
    [Flags]
    public enum DbFilterCriterionOperator
    {
        NotSet = 0,
        Equal = 1,
        GreaterThan = 2,
        GreaterThanOrEqual = 4,
        LessThan = 8,
        LessThanOrEqual = 16,
        In = 32,
        IsNull = 64,
        IsNotNull = 128,
        StartsWith = 256,
        EndsWith = 512,
        Contains = 1024,
        Not = 32768
    }
}
