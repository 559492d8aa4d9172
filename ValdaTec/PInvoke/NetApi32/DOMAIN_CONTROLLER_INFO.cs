using System;
using System.Runtime.InteropServices;

namespace ValdaTec.PInvoke.NetApi32
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DOMAIN_CONTROLLER_INFO
    {
        [MarshalAs(UnmanagedType.LPTStr)]
        public string DomainControllerName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DomainControllerAddress;

        public uint DomainControllerAddressType;

        public Guid DomainGuid;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DomainName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DnsForestName;

        public uint Flags;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string DcSiteName;

        [MarshalAs(UnmanagedType.LPTStr)]
        public string ClientSiteName;
    }
}
