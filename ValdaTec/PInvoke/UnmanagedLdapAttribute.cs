using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// An LDAPModW structure held in unmanaged memory. The values are passed as binary values (LDAP_MOD_BVALUES).
    /// </summary>
    public sealed class UnmanagedLdapAttribute : IUnmanagedItem
    {
        private readonly List<IntPtr> allocations = new List<IntPtr>();

        public UnmanagedLdapAttribute(LdapDirectoryObjectAttribute attribute, uint operation)
        {
            try
            {
                IntPtr modType = Allocate(Marshal.StringToHGlobalUni(attribute.LdapAttributeName));

                byte[][] values = attribute.Values.Select(x => x.RawValueBytes ?? new byte[0]).ToArray();
                IntPtr valueArray = Allocate(Marshal.AllocHGlobal(IntPtr.Size * (values.Length + 1)));
                for (int i = 0; i < values.Length; i++)
                {
                    Marshal.WriteIntPtr(valueArray, IntPtr.Size * i, AllocateBerval(values[i]));
                }

                Marshal.WriteIntPtr(valueArray, IntPtr.Size * values.Length, IntPtr.Zero);

                Wldap32Types.LDAPModW mod = new Wldap32Types.LDAPModW
                {
                    mod_op = operation | Wldap32Types.LDAP_MOD_BVALUES,
                    mod_type = modType,
                    mod_vals = valueArray
                };

                ItemPointer = Allocate(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Wldap32Types.LDAPModW))));
                Marshal.StructureToPtr(mod, ItemPointer, false);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public IntPtr ItemPointer { get; private set; }

        public void Dispose()
        {
            foreach (IntPtr allocation in allocations)
            {
                Marshal.FreeHGlobal(allocation);
            }

            allocations.Clear();
            ItemPointer = IntPtr.Zero;
        }

        private IntPtr AllocateBerval(byte[] value)
        {
            IntPtr data = IntPtr.Zero;
            if (value.Length > 0)
            {
                data = Allocate(Marshal.AllocHGlobal(value.Length));
                Marshal.Copy(value, 0, data, value.Length);
            }

            Wldap32Types.LDAP_BERVAL berval = new Wldap32Types.LDAP_BERVAL
            {
                bv_len = (uint)value.Length,
                bv_val = data
            };

            IntPtr bervalPtr = Allocate(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Wldap32Types.LDAP_BERVAL))));
            Marshal.StructureToPtr(berval, bervalPtr, false);
            return bervalPtr;
        }

        private IntPtr Allocate(IntPtr allocation)
        {
            allocations.Add(allocation);
            return allocation;
        }
    }
}
