// Stands in for System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain() on Linux, where Mono throws
// NotImplementedException: the computer's domain is located as Windows locates it, through DsGetDcName (netapi32,
// whose stand-in answers from this machine's stand-in domain). Only the members WmiQueryProvider uses.
using System.Runtime.InteropServices;
using ValdaTec.PInvoke.NetApi32;

namespace System.DirectoryServices.ActiveDirectory
{
    internal sealed class Domain : IDisposable
    {
        private Domain(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public static Domain GetComputerDomain()
        {
            if (NetApi32Externals.DsGetDcName(null, null, IntPtr.Zero, null, DSGETDCNAME_FLAGS.DS_RETURN_DNS_NAME, out IntPtr info) != 0)
            {
                throw new ActiveDirectoryObjectNotFoundException("The computer is not joined to a domain.", typeof(Domain), null);
            }

            return new Domain(((DOMAIN_CONTROLLER_INFO)Marshal.PtrToStructure(info, typeof(DOMAIN_CONTROLLER_INFO))).DomainName);
        }

        public void Dispose()
        {
        }
    }
}
