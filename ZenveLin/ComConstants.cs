using System;
using System.Runtime.InteropServices;

namespace ZenveLin
{
    /// <summary>
    /// Class identifiers of the COM classes the credential provider registers and of the Windows provider it wraps.
    /// </summary>
    [ComVisible(false)]
    public static class ComConstants
    {
        /// <summary>
        /// CLSID of the Garsavia credential provider (registered under
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Providers).
        /// </summary>
        public const string GarsaviaCredentialProviderClsid = "e09c0a86-34ab-482b-9b2e-3b7b6172b644";

        /// <summary>
        /// CLSID of the Garsavia credential provider filter (registered under
        /// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\Credential Provider Filters).
        /// </summary>
        public const string GarsaviaCredentialProviderFilterClsid = "3f20d1aa-09d4-4767-b3f2-95d9632ac2f3";

        /// <summary>
        /// CLSID of Windows' own password credential provider (PasswordProvider, authui.dll).
        /// </summary>
        public static readonly Guid SystemPasswordCredentialProviderClsid = new Guid("60b78e88-ead8-445c-9cfd-0b87f74ea6cd");
    }
}
