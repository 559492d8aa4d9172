// Stand-in for Windows' own password credential provider (PasswordProvider {60b78e88-ead8-445c-9cfd-0b87f74ea6cd},
// authui.dll), which Garsavia's provider wraps and which exists only on Windows: its "Change a password" tile with one
// credential holding the user name, old, new and confirm password fields and the submit button, keeping the values
// LogonUI sets. Only the members that LogonUI's change-password calls reach through GarsaviaCredentialProvider and
// GarsaviaCredentialProviderCredential do work; the interfaces' other members answer E_NOTIMPL. Built by mcs, which sees
// ZenveLin.dll's embedded interop types (Roslyn does not). Nothing goes to LSA here: the serialization holds the typed
// values, not Kerberos' change-password request.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using ZenveLin;
using ZenveLin.Abstract;
using ZenveLin.Interop;

namespace SystemPasswordCredentialProvider
{
    /// <summary>Hands Garsavia's provider the stand-in instead of COM activation; the tile is the signed-in user's.</summary>
    public class PasswordProviderFactory : ISystemPasswordCredentialProviderFactory
    {
        private readonly string signedInUser;

        public PasswordProviderFactory(string signedInUser)
        {
            this.signedInUser = signedInUser;
        }

        public ICredentialProvider Create()
        {
            return new PasswordProvider(this.signedInUser);
        }
    }

    public class PasswordProvider : ICredentialProvider
    {
        internal static readonly _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR[] Fields =
        {
            Field(FieldIds.SFI_USERNAME, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_EDIT_TEXT, "User name"),
            Field(FieldIds.SFI_PASSWORD, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "Old password"),
            Field(FieldIds.SFI_NEW_PASSWORD, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "New password"),
            Field(FieldIds.SFI_CONFIRM_PASSWORD, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_PASSWORD_TEXT, "Confirm password"),
            Field(5, _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON, "Submit")
        };

        private readonly string signedInUser;
        private PasswordCredential credential;

        public PasswordProvider(string signedInUser)
        {
            this.signedInUser = signedInUser;
        }

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            if (cpus != _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
            {
                return StatusCode.E_NOTIMPL;
            }

            this.credential = new PasswordCredential(this.signedInUser);
            return StatusCode.S_OK;
        }

        public int Advise(ICredentialProviderEvents pcpe, ulong upAdviseContext)
        {
            return StatusCode.S_OK;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            pdwCount = (uint)Fields.Length;
            return StatusCode.S_OK;
        }

        public int GetFieldDescriptorAt(uint dwIndex, IntPtr ppcpfd)
        {
            if (dwIndex >= Fields.Length)
            {
                return StatusCode.E_INVALIDARG;
            }

            IntPtr descriptor = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)));
            Marshal.StructureToPtr(Fields[dwIndex], descriptor, false);
            Marshal.WriteIntPtr(ppcpfd, descriptor);
            return StatusCode.S_OK;
        }

        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            pdwCount = this.credential == null ? 0u : 1u;
            pdwDefault = 0;
            pbAutoLogonWithDefault = 0;
            return StatusCode.S_OK;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            ppcpc = dwIndex == 0 ? this.credential : null;
            return ppcpc == null ? StatusCode.E_INVALIDARG : StatusCode.S_OK;
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs) => StatusCode.E_NOTIMPL;

        public int UnAdvise() => StatusCode.E_NOTIMPL;

        private static _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR Field(uint id, _CREDENTIAL_PROVIDER_FIELD_TYPE type, string label)
        {
            return new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR { dwFieldID = id, cpft = type, pszLabel = label };
        }
    }

    /// <summary>The change-password credential: the tile of a typed user name, so it has no SID.</summary>
    public class PasswordCredential : ICredentialProviderCredential2
    {
        private const int STATUS_SUCCESS = 0;
        private const int STATUS_PASSWORD_RESTRICTION = unchecked((int)0xC000006C);

        private readonly Dictionary<uint, string> values = new Dictionary<uint, string>();

        public PasswordCredential(string userName)
        {
            foreach (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR field in PasswordProvider.Fields)
            {
                if (field.cpft != _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SUBMIT_BUTTON)
                {
                    this.values[field.dwFieldID] = string.Empty;
                }
            }

            this.values[FieldIds.SFI_USERNAME] = userName;
        }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            return StatusCode.S_OK;
        }

        public int GetUserSid(out string sid)
        {
            sid = null;
            return StatusCode.S_FALSE;
        }

        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            return this.values.TryGetValue(dwFieldID, out ppsz) ? StatusCode.S_OK : StatusCode.E_INVALIDARG;
        }

        public int SetStringValue(uint dwFieldID, string psz)
        {
            if (!this.values.ContainsKey(dwFieldID))
            {
                return StatusCode.E_INVALIDARG;
            }

            this.values[dwFieldID] = psz ?? string.Empty;
            return StatusCode.S_OK;
        }

        public int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            pcpcs = new _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION();
            string newPassword = this.values[FieldIds.SFI_NEW_PASSWORD];

            if (newPassword.Length == 0 || newPassword != this.values[FieldIds.SFI_CONFIRM_PASSWORD])
            {
                pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_NO_CREDENTIAL_NOT_FINISHED;
                ppszOptionalStatusText = "The passwords you typed do not match. Type the new password in both boxes.";
                pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
                return StatusCode.S_OK;
            }

            byte[] request = Encoding.Unicode.GetBytes(
                string.Join("\0", this.values[FieldIds.SFI_USERNAME], this.values[FieldIds.SFI_PASSWORD], newPassword));
            pcpcs.clsidCredentialProvider = ComConstants.SystemPasswordCredentialProviderClsid;
            pcpcs.cbSerialization = (uint)request.Length;
            pcpcs.rgbSerialization = Marshal.AllocCoTaskMem(request.Length);
            Marshal.Copy(request, 0, pcpcs.rgbSerialization, request.Length);

            pcpgsr = _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE.CPGSR_RETURN_CREDENTIAL_FINISHED;
            ppszOptionalStatusText = null;
            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            return StatusCode.S_OK;
        }

        public int ReportResult(int ntsStatus, int ntsSubstatus, out string ppszOptionalStatusText, out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            switch (ntsStatus)
            {
                case STATUS_SUCCESS:
                    ppszOptionalStatusText = "Your password has been changed.";
                    pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;
                    return StatusCode.S_OK;

                case STATUS_PASSWORD_RESTRICTION:
                    ppszOptionalStatusText = "Unable to update the password. The value provided for the new password does not meet the " +
                                             "length, complexity, or history requirements of the domain.";
                    break;

                default:
                    ppszOptionalStatusText = $"Unable to update the password (status 0x{ntsStatus:X8}).";
                    break;
            }

            pcpsiOptionalStatusIcon = _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;
            return StatusCode.S_OK;
        }

        public int UnAdvise() => StatusCode.E_NOTIMPL;

        public int SetSelected(out int pbAutoLogon) { pbAutoLogon = 0; return StatusCode.E_NOTIMPL; }

        public int SetDeselected() => StatusCode.E_NOTIMPL;

        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            pcpfs = 0;
            pcpfis = 0;
            return StatusCode.E_NOTIMPL;
        }

        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp) { phbmp = IntPtr.Zero; return StatusCode.E_NOTIMPL; }

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel) { pbChecked = 0; ppszLabel = null; return StatusCode.E_NOTIMPL; }

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo) { pdwAdjacentTo = 0; return StatusCode.E_NOTIMPL; }

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem) { pcItems = pdwSelectedItem = 0; return StatusCode.E_NOTIMPL; }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem) { ppszItem = null; return StatusCode.E_NOTIMPL; }

        public int SetCheckboxValue(uint dwFieldID, int bChecked) => StatusCode.E_NOTIMPL;

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem) => StatusCode.E_NOTIMPL;

        public int CommandLinkClicked(uint dwFieldID) => StatusCode.E_NOTIMPL;
    }
}
