using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke
{
    /// <summary>
    /// A NULL-terminated Unicode string (PWCHAR) held in unmanaged memory.
    /// </summary>
    public sealed class UnmanagedStringItem : IUnmanagedItem
    {
        public UnmanagedStringItem(string value)
        {
            Value = value;
            ItemPointer = value != null ? Marshal.StringToHGlobalUni(value) : IntPtr.Zero;
        }

        public string Value { get; }

        public IntPtr ItemPointer { get; private set; }

        public void Dispose()
        {
            if (ItemPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ItemPointer);
                ItemPointer = IntPtr.Zero;
            }
        }
    }
}
