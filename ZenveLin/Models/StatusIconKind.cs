/*
 * Managed status icon choices. Their order differs from _CREDENTIAL_PROVIDER_STATUS_ICON, so
 * conversion must go by name.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Models
{
	[ComVisible(false)]
	public enum StatusIconKind
	{
		None,
		Success,
		Warning,
		Error
	}
}
