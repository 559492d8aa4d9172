using System;

namespace ValdaTec.InternalLibraries.Diffing
{
    /// <summary>
    /// Makes the differ compare a non-public property.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class IncludeAttribute : Attribute
    {
    }
}
