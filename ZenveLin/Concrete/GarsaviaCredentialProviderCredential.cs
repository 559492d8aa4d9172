/*
 * Wraps one inner password credential and adds the password policy text field to its tile. LogonUI
 * calls are logged and forwarded to the inner credential, except calls for the policy field ID,
 * which are answered from local state. The wrapper advises the inner credential with itself, so
 * each field change the inner credential raises passes through the event methods here and reaches
 * LogonUI with this wrapper named as sender; the password field's state is mirrored to the policy
 * field on the way. On Advise, the policy text is fetched on a background thread from the status
 * reporter and pushed to LogonUI when ready. ReportResult lets the same reporter choose the status
 * text and icon.
 */
namespace ZenveLin.Concrete
{
    using System;
    using Abstract;
    using ValdaTec.Abstract;
    using Interop;
    using Models;

    public class GarsaviaCredentialProviderCredential : IGarsaviaCredentialProviderCredential, ICredentialProviderCredential2, ICredentialProviderCredential, ICredentialProviderCredentialEvents2, ICredentialProviderCredentialEvents
    {
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Supplies the policy text and also the final status text and icon after a logon attempt.
        /// </summary>
        private readonly IStatusReporter statusReporter;
        private ICredentialProviderCredential2 innerCredential;
        /// <summary>
        /// Guards policiesText, which the background task writes while LogonUI may be reading it
        /// through GetStringValue.
        /// </summary>
        private readonly object policiesTextSync = new object();
        /// <summary>
        /// Stays empty until background generation succeeds; GetStringValue returns it as the
        /// policy field's value.
        /// </summary>
        private string policiesText = string.Empty;
        /// <summary>
        /// LogonUI's sink, kept only if it implements the Events2 interface; while it is null, each
        /// event method below does nothing and returns 0.
        /// </summary>
        private ICredentialProviderCredentialEvents2 events;
        /// <summary>
        /// Starts hidden; ShowPolicyText sets it, and SetFieldState copies the state of field 3
        /// into it.
        /// </summary>
        private _CREDENTIAL_PROVIDER_FIELD_STATE policiesFieldState;

        public GarsaviaCredentialProviderCredential(
            ICredentialProviderCredential2 innerCredential,
            ILoggerService loggerService,
            IStatusReporter statusReporter)
        {
            this.innerCredential = innerCredential;
            this.loggerService = loggerService;
            this.statusReporter = statusReporter;
            this.policiesFieldState = _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;
        }

        ~GarsaviaCredentialProviderCredential()
        {
            this.innerCredential = null;
        }

        /// <summary>
        /// Assigned by the provider after the credential is created; Advise, the field getters and
        /// setters and policy generation all read it, so it must be set before LogonUI calls them.
        /// </summary>
        public IGarsaviaCredentialProvider CredProvider { get; set; }

        public int Advise(ICredentialProviderCredentialEvents pcpce)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".Advise");

            // Stored before the inner Advise, so callbacks the inner credential raises during that
            // call are already forwarded.
            this.events = pcpce as ICredentialProviderCredentialEvents2;

            // The inner credential reports to this wrapper, not directly to LogonUI.
            int r = this.innerCredential.Advise(this);

            // Policy work starts only when the inner Advise succeeded and the scenario is one of
            // the three the provider accepts.
            if ((r == 0) &&
                ((this.CredProvider.UsageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD) ||
                 (this.CredProvider.UsageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_LOGON) ||
                 (this.CredProvider.UsageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_UNLOCK_WORKSTATION)))
            {
                // this kicks off a task to generate the policy descriptive text and send a field update event
                // on success
                this.GeneratePolicyText();

                if (this.CredProvider.UsageScenario == _CREDENTIAL_PROVIDER_USAGE_SCENARIO.CPUS_CHANGE_PASSWORD)
                {
                    // per recommendations by MS:
                    //
                    // Do not hide any fields on the tile in CPUS_CHANGE_PASSWORD.
                    // On change password scenario, it is required that the user select
                    // the tile and type in their old password, and enter the new password twice.
                    // The user needs to visually validate that the tile is indeed for the 
                    // logged on domain and is indeed the one they are supposed to use.
                    // If the tile is hidden at the time of selection, LogonUI will “auto-deselect”the tile and auto-select the next available tile.
                    this.ShowPolicyText(true);
                }
            }

            return r;
        }

        public int UnAdvise()
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".UnAdvise");

            // Cleared before the inner call, so events the inner credential raises while
            // unadvising are dropped, and a pending policy update also finds null and skips
            // firing.
            this.events = null;
            return this.innerCredential.UnAdvise();
        }

        // LogonUI calls this in order to give us a chance to change our fields when they are
        // selected. Again, we are just passing this on to the password provider.
        public int SetSelected(out int pbAutoLogon)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".SetSelected");

            int r = this.innerCredential.SetSelected(out pbAutoLogon);

            return r;
        }

        // LogonUI calls this when our tile is deselected; we pass it on to the password provider.
        public int SetDeselected()
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".SetDeselected");

            int r = this.innerCredential.SetDeselected();

            return r;
        }

        public int GetFieldState(uint dwFieldID, out _CREDENTIAL_PROVIDER_FIELD_STATE pcpfs, out _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE pcpfis)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetFieldState)} {dwFieldID}");

            int r;

            // The policy field is never interactive; its visibility follows policiesFieldState.
            if (dwFieldID == this.CredProvider.PolicyTextFieldId)
            {
                pcpfs = this.policiesFieldState;
                pcpfis = _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE.CPFIS_NONE;
                r = StatusCode.S_OK;
            }
            else
            {
                r = this.innerCredential.GetFieldState(dwFieldID, out pcpfs, out pcpfis);
            }

            this.loggerService.Trace(
                $"Field: {dwFieldID}, State: {Enum.GetName(typeof(_CREDENTIAL_PROVIDER_FIELD_STATE), pcpfs)}, Interactive State: {Enum.GetName(typeof(_CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE), pcpfis)}");

            return r;
        }

        // Get the string value for a given field
        public int GetStringValue(uint dwFieldID, out string ppsz)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetStringValue)} {dwFieldID}");

            if (dwFieldID == this.CredProvider.PolicyTextFieldId)
            {
                // Read under the same lock the background writer takes, so LogonUI gets either the
                // empty string or the finished text.
                lock (this.policiesTextSync)
                {
                    ppsz = this.policiesText;
                }

                return StatusCode.S_OK;
            }
            
            // Fields 14 and 15 are answered with a fixed string and never reach the inner
            // credential.
            if ((dwFieldID == 14) || (dwFieldID == 15))
            {
                ppsz = "Garsavia";
                return StatusCode.S_OK;
            }

            int r = this.innerCredential.GetStringValue(dwFieldID, out ppsz);

            return r;
        }

        public int GetBitmapValue(uint dwFieldID, out IntPtr phbmp)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetBitmapValue)} {dwFieldID}");

            return this.innerCredential.GetBitmapValue(dwFieldID, out phbmp);
        }

        public int GetCheckboxValue(uint dwFieldID, out int pbChecked, out string ppszLabel)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetCheckboxValue)} {dwFieldID}");

            return this.innerCredential.GetCheckboxValue(dwFieldID, out pbChecked, out ppszLabel);
        }

        public int GetSubmitButtonValue(uint dwFieldID, out uint pdwAdjacentTo)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetSubmitButtonValue)} {dwFieldID}");

            return this.innerCredential.GetSubmitButtonValue(dwFieldID, out pdwAdjacentTo);
        }

        public int GetComboBoxValueCount(uint dwFieldID, out uint pcItems, out uint pdwSelectedItem)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetComboBoxValueCount)} {dwFieldID}");

            return this.innerCredential.GetComboBoxValueCount(dwFieldID, out pcItems, out pdwSelectedItem);
        }

        public int GetComboBoxValueAt(uint dwFieldID, uint dwItem, out string ppszItem)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.GetComboBoxValueAt)} {dwFieldID} {dwItem}");

            return this.innerCredential.GetComboBoxValueAt(dwFieldID, dwItem, out ppszItem);
        }

        // Set the string value of a field when the user has changed its value
        public int SetStringValue(uint dwFieldID, string psz)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.SetStringValue)} {dwFieldID}");

            // Reports success, so LogonUI treats the write as accepted even though the text is
            // left unchanged.
            if (dwFieldID == this.CredProvider.PolicyTextFieldId)
            {
                // do not actually allow this value to change
                return StatusCode.S_OK;
            }

            return this.innerCredential.SetStringValue(dwFieldID, psz);
        }

        // Notifies when the value of a checkbox has been changed
        public int SetCheckboxValue(uint dwFieldID, int bChecked)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.SetCheckboxValue)} {dwFieldID}");

            return this.innerCredential.SetCheckboxValue(dwFieldID, bChecked);
        }

        public int SetComboBoxSelectedValue(uint dwFieldID, uint dwSelectedItem)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.SetComboBoxSelectedValue)} {dwFieldID}");

            return this.innerCredential.SetComboBoxSelectedValue(dwFieldID, dwSelectedItem);
        }

        // Called when the user clicks on a command link
        public int CommandLinkClicked(uint dwFieldID)
        {
            this.loggerService.Trace(
                $"Enter {this.GetType().Name}.{nameof(this.CommandLinkClicked)} {dwFieldID}");

            return this.innerCredential.CommandLinkClicked(dwFieldID);
        }

        // LogonUI calls this function when our tile is selected. Since we wrapping the
        // password tile, all we need to do here is pass this on and take the serialization that
        // is returned and hand it to LogonUI.
        public int GetSerialization(
            out _CREDENTIAL_PROVIDER_GET_SERIALIZATION_RESPONSE pcpgsr,
            out _CREDENTIAL_PROVIDER_CREDENTIAL_SERIALIZATION pcpcs,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".GetSerialization");

            int r = this.innerCredential.GetSerialization(out pcpgsr, out pcpcs, out ppszOptionalStatusText, out pcpsiOptionalStatusIcon);

            this.loggerService.Debug(
                this.GetType().Name + ".GetSerialization ppszOptionalStatusText = " + ppszOptionalStatusText);

            return r;
        }

        // ReportResult is completely optional.  It gives you an opportunity to
        // do any desired cleanup or UI manipulation after a credential has been used
        // in a successful or failed logon attempt.
        //
        // The result is passed on to the wrapped credential and then handed to the status reporter,
        // which decides the status text and icon shown to the user.
        public int ReportResult(
            int ntsStatus,
            int ntsSubstatus,
            out string ppszOptionalStatusText,
            out _CREDENTIAL_PROVIDER_STATUS_ICON pcpsiOptionalStatusIcon)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".ReportResult");

            string sid;
            // The SID and the field 1 value are passed to the reporter as the user's identity; the
            // return codes of these two reads are not checked.
            this.innerCredential.GetUserSid(out sid);

            string username;
            this.innerCredential.GetStringValue(1, out username);

            int r;
            string innerOptionalStatusText;
            _CREDENTIAL_PROVIDER_STATUS_ICON innerOptionalStatusIcon;
            // The inner credential's text and icon are not returned directly; they go to the
            // status reporter as input.
            r = this.innerCredential.ReportResult(ntsStatus, ntsSubstatus, out innerOptionalStatusText, out innerOptionalStatusIcon);

            // Receives the raw NTSTATUS pair, the identity, the inner HRESULT and the inner icon
            // converted to StatusIconKind; its result replaces the inner text and icon.
            ReportStatusResult reportStatus = this.statusReporter.ReportStatus(
                ntsStatus,
                ntsSubstatus,
                sid,
                username,
                r,
                this.ConvertStatusIcon(innerOptionalStatusIcon),
                innerOptionalStatusText);

            ppszOptionalStatusText = reportStatus.Text;
            // The reporter's icon kind is mapped back to the LogonUI enum; unknown kinds become
            // CPSI_NONE.
            pcpsiOptionalStatusIcon = this.ConvertStatusIcon(reportStatus.IconKind);

            this.loggerService.Debug(this.GetType().Name + ".ReportResult ppszOptionalStatusText = " + ppszOptionalStatusText);

            // Always reports success, whatever the inner ReportResult returned; that code only
            // reaches the reporter.
            return StatusCode.S_OK;
        }

        // Gets the SID of the user corresponding to the credential.
        public int GetUserSid(out string sid)
        {
            this.loggerService.Trace("Enter " + this.GetType().Name + ".GetUserSid");

            return this.innerCredential.GetUserSid(out sid);
        }

        //
        // ICredentialProviderCredentialEvents2
        //
        public int SetFieldState(ICredentialProviderCredential pcpc, uint dwFieldID, _CREDENTIAL_PROVIDER_FIELD_STATE cpfs)
        {
            if (this.events == null)
            {
                return 0;
            }

            // The wrapper names itself as sender because LogonUI only knows the wrapper; the pcpc
            // argument, which is the inner credential, is not used.
            int r = this.events.SetFieldState(this, dwFieldID, cpfs);

            // If we're updating the main password field, we need to keep the policies text state in sync with it
            if (dwFieldID == 3)
            {
                this.loggerService.Debug(string.Format("Sync password policies field state: {0}", cpfs));
                // Example: when the inner credential hides field 3, the policy field (ID 100, the
                // same value the provider assigns) is hidden too. Only the result of the first
                // call is returned.
                this.policiesFieldState = cpfs;
                this.events.SetFieldState(this, 100, this.policiesFieldState);
            }

            return r;
        }

        public int SetFieldInteractiveState(
            ICredentialProviderCredential pcpc,
            uint dwFieldID,
            _CREDENTIAL_PROVIDER_FIELD_INTERACTIVE_STATE cpfis)
        {
            // This method and those after it share one pattern: with no sink they return 0,
            // otherwise they forward with this wrapper as sender.
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldInteractiveState(this, dwFieldID, cpfis);
        }

        public int SetFieldString(ICredentialProviderCredential pcpc, uint dwFieldID, string psz)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldString(this, dwFieldID, psz);
        }

        public int SetFieldCheckbox(ICredentialProviderCredential pcpc, uint dwFieldID, int bChecked, string pszLabel)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldCheckbox(this, dwFieldID, bChecked, pszLabel);
        }

        public int SetFieldBitmap(ICredentialProviderCredential pcpc, uint dwFieldID, IntPtr hbmp)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldBitmap(this, dwFieldID, hbmp);
        }

        public int SetFieldComboBoxSelectedItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwSelectedItem)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldComboBoxSelectedItem(this, dwFieldID, dwSelectedItem);
        }

        public int DeleteFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwItem)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.DeleteFieldComboBoxItem(this, dwFieldID, dwItem);
        }

        public int AppendFieldComboBoxItem(ICredentialProviderCredential pcpc, uint dwFieldID, string pszItem)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.AppendFieldComboBoxItem(this, dwFieldID, pszItem);
        }

        public int SetFieldSubmitButton(ICredentialProviderCredential pcpc, uint dwFieldID, uint dwAdjacentTo)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldSubmitButton(this, dwFieldID, dwAdjacentTo);
        }

        public int OnCreatingWindow(out _RemotableHandle phwndOwner)
        {
            if (this.events != null)
            {
                return this.events.OnCreatingWindow(out phwndOwner);
            }

            // With no sink, a default handle is returned so that the out parameter is still
            // assigned.
            phwndOwner = default(_RemotableHandle);
            return 0;
        }

        public int BeginFieldUpdates()
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.BeginFieldUpdates();
        }

        public int EndFieldUpdates()
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.EndFieldUpdates();
        }

        public int SetFieldOptions(
            ICredentialProviderCredential credential,
            uint fieldID,
            CREDENTIAL_PROVIDER_CREDENTIAL_FIELD_OPTIONS options)
        {
            if (this.events == null)
            {
                return 0;
            }

            return this.events.SetFieldOptions(this, fieldID, options);
        }

        /// <summary>
        /// Generates the text only while it is still empty or whitespace: a later Advise after
        /// success skips the work, but a failed run leaves the text empty, so the next Advise tries
        /// again.
        /// </summary>
        private void GeneratePolicyText()
        {
            lock (this.policiesText)
            {
                if (string.IsNullOrWhiteSpace(this.policiesText))
                {
                    this.loggerService.Debug("Starting task to generate policies text");

                    string sid;
                    // SID, user name and field ID are read here on the calling thread and
                    // captured, so the background delegate never calls the inner credential or the
                    // provider.
                    this.innerCredential.GetUserSid(out sid);

                    string username;
                    this.innerCredential.GetStringValue(1, out username);

                    // get local copy to pass to lambda
                    uint policyFieldId = this.CredProvider.PolicyTextFieldId;

                    // intentionally kick off a new task and don't await the result so that we don't block the UI
                    Func<string> task = () =>
                    {
                        try
                        {
                            this.loggerService.Debug("Generating policies text");

                            // Runs on a thread-pool thread through BeginInvoke; any exception is
                            // logged and turned into an empty string, which the callback still
                            // pushes to LogonUI.
                            string text = this.statusReporter.GetPasswordPolicyDescriptiveText(sid, username);

                            // synchronize only setting the policies text member
                            lock (this.policiesTextSync)
                            {
                                this.loggerService.Debug("Setting policies text: " + text);
                                this.policiesText = text;
                            }

                            return text;
                        }
                        catch (Exception ex)
                        {
                            this.loggerService.Error(ex, "Task error: " + ex.Message);
                            return string.Empty;
                        }
                    };

                    // Starts the delegate asynchronously and returns at once; the callback runs
                    // when the delegate finishes, and EndInvoke collects its text.
                    task.BeginInvoke(
                        ar =>
                        {
                            this.loggerService.Debug("Entering async callback");
                            string returnText = task.EndInvoke(ar);
                            // If UnAdvise ran in the meantime, events is null and LogonUI is not
                            // updated, though any text that was set stays in policiesText for
                            // GetStringValue.
                            if (this.events != null)
                            {
                                this.loggerService.Debug("Firing update event");

                                // Text and state are sent in one BeginFieldUpdates/EndFieldUpdates
                                // batch; the finally makes sure the batch is closed even if a call
                                // throws.
                                this.events.BeginFieldUpdates();
                                try
                                {
                                    this.events.SetFieldString(this, policyFieldId, returnText);
                                    // The state is resent from the current policiesFieldState,
                                    // which ShowPolicyText or the password field sync may have
                                    // changed by now.
                                    this.events.SetFieldState(this, policyFieldId, this.policiesFieldState);
                                }
                                finally
                                {
                                    this.events.EndFieldUpdates();
                                }
                            }
                        },
                        null);
                }
            }
        }

        /// <summary>
        /// Sets the policy field state, where visible means shown only in the selected tile, and
        /// sends it to LogonUI in a batch. It calls the sink directly, so events must be non-null
        /// when it runs.
        /// </summary>
        private void ShowPolicyText(bool visible)
        {
            this.loggerService.Debug($"ShowPolicyText: {visible}");

            uint policyFieldId = this.CredProvider.PolicyTextFieldId;
            this.policiesFieldState = visible ? _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_DISPLAY_IN_SELECTED_TILE : _CREDENTIAL_PROVIDER_FIELD_STATE.CPFS_HIDDEN;

            this.events.BeginFieldUpdates();
            try
            {
                this.events.SetFieldState(this, policyFieldId, this.policiesFieldState);
            }
            finally
            {
                this.events.EndFieldUpdates();
            }
        }

        /// <summary>
        /// Maps LogonUI status icons to the reporter's StatusIconKind; CPSI_NONE and any other
        /// value become None.
        /// </summary>
        private StatusIconKind ConvertStatusIcon(_CREDENTIAL_PROVIDER_STATUS_ICON icon)
        {
            switch (icon)
            {
                case _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS:
                    return StatusIconKind.Success;

                case _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING:
                    return StatusIconKind.Warning;

                case _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR:
                    return StatusIconKind.Error;

                default:
                    return StatusIconKind.None;
            }
        }

        /// <summary>
        /// The reverse mapping, used on the reporter's answer; None and any other value become
        /// CPSI_NONE.
        /// </summary>
        private _CREDENTIAL_PROVIDER_STATUS_ICON ConvertStatusIcon(StatusIconKind iconKind)
        {
            switch (iconKind)
            {
                case StatusIconKind.Success:
                    return _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_SUCCESS;

                case StatusIconKind.Warning:
                    return _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_WARNING;

                case StatusIconKind.Error:
                    return _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_ERROR;

                default:
                    return _CREDENTIAL_PROVIDER_STATUS_ICON.CPSI_NONE;
            }
        }
    }
}
