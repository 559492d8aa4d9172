/*
 * Builds the wrapped credential for an inner credential by calling a delegate supplied at
 * construction, so whoever registers the factory decides how each wrapper is built.
 */
namespace ZenveLin.Concrete
{
    using System;
    using System.Runtime.InteropServices;
    using Abstract;
    using Interop;

    /// <summary>
    /// The attribute hides this type from COM clients.
    /// </summary>
    [ComVisible(false)]
    public class GarsaviaCredentialProviderCredentialFactory : IGarsaviaCredentialProviderCredentialFactory
    {
        private readonly Func<ICredentialProviderCredential2, IGarsaviaCredentialProviderCredential> innerFactory;

        public GarsaviaCredentialProviderCredentialFactory(Func<ICredentialProviderCredential2, IGarsaviaCredentialProviderCredential> innerFactory)
        {
            this.innerFactory = innerFactory;
        }

        public IGarsaviaCredentialProviderCredential Create(ICredentialProviderCredential2 innerCredential)
        {
            return this.innerFactory(innerCredential);
        }
    }
}
