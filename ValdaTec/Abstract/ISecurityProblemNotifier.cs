/*
 * Declares a notifier that turns permission failures into events. Registry and file-system
 * problems take a SystemException and share InsufficientPermissionErrorEventArgs. LDAP problems
 * take an LdapCallException and use their own args type. Logger is a settable ILoggerService
 * property.
 */
using ValdaTec.Exceptions.Ldap;
using ValdaTec.Models.Events;
using System;

namespace ValdaTec.Abstract
{
    public interface ISecurityProblemNotifier
    {
        event EventHandler<InsufficientPermissionErrorEventArgs> InsufficientRegistryPermissionError;
        event EventHandler<InsufficientPermissionErrorEventArgs> InsufficientFileSystemPermissionError;
        event EventHandler<InsufficientLdapPermissionErrorEventArgs> InsufficientLdapPermissionError;

        ILoggerService Logger { get; set; }

        void NotifyInsufficientRegistryPermissions(SystemException ex);
        void NotifyInsufficientFileSystemPermissions(SystemException ex);
        void NotifyInsufficientLdapPermissions(LdapCallException ex);
    }
}
