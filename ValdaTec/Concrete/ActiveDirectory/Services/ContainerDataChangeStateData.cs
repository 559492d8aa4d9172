using System.DirectoryServices.Protocols;

using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Concrete.ActiveDirectory.Services
{
    /// <summary>
    /// Holds data required to properly identify a given AD value as having changed for an individual change notification
    /// </summary>
    public class ContainerDataChangeStateData
    {
        /// <summary>
        /// Last seen URL setting value.
        /// </summary>
        public string LastKnownUrlValue { get; set; }
    }
}
