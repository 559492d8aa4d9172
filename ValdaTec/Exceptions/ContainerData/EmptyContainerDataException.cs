using System;

namespace ValdaTec.Exceptions.ContainerData
{
    /// <summary>
    /// A data container holds no readable data yet (e.g. it is still being written).
    /// </summary>
    public class EmptyContainerDataException : Exception
    {
        public EmptyContainerDataException(string distinguishedName)
            : base($"Container {distinguishedName} holds no data yet.")
        {
            DistinguishedName = distinguishedName;
        }

        public string DistinguishedName { get; }
    }
}
