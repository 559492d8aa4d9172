// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// the error WMI calls raise.
namespace System.Management
{
    /// <summary>
    /// Raised when a WMI operation fails (invalid namespace, class, query or property).
    /// </summary>
    [Serializable]
    internal class ManagementException : SystemException
    {
        public ManagementException(string message)
            : base(message)
        {
        }
    }
}
