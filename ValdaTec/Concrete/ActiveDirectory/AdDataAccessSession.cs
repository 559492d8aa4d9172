using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory
{
    /// <summary>
    /// An LDAP session to a domain. The session is opened (initialized, connected and bound) when its handle is first
    /// used, and unbound when it is disposed.
    /// </summary>
    public class AdDataAccessSession : IAdDataAccessSession
    {
        private readonly AdDataAccessSessionOptions options;
        private readonly ILdapApiProvider ldapApiProvider;
        private readonly ILoggerService logger;
        private readonly object syncObj = new object();

        private IntPtr sessionHandle = IntPtr.Zero;
        private bool referralLoggingEnabled;
        private bool disposed;

        public AdDataAccessSession(
            AdDataAccessSessionOptions options,
            LdapReferralHandlingMode referralMode,
            ILdapApiProvider ldapApiProvider,
            ILoggerService logger)
        {
            this.options = options ?? throw new ArgumentNullException(nameof(options));
            this.ldapApiProvider = ldapApiProvider;
            this.logger = logger;

            LdapReferralMode = referralMode;
            SessionId = Guid.NewGuid().ToString("N");
        }

        public string SessionId { get; }

        public string DomainName => options.DomainName;

        public string Username => options.Username;

        public TimeSpan ConnectTimeout => options.ConnectTimeout;

        public TimeSpan SearchTimeout => options.SearchTimeout;

        public uint SearchPageSize => options.SearchPageSize;

        public IReadOnlyList<string> PreferredHosts => options.Hosts;

        public LdapReferralHandlingMode LdapReferralMode { get; }

        public nint SessionHandle
        {
            get
            {
                lock (syncObj)
                {
                    if (disposed) throw new ObjectDisposedException(nameof(AdDataAccessSession), $"LDAP session {SessionId} to {DomainName} has been closed.");
                    if (sessionHandle == IntPtr.Zero) sessionHandle = Open();
                    return sessionHandle;
                }
            }
        }

        public string GetConnectedDcHostName()
        {
            return ldapApiProvider.GetConnectedDcHost(SessionHandle);
        }

        public void Dispose()
        {
            IntPtr handle;
            bool disableReferralLogging;

            lock (syncObj)
            {
                if (disposed) return;
                disposed = true;

                handle = sessionHandle;
                disableReferralLogging = referralLoggingEnabled;
                sessionHandle = IntPtr.Zero;
                referralLoggingEnabled = false;
            }

            if (handle != IntPtr.Zero)
            {
                Close(handle, disableReferralLogging);
            }
        }

        private IntPtr Open()
        {
            bool useHosts = options.Hosts.Count > 0;
            string target = useHosts ? string.Join(" ", options.Hosts) : DomainName;

            logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"Opening LDAP session {SessionId} to {target} (domain: {DomainName}, bind: {(options.UseSimpleBind ? "simple as " + Username : "negotiate")})");

            IntPtr handle = useHosts ? ldapApiProvider.InitSession(options.Hosts) : ldapApiProvider.InitSession(DomainName);
            bool loggingEnabled = false;

            try
            {
                ldapApiProvider.SetLdapProtocolVersion(handle, options.ProtocolVersion);

                if (!useHosts)
                {
                    ldapApiProvider.SetDsGetDcNameFlags(handle, options.DsGetDcNameFlags);
                }

                ldapApiProvider.SetAutoReconnect(handle, options.AutoReconnect);

                if (!options.UseSimpleBind && options.UseEncryption)
                {
                    ldapApiProvider.SetUseEncryption(handle, true);
                }

                ldapApiProvider.Connect(handle, options.ConnectTimeout);

                if (options.UseSimpleBind)
                {
                    ldapApiProvider.BindSimple(handle, options.Username, options.Password);
                }
                else
                {
                    ldapApiProvider.BindNegotiate(handle);
                }

                if (LdapReferralMode == LdapReferralHandlingMode.Log)
                {
                    ldapApiProvider.EnableReferralLogging(handle);
                    loggingEnabled = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, ex, $"Failed to open LDAP session {SessionId} to {target}: {ex.Message}");
                Close(handle, loggingEnabled);
                throw;
            }

            referralLoggingEnabled = loggingEnabled;

            logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"LDAP session {SessionId} to {target} is open");
            return handle;
        }

        private void Close(IntPtr handle, bool disableReferralLogging)
        {
            try
            {
                if (disableReferralLogging)
                {
                    ldapApiProvider.DisableReferralLogging(handle);
                }
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"Failed to disable referral logging of LDAP session {SessionId}: {ex.Message}");
            }

            try
            {
                ldapApiProvider.Unbind(handle);
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"Closed LDAP session {SessionId} to {DomainName}");
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"Failed to close LDAP session {SessionId} to {DomainName}: {ex.Message}");
            }
        }
    }
}
