using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using ZenveLin.Abstract;
using ZenveLin.Interop;
using ZenveLin.PInvoke;

namespace ZenveLin.Concrete
{
    /// <summary>
    /// Builds credential serializations for the Negotiate package, the way Windows' own providers do: a packed
    /// authentication buffer (credui) for the general case, and a packed KERB_INTERACTIVE_UNLOCK_LOGON with a
    /// protected password for unlocking a workstation. The buffers are allocated with CoTaskMemAlloc and freed by
    /// LogonUI.
    /// </summary>
    [ComVisible(false)]
    public class CredentialPackager : ICredentialPackager
    {
        private const string NegotiatePackageName = "Negotiate";

        public _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentials(int flags, string username, string password)
        {
            int size = 0;
            CredUIExternals.CredPackAuthenticationBuffer(flags, username, password, IntPtr.Zero, ref size);
            if (size <= 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            IntPtr buffer = Marshal.AllocCoTaskMem(size);
            if (!CredUIExternals.CredPackAuthenticationBuffer(flags, username, password, buffer, ref size))
            {
                int error = Marshal.GetLastWin32Error();
                Marshal.FreeCoTaskMem(buffer);
                throw new Win32Exception(error);
            }

            return new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = LookupNegotiatePackage(),
                clsidCredentialProvider = new Guid(ComConstants.GarsaviaCredentialProviderClsid),
                cbSerialization = (uint)size,
                rgbSerialization = buffer
            };
        }

        public _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION PackageCredentialsForUnlock(string username, string password)
        {
            string domain;
            string user;
            SplitDomainAndUsername(username, out domain, out user);

            string protectedPassword = ProtectIfNecessary(password ?? string.Empty);

            uint authPackage = LookupNegotiatePackage();
            int size;
            IntPtr buffer = PackUnlockLogon(domain, user, protectedPassword, out size);

            return new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION
            {
                ulAuthenticationPackage = authPackage,
                clsidCredentialProvider = new Guid(ComConstants.GarsaviaCredentialProviderClsid),
                cbSerialization = (uint)size,
                rgbSerialization = buffer
            };
        }

        private static void SplitDomainAndUsername(string qualifiedName, out string domain, out string user)
        {
            qualifiedName = qualifiedName ?? string.Empty;
            int separator = qualifiedName.IndexOf('\\');
            if (separator >= 0)
            {
                domain = qualifiedName.Substring(0, separator);
                user = qualifiedName.Substring(separator + 1);
            }
            else if (qualifiedName.Contains("@"))
            {
                // a UPN carries its domain
                domain = string.Empty;
                user = qualifiedName;
            }
            else
            {
                // local account
                domain = Environment.MachineName;
                user = qualifiedName;
            }
        }

        private static string ProtectIfNecessary(string password)
        {
            if (password.Length == 0)
            {
                return password;
            }

            int protectionType;
            if (Advapi32Externals.CredIsProtected(password, out protectionType) && protectionType != 0)
            {
                // already protected (CredUserProtection or CredTrustedProtection)
                return password;
            }

            int chars = 0;
            int type = 0;
            Advapi32Externals.CredProtect(false, password, password.Length + 1, IntPtr.Zero, ref chars, ref type);
            if (chars <= 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            IntPtr protectedBuffer = Marshal.AllocHGlobal(chars * 2);
            try
            {
                if (!Advapi32Externals.CredProtect(false, password, password.Length + 1, protectedBuffer, ref chars, ref type))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                return Marshal.PtrToStringUni(protectedBuffer);
            }
            finally
            {
                Marshal.FreeHGlobal(protectedBuffer);
            }
        }

        private static uint LookupNegotiatePackage()
        {
            IntPtr lsaHandle;
            uint status = Secur32Externals.LsaConnectUntrusted(out lsaHandle);
            if (status != 0)
            {
                throw new Win32Exception(unchecked((int)status), "LsaConnectUntrusted failed: 0x" + status.ToString("X8"));
            }

            IntPtr name = Marshal.StringToHGlobalAnsi(NegotiatePackageName);
            try
            {
                var packageName = new LSA_STRING
                {
                    Length = (ushort)NegotiatePackageName.Length,
                    MaximumLength = (ushort)(NegotiatePackageName.Length + 1),
                    Buffer = name
                };

                uint package;
                status = Secur32Externals.LsaLookupAuthenticationPackage(lsaHandle, ref packageName, out package);
                if (status != 0)
                {
                    throw new Win32Exception(unchecked((int)status), "LsaLookupAuthenticationPackage failed: 0x" + status.ToString("X8"));
                }

                return package;
            }
            finally
            {
                Marshal.FreeHGlobal(name);
                Secur32Externals.LsaDeregisterLogonProcess(lsaHandle);
            }
        }

        /// <summary>
        /// Lays out a KERB_INTERACTIVE_UNLOCK_LOGON followed by its three strings in one buffer; the string pointers
        /// hold offsets from the start of the buffer, as LSA expects of a serialized logon.
        /// </summary>
        private static IntPtr PackUnlockLogon(string domain, string user, string password, out int size)
        {
            int headerSize = Marshal.SizeOf(typeof(KERB_INTERACTIVE_UNLOCK_LOGON));
            int domainBytes = domain.Length * 2;
            int userBytes = user.Length * 2;
            int passwordBytes = password.Length * 2;
            size = headerSize + domainBytes + userBytes + passwordBytes;

            IntPtr buffer = Marshal.AllocCoTaskMem(size);

            int offset = headerSize;
            var logon = new KERB_INTERACTIVE_UNLOCK_LOGON
            {
                Logon = new KERB_INTERACTIVE_LOGON
                {
                    MessageType = KERB_INTERACTIVE_LOGON.KerbWorkstationUnlockLogon,
                    LogonDomainName = PlaceString(buffer, domain, ref offset),
                    UserName = PlaceString(buffer, user, ref offset),
                    Password = PlaceString(buffer, password, ref offset)
                },
                LogonId = new LUID()
            };

            Marshal.StructureToPtr(logon, buffer, false);
            return buffer;
        }

        private static UNICODE_STRING PlaceString(IntPtr buffer, string value, ref int offset)
        {
            byte[] bytes = System.Text.Encoding.Unicode.GetBytes(value);
            Marshal.Copy(bytes, 0, IntPtr.Add(buffer, offset), bytes.Length);

            var result = new UNICODE_STRING
            {
                Length = (ushort)bytes.Length,
                MaximumLength = (ushort)bytes.Length,
                Buffer = new IntPtr(offset)
            };

            offset += bytes.Length;
            return result;
        }
    }
}
