/*
 * Managed copy of the domain controller record that DsGetDcName returns. Fields must stay in
 * native order.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct DOMAIN_CONTROLLER_INFO
	{
		/// <summary>
		/// LPTStr together with CharSet.Unicode makes each string field a wide-character pointer.
		/// </summary>
		[MarshalAs(UnmanagedType.LPTStr)]
		public string DomainControllerName;

		[MarshalAs(UnmanagedType.LPTStr)]
		public string DomainControllerAddress;

		public uint DomainControllerAddressType;

		[MarshalAs(UnmanagedType.Struct)]
		public GuidStruct DomainGuid;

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
