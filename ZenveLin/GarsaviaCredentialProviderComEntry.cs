using System;
using System.Runtime.InteropServices;
using Autofac;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace ZenveLin
{
    /// <summary>
    /// The COM class LogonUI and CredUI create for the Garsavia credential provider. Every call goes to
    /// <see cref="IGarsaviaCredentialProvider"/>, resolved from the process's container.
    /// </summary>
    [ComVisible(true)]
    [Guid(ComConstants.GarsaviaCredentialProviderClsid)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GarsaviaCredentialProviderComEntry : ICredentialProvider, ICredentialProviderSetUserArray
    {
        private readonly IGarsaviaCredentialProvider provider;

        public GarsaviaCredentialProviderComEntry()
        {
            this.provider = ZenveLinContainer.Instance.Resolve<IGarsaviaCredentialProvider>();
        }

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            return this.provider.SetUsageScenario(cpus, dwFlags);
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            return this.provider.SetSerialization(ref pcpcs);
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            return this.provider.Advise(pcpe, upAdviseContext);
        }

        public int UnAdvise()
        {
            return this.provider.UnAdvise();
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            return this.provider.GetFieldDescriptorCount(out pdwCount);
        }

        public int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd)
        {
            return this.provider.GetFieldDescriptorAt(dwIndex, ppcpfd);
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            return this.provider.GetCredentialCount(out pdwCount, out pdwDefault, out pbAutoLogonWithDefault);
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            return this.provider.GetCredentialAt(dwIndex, out ppcpc);
        }

        public int SetUserArray(ICredentialProviderUserArray users)
        {
            return this.provider.SetUserArray(users);
        }
    }
}
