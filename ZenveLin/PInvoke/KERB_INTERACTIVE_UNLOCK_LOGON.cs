/*
 * Unlock logon credentials: the interactive logon data followed by the LUID of the session being
 * unlocked.
 */
using System.Runtime.InteropServices;

namespace ZenveLin.PInvoke
{
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct KERB_INTERACTIVE_UNLOCK_LOGON
	{
		public KERB_INTERACTIVE_LOGON Logon;

		public LUID LogonId;
	}
}
