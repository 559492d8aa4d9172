/*
 * Native status icon codes 0–3, in a different order from StatusIconKind, so conversion must go by
 * name and not by cast.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.Interop
{
	[TypeIdentifier("D545DB01-E522-4A63-AF83-D8DDF954004F", "ZenveLin.Interop._CREDENTIAL_PROVIDER_STATUS_ICON")]
	public enum _CREDENTIAL_PROVIDER_STATUS_ICON
	{
		CPSI_NONE,
		CPSI_ERROR,
		CPSI_WARNING,
		CPSI_SUCCESS
	}
}
