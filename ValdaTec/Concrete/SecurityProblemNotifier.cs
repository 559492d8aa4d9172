/*
 * Reports permission failures for the registry, the file system and LDAP. Each Notify method logs
 * a critical entry, then synchronously raises the matching event with the exception wrapped in
 * event args.
 */
using System;
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Abstract;
using ValdaTec.Models;
using ValdaTec.Models.Events;

namespace ValdaTec.Concrete
{
    public class SecurityProblemNotifier : ISecurityProblemNotifier
    {
        public event EventHandler<InsufficientPermissionErrorEventArgs> InsufficientRegistryPermissionError;
        public event EventHandler<InsufficientPermissionErrorEventArgs> InsufficientFileSystemPermissionError;
        public event EventHandler<InsufficientLdapPermissionErrorEventArgs> InsufficientLdapPermissionError;
        /// <summary>
        /// Set through the property; while it is null, notifications still raise their events but
        /// log nothing.
        /// </summary>
        public ILoggerService Logger { get; set; }

        public void NotifyInsufficientRegistryPermissions(SystemException ex)
        {
            LogCriticalError(ex, "Insufficient Registry permissions error: "+ex.Message);
            InsufficientRegistryPermissionError?.Invoke(this, new InsufficientPermissionErrorEventArgs(ex));
        }

        public void NotifyInsufficientFileSystemPermissions(SystemException ex)
        {
            LogCriticalError(ex, "Insufficient Filesystem permissions error: "+ex.Message);
            InsufficientFileSystemPermissionError?.Invoke(this, new InsufficientPermissionErrorEventArgs(ex));
        }

        public void NotifyInsufficientLdapPermissions(LdapCallException ex)
        {
            // Called by the resilient action executor when an LDAP call fails with insufficient
            // rights, before that exception is rethrown.
            LogCriticalError(ex, "Insufficient Active Directory permissions error: "+ex.Message);
            InsufficientLdapPermissionError?.Invoke(this, new InsufficientLdapPermissionErrorEventArgs(ex));
        }

        private void LogCriticalError(Exception ex, string message)
        {
            Logger?.Critical(LogEventCategory.Security, LogEventFunctionalArea.AccessControl, ex, message);
        }
    }
}
