/*
 * As with ProtectedData, Unprotect needs the same secondary entropy that Protect used.
 */
using System.Security.Cryptography;

namespace ValdaTec.Abstract.DotNetFramework
{
    public interface IDpapi
    {
        byte[] Protect(byte[] data, byte[] secondaryEntropy, DataProtectionScope scope);
        byte[] Unprotect(byte[] data, byte[] secondaryEntropy, DataProtectionScope scope);
    }
}
