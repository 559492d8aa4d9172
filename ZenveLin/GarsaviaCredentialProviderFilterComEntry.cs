using System;
using System.Runtime.InteropServices;
using Autofac;
using ValdaTec.Abstract;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace ZenveLin
{
    /// <summary>
    /// The COM class LogonUI and CredUI create for the Garsavia credential provider filter. It reads the native
    /// provider CLSID and BOOL arrays, lets <see cref="IGarsaviaCredentialProviderFilter"/> decide, and writes the
    /// allowed flags back.
    /// </summary>
    [ComVisible(true)]
    [Guid(ComConstants.GarsaviaCredentialProviderFilterClsid)]
    [ClassInterface(ClassInterfaceType.None)]
    public class GarsaviaCredentialProviderFilterComEntry : ICredentialProviderFilterCorrected
    {
        private readonly IGarsaviaCredentialProviderFilter filter;
        private readonly IMarshalUtils marshalUtils;
        private readonly ILoggerService loggerService;

        public GarsaviaCredentialProviderFilterComEntry()
        {
            var container = ZenveLinContainer.Instance;
            this.filter = container.Resolve<IGarsaviaCredentialProviderFilter>();
            this.marshalUtils = container.Resolve<IMarshalUtils>();
            this.loggerService = container.Resolve<ILoggerService>();
        }

        public int Filter(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags, IntPtr rgclsidProviders, IntPtr rgbAllow, uint cProviders)
        {
            try
            {
                Guid[] providerClassIds = this.marshalUtils.PtrToGuidArray(rgclsidProviders, cProviders);
                bool[] allowed = this.marshalUtils.PtrToBoolArray(rgbAllow, cProviders);

                if (this.filter.Filter(cpus, dwFlags, cProviders, providerClassIds, allowed))
                {
                    this.marshalUtils.WriteBoolArray(rgbAllow, allowed);
                }

                return StatusCode.S_OK;
            }
            catch (Exception ex)
            {
                // LogonUI then shows every provider
                this.loggerService.Error(ex, $"{this.GetType().Name}.{nameof(this.Filter)} failed: {ex.Message}");
                return Marshal.GetHRForException(ex);
            }
        }

        public int UpdateRemoteCredential(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsIn, out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcsOut)
        {
            return this.filter.UpdateRemoteCredential(ref pcpcsIn, out pcpcsOut);
        }
    }
}
