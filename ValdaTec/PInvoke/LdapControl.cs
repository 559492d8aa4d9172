using System;
using System.Runtime.InteropServices;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// An LDAP control sent with a request (RFC 4511 4.1.11).
    /// </summary>
    public abstract class LdapControl
    {
        protected LdapControl(string oid, bool isCritical)
        {
            Oid = oid;
            IsCritical = isCritical;
        }

        /// <summary>
        /// The object identifier of the control.
        /// </summary>
        public string Oid { get; }

        /// <summary>
        /// Whether the server must refuse the operation when it does not support the control.
        /// </summary>
        public bool IsCritical { get; }

        /// <summary>
        /// The BER-encoded control value, or null when the control has no value.
        /// </summary>
        public virtual byte[] GetValue()
        {
            return null;
        }

        /// <summary>
        /// Copies the control into an unmanaged LDAPControlW structure.
        /// </summary>
        public IUnmanagedLdapControl MarshalToUnmanaged()
        {
            return new UnmanagedLdapControl(this);
        }

        private sealed class UnmanagedLdapControl : IUnmanagedLdapControl
        {
            private IntPtr valuePtr;

            public UnmanagedLdapControl(LdapControl control)
            {
                byte[] value = control.GetValue() ?? new byte[0];

                if (value.Length > 0)
                {
                    valuePtr = Marshal.AllocHGlobal(value.Length);
                    Marshal.Copy(value, 0, valuePtr, value.Length);
                }

                Wldap32Types.LDAPControlW unmanagedControl = new Wldap32Types.LDAPControlW
                {
                    ldctl_oid = control.Oid,
                    ldctl_value = new Wldap32Types.LDAP_BERVAL { bv_len = (uint)value.Length, bv_val = valuePtr },
                    ldctl_iscritical = control.IsCritical
                };

                ItemPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Wldap32Types.LDAPControlW)));
                Marshal.StructureToPtr(unmanagedControl, ItemPointer, false);
            }

            public IntPtr ItemPointer { get; private set; }

            public void Dispose()
            {
                if (ItemPointer != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(ItemPointer, typeof(Wldap32Types.LDAPControlW));
                    Marshal.FreeHGlobal(ItemPointer);
                    ItemPointer = IntPtr.Zero;
                }

                if (valuePtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(valuePtr);
                    valuePtr = IntPtr.Zero;
                }
            }
        }
    }
}
