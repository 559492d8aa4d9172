/*
 * Declares the stdcall delegate signatures of the native password filter exports, plus a
 * UNICODE_STRING struct for passing strings to them.
 */
using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.GarsaviaFilter
{
    public class GarsaviaFilterTypes
    {
        /// <summary>
        /// The bool result is marshaled as one byte via U1, not as the default four-byte BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool InitializeChangeNotify(IntPtr reserved);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PasswordChangeNotify(UNICODE_STRING userName, uint relativeId, UNICODE_STRING newPassword);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate int PasswordChangeNotifyNoMarshal(uint userName, uint relativeId, uint newPassword);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.U1)]
        public delegate bool PasswordFilter(UNICODE_STRING accountName, UNICODE_STRING fullName, UNICODE_STRING password, [MarshalAs(UnmanagedType.U1)] bool setOperation);

        /// <summary>
        /// Field order follows the native UNICODE_STRING layout: two ushort lengths, then the
        /// buffer pointer. The caller must call Dispose to free the unmanaged copy of the string.
        /// </summary>
        public struct UNICODE_STRING : IDisposable
        {
            public ushort Length;
            public ushort MaximumLength;

            private IntPtr buffer;

            public UNICODE_STRING(string s)
            {
                // Lengths are in bytes: a 5-character string gives Length 10 and MaximumLength 12,
                // which leaves room for the null terminator that StringToHGlobalUni writes.
                // Strings longer than 32767 characters overflow the ushort.
                Length = (ushort)(s.Length * 2);
                MaximumLength = (ushort)(Length + 2);
                buffer = Marshal.StringToHGlobalUni(s);
            }

            public void Dispose()
            {
                Marshal.FreeHGlobal(buffer);
                buffer = IntPtr.Zero;
            }

            public override string ToString()
            {
                return Marshal.PtrToStringUni(buffer);
            }
        }
    }
}
