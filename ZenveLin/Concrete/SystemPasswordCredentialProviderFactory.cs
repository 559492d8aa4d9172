/*
 * Creates the Windows system password credential provider as a COM object from its CLSID. The
 * result is null if that object does not implement ICredentialProvider.
 */
using System;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace ZenveLin.Concrete
{
    [ComVisible(false)]
    public class SystemPasswordCredentialProviderFactory : ISystemPasswordCredentialProviderFactory
    {
        public ICredentialProvider Create() {
            var sysPasswordProviderType = Type.GetTypeFromCLSID(ComConstants.SystemPasswordCredentialProviderClsid);
            return Activator.CreateInstance(sysPasswordProviderType) as ICredentialProvider;
        }
    }
}
