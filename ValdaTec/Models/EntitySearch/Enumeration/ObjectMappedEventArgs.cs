using System;

namespace ValdaTec.Models.EntitySearch.Enumeration
{
    /// <summary>
    /// Raised when an AD object (user, group, container or OU) was mapped to a monitoring policy.
    /// </summary>
    public class ObjectMappedEventArgs : EventArgs
    {
        public ObjectMappedEventArgs(string distinguishedName)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }
}
