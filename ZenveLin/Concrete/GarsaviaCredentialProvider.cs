/*
 * Wraps the system password credential provider and adds one read-only password policy text field
 * to its tiles. LogonUI calls are logged and mostly forwarded to the inner provider.
 * GetFieldDescriptorCount and GetFieldDescriptorAt append the extra field after the inner
 * provider's fields, and GetCredentialAt wraps each inner credential through the factory and gives
 * it a back reference to this provider. Advise registers this object, not LogonUI's sink, with the
 * inner provider, so inner change notifications pass through CredentialsChanged and reach LogonUI
 * with the context LogonUI supplied. The scenario stored by SetUsageScenario and the field ID set
 * during the descriptor count are read later by the wrapped credentials.
 */
namespace ZenveLin.Concrete
{
    using System;
    using System.Runtime.InteropServices;
    using Abstract;
    using ValdaTec.Abstract;
    using Interop;

    public class GarsaviaCredentialProvider : IGarsaviaCredentialProvider, ICredentialProvider, ICredentialProviderSetUserArray, ICredentialProviderEvents
    {
        /// <summary>
        /// Builds the wrapper credential for each inner credential handed out in GetCredentialAt.
        /// </summary>
        private readonly IGarsaviaCredentialProviderCredentialFactory credentialFactory;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Created once in the constructor; every forwarding method below calls through it.
        /// </summary>
        private ICredentialProvider innerProvider;
        /// <summary>
        /// Descriptor for the extra field, built on the first GetFieldDescriptorCount; until then
        /// it holds default values.
        /// </summary>
        private _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR policyTextFieldDescriptor;
        /// <summary>
        /// Position of the extra field in LogonUI's descriptor list, equal to the inner provider's
        /// field count; it starts at 0 and is set by the first GetFieldDescriptorCount.
        /// </summary>
        private uint policyTextFieldDescriptorIndex;

        public GarsaviaCredentialProvider(
            ISystemPasswordCredentialProviderFactory systemPasswordCredentialProviderFactory,
            IGarsaviaCredentialProviderCredentialFactory credentialFactory,
            ILoggerService loggerService)
        {
            this.innerProvider = systemPasswordCredentialProviderFactory.Create();
            this.credentialFactory = credentialFactory;
            this.loggerService = loggerService;
            this.policyTextFieldDescriptorIndex = 0;
        }

        ~GarsaviaCredentialProvider()
        {
            this.innerProvider = null;
        }

        /// <summary>
        /// Stays 0 until GetFieldDescriptorCount first runs, and that zero is the marker that the
        /// extra field has not been set up yet.
        /// </summary>
        public uint FieldCount { get; private set; }

        /// <summary>
        /// Field ID, not index, of the policy text field; the wrapped credentials compare incoming
        /// field IDs against it.
        /// </summary>
        public uint PolicyTextFieldId { get; private set; }

        /// <summary>
        /// Wrapped credentials read this in Advise to decide whether to generate and show the
        /// policy text.
        /// </summary>
        public _CREDENTIAL_PROVIDER_USAGE_SCENARIO UsageScenario { get; private set; }

        public uint UsageScenarioFlags { get; private set; }

        public int SetUsageScenario(_CREDENTIAL_PROVIDER_USAGE_SCENARIO cpus, uint dwFlags)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.SetUsageScenario: {Enum.GetName(typeof(_CREDENTIAL_PROVIDER_USAGE_SCENARIO), cpus)} {dwFlags}");

            // Stored before the switch, so the scenario is recorded even when the call is refused.
            this.UsageScenario = cpus;
            this.UsageScenarioFlags = dwFlags;

            // this provider supports only CPUS_CHANGE_PASSWORD, CPUS_LOGON, and CPUS_UNLOCK_WORKSTATION
            switch (cpus)
            {
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON:
                case _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION:
                    // Only these three scenarios reach the inner provider, and its result is
                    // returned unchanged.
                    return this.innerProvider.SetUsageScenario(cpus, dwFlags);

                default:
                    // Any other scenario is refused here without the inner provider being told
                    // about it.
                    return (Int32)StatusCode.E_NOTIMPL;
            }
        }

        public int SetSerialization(ref _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".SetSerialization");

            // Passed by reference so a change the inner provider makes to the serialization is
            // visible to the caller.
            return this.innerProvider.SetSerialization(ref pcpcs);
        }

        // Called by LogonUI to give you a callback. Providers often use the callback
        // if they need to manually trigger a change to the tile display, you can hold
        // on to the callback and call SetFieldXXX
        private ICredentialProviderEvents events;
        /// <summary>
        /// Kept so CredentialsChanged can hand LogonUI its own context rather than whatever context
        /// the inner provider sends.
        /// </summary>
        private UInt64 adviseContext;

        public int Advise(ICredentialProviderEvents pcpe, UInt64 upAdviseContext)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".Advise");

            this.events = pcpe;
            this.adviseContext = upAdviseContext;

            // Registers this wrapper as the inner provider's event sink, so the inner provider's
            // notifications arrive at CredentialsChanged here.
            return this.innerProvider.Advise(this, this.adviseContext);
        }

        public int UnAdvise()
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".UnAdvise");

            // The inner provider is unadvised first; its result is returned after the local sink
            // and context are cleared.
            int r = this.innerProvider.UnAdvise();

            this.events = null;
            this.adviseContext = 0;

            return r;
        }

        public int GetFieldDescriptorCount(out uint pdwCount)
        {
            this.loggerService.Trace(
                "Enter " + this.GetType().Name + ".GetFieldDescriptorCount");

            // Runs once; later calls reuse the cached count and descriptor. Example: the inner
            // provider reports 5 fields, so the policy field takes index 5 and LogonUI is told
            // there are 6.
            if (this.FieldCount == 0)
            {
                // Retrieve our inner field count
                uint count;
                // The inner return code is not checked; only the count is used.
                this.innerProvider.GetFieldDescriptorCount(out count);

                // Save our index in case LogonUI calls us to obtain our field descriptor
                // before obtaining the outer credential
                this.policyTextFieldDescriptorIndex = count;
                count++;

                this.FieldCount = count;
                // The ID 100 is separate from the index; credentials compare against this
                // property, and the credential's SetFieldState uses the same literal value.
                this.PolicyTextFieldId = 100;

                // Create a customized field descriptor to instruct the UI where to put our policy text field
                this.policyTextFieldDescriptor = new _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR
                                                     {
                                                         dwFieldID = this.PolicyTextFieldId,
                                                         cpft = _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_SMALL_TEXT,
                                                         pszLabel = "Password Policy",
                                                     };
            }

            this.loggerService.Trace(string.Format("Field Descriptor Count = {0}", this.FieldCount));

            pdwCount = this.FieldCount;

            return StatusCode.S_OK;
        }

        public int GetFieldDescriptorAt(uint dwIndex, [Out] IntPtr ppcpfd)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetFieldDescriptorAt)} {dwIndex}");

            // Only the appended slot is served here; every other index is forwarded to the inner
            // provider.
            if (dwIndex == this.policyTextFieldDescriptorIndex)
            {
                this.loggerService.Trace("Returning policy text field descriptor");
                // ppcpfd points to a pointer slot, so the descriptor is copied into a CoTaskMem
                // block and that block's address is written into the slot, leaving the caller a
                // pointer it can free with CoTaskMemFree.
                IntPtr addr = Marshal.AllocCoTaskMem(Marshal.SizeOf(this.policyTextFieldDescriptor));
                Marshal.StructureToPtr(this.policyTextFieldDescriptor, addr, false);
                Marshal.StructureToPtr(addr, ppcpfd, false);
                this.LogFieldDescriptor(ppcpfd, dwIndex);
                return StatusCode.S_OK;
            }

            int r = this.innerProvider.GetFieldDescriptorAt(dwIndex, ppcpfd);
            this.LogFieldDescriptor(ppcpfd, dwIndex);

            return r;
        }

        // The following are used to determine if the credential provider is already capable of
        // effecting a logon without additional input from the user.
        public int GetCredentialCount(out uint pdwCount, out uint pdwDefault, out int pbAutoLogonWithDefault)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".GetCredentialCount");

            // The inner provider alone decides how many tiles exist and which is the default; the
            // wrapper adds no tiles.
            int r = this.innerProvider.GetCredentialCount(out pdwCount, out pdwDefault, out pbAutoLogonWithDefault);

            this.loggerService.Debug(string.Format("Credential Count = {0}, Default = {1}", pdwCount, pdwDefault));

            return r;
        }

        public int GetCredentialAt(uint dwIndex, out ICredentialProviderCredential ppcpc)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetCredentialAt)} {dwIndex}");

            int r;
            ICredentialProviderCredential innerCredential;
            // This inner result code is returned from both paths, even when wrapping fails.
            r = this.innerProvider.GetCredentialAt(dwIndex, out innerCredential);

            try
            {
                // The inner credential is passed as ICredentialProviderCredential2; if it lacks
                // that interface, the as cast gives the factory null.
                ppcpc = this.credentialFactory.Create(innerCredential as ICredentialProviderCredential2);

                IGarsaviaCredentialProviderCredential garsaviaCred = ppcpc as IGarsaviaCredentialProviderCredential;
                if (garsaviaCred != null)
                {
                    // The back reference lets the credential read UsageScenario and
                    // PolicyTextFieldId.
                    garsaviaCred.CredProvider = this;
                }

                return r;
            }
            catch (Exception ex)
            {
                this.loggerService.Fatal(ex, ex.Message);
                // If wrapping throws, the unwrapped inner credential is returned so the tile still
                // appears, just without the policy field handling.
                ppcpc = innerCredential;
                return r;
            }
        }

        // ICredentialProviderSetUserArray implementation. we pass on the array to the provider we're wrapping.
        public int SetUserArray(ICredentialProviderUserArray users)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".SetUserArray");

            // The user array is passed on only when the inner provider implements the interface.
            if (this.innerProvider is ICredentialProviderSetUserArray)
            {
                return ((ICredentialProviderSetUserArray)this.innerProvider).SetUserArray(users);
            }

            return (Int32)StatusCode.E_NOTIMPL;
        }

        public int CredentialsChanged(ulong upAdviseContext)
        {
            // Before Advise or after UnAdvise there is no LogonUI sink, so the call reports 0
            // (S_OK) without forwarding.
            if (this.events == null)
            {
                return 0;
            }

            this.loggerService.Info(this.GetType().Name + ".CredentialsChanged invoked");

            // Uses the context saved in Advise; the upAdviseContext argument from the inner
            // provider is ignored.
            return this.events.CredentialsChanged(this.adviseContext);
        }

        /// <summary>
        /// Reads back the descriptor that the call wrote and logs its fields; any marshaling
        /// failure is logged and swallowed, so logging never changes the caller's result.
        /// </summary>
        private void LogFieldDescriptor(IntPtr ppcpfd, uint dwIndex)
        {
            try
            {
                // ppcpfd holds the address of the descriptor pointer, so it is dereferenced twice:
                // once for the pointer and once for the structure.
                IntPtr pfd = (IntPtr)Marshal.PtrToStructure(ppcpfd, typeof(IntPtr));
                _CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR fieldDescriptor = (_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR)Marshal.PtrToStructure(pfd, typeof(_CREDENTIAL_PROVIDER_FIELD_DESCRIPTOR));

                this.loggerService.Debug(
                    $"Field ID: {fieldDescriptor.dwFieldID} - Field Type: {fieldDescriptor.cpft} - Field GUID: {fieldDescriptor.guidFieldType} - Field Label: {fieldDescriptor.pszLabel}");
            }
            catch (Exception ex)
            {
                this.loggerService.Error(ex, $"Failed to log out field descriptor {dwIndex}: {ex.Message}");
            }
        }
    }
}
