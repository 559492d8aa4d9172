/*
 * Passes byte arrays to Windows DPAPI through ProtectedData; Unprotect needs the same secondary
 * entropy that Protect was given, and the scope ties data to the user or the machine.
 */
using ValdaTec.Abstract.DotNetFramework;
using System.Security.Cryptography;

namespace ValdaTec.Concrete.Wrappers.DotNetFramework
{
    public class DpapiWrapper : IDpapi
    {
        public byte[] Protect(byte[] data, byte[] secondaryEntropy, DataProtectionScope scope)
        {
            return ProtectedData.Protect(data, secondaryEntropy, scope);
        }

        public byte[] Unprotect(byte[] data, byte[] secondaryEntropy, DataProtectionScope scope)
        {
            return ProtectedData.Unprotect(data, secondaryEntropy, scope);
        }
    }
}
