// Replaces the .NET Framework's System.Management (WMI client) on Linux, where Mono does not implement WMI queries:
// only the members ValdaTec's WmiQueryProvider uses. The scope names the WMI namespace queried; this machine's
// root\cimv2 is the one answered (by Win32ClassProvider).
using System.Text.RegularExpressions;

namespace System.Management
{
    /// <summary>
    /// A WMI namespace on a machine, e.g. <c>\\.\root\cimv2</c>.
    /// </summary>
    internal class ManagementScope
    {
        private static readonly Regex PathPattern = new Regex(@"^(\\\\(?<machine>[^\\]+)\\)?(?<namespace>.+)$", RegexOptions.Compiled);

        public ManagementScope(string path)
        {
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public string Path { get; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connects to the namespace: this machine's root\cimv2.
        /// </summary>
        public void Connect()
        {
            Match match = PathPattern.Match(Path.Trim());
            if (!match.Success)
            {
                throw new ManagementException("Invalid namespace: " + Path);
            }

            string machine = match.Groups["machine"].Success ? match.Groups["machine"].Value : ".";
            bool isLocal = machine == "." || string.Equals(machine, "localhost", StringComparison.OrdinalIgnoreCase) || string.Equals(machine, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            if (!isLocal)
            {
                throw new ManagementException("The RPC server is unavailable: " + machine);
            }

            string wmiNamespace = match.Groups["namespace"].Value.Replace('/', '\\').Trim('\\');
            if (!string.Equals(wmiNamespace, @"root\cimv2", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid namespace: " + wmiNamespace);
            }

            IsConnected = true;
        }
    }
}
