using System;
using System.Runtime.InteropServices;

namespace ZenveLin
{
    /// <summary>
    /// Native GUID layout (Data1, Data2, Data3, Data4[8]), for GUIDs read from unmanaged memory.
    /// </summary>
    [ComVisible(false)]
    [StructLayout(LayoutKind.Sequential)]
    public struct GuidStruct
    {
        public uint Data1;

        public ushort Data2;

        public ushort Data3;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] Data4;

        public Guid ToGuid()
        {
            return new Guid(unchecked((int)this.Data1), unchecked((short)this.Data2), unchecked((short)this.Data3), this.Data4 ?? new byte[8]);
        }
    }
}
