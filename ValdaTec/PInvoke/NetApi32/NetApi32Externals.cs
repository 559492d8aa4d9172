using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.NetApi32
{
    [ComVisible(false)]
    public static class NetApi32Externals
    {
        private const string LibraryName = "netapi32.dll";

        [DllImport(LibraryName, CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "DsGetDcName", SetLastError = true)]
        public static extern int DsGetDcName([MarshalAs(UnmanagedType.LPWStr)] string ComputerName, [MarshalAs(UnmanagedType.LPWStr)] string DomainName, [In] IntPtr DomainGuid, [MarshalAs(UnmanagedType.LPWStr)] string SiteName, [MarshalAs(UnmanagedType.U4)] DSGETDCNAME_FLAGS Flags, out IntPtr DomainControllerInfo);
    }
}
