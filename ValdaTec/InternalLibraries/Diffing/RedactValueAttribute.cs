using System;

namespace ValdaTec.InternalLibraries.Diffing
{
    /// <summary>
    /// A secret value: a comparison reports that it changed, never the value itself.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class RedactValueAttribute : Attribute
    {
    }
}
