using System;

namespace ValdaTec.Exceptions.ContainerData
{
    /// <summary>
    /// A data container's content cannot be read back (incomplete segments, wrong hash, unreadable payload).
    /// </summary>
    public class CorruptContainerDataException : Exception
    {
        public CorruptContainerDataException(string distinguishedName, string reason, Exception innerException = null)
            : base($"Container {distinguishedName} holds corrupt data: {reason}", innerException)
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }
}
