using System;

namespace ValdaTec.InternalLibraries.Diffing
{
    /// <summary>
    /// Leaves a property out of settings comparisons (values that change on their own, such as counters).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class IgnoreInDifferAttribute : Attribute
    {
    }
}
