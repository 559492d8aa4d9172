using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// A NULL-terminated array of pointers to unmanaged items (e.g. PWCHAR[], LDAPModW*[], LDAPControlW*[]).
    /// Disposing the array also disposes its items.
    /// </summary>
    public sealed class UnmanagedItemArray<T> : IDisposable where T : IUnmanagedItem
    {
        private bool disposed;

        public UnmanagedItemArray(IEnumerable<T> items)
        {
            Items = items.ToArray();

            if (Items.Length > 0)
            {
                ItemPointer = Marshal.AllocHGlobal(IntPtr.Size * (Items.Length + 1));
                for (int i = 0; i < Items.Length; i++)
                {
                    Marshal.WriteIntPtr(ItemPointer, IntPtr.Size * i, Items[i].ItemPointer);
                }

                Marshal.WriteIntPtr(ItemPointer, IntPtr.Size * Items.Length, IntPtr.Zero);
            }
            else
            {
                ItemPointer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// The items of the array.
        /// </summary>
        public T[] Items { get; }

        /// <summary>
        /// The address of the NULL-terminated pointer array, or <see cref="IntPtr.Zero" /> when there are no items.
        /// </summary>
        public IntPtr ItemPointer { get; private set; }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;

            if (ItemPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ItemPointer);
                ItemPointer = IntPtr.Zero;
            }

            foreach (T item in Items)
            {
                item?.Dispose();
            }
        }
    }
}
