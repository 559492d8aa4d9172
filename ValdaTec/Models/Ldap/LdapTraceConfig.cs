/*
 * LDAP trace settings, defaulting to disabled, a three-minute session timeout and DEBUG_NORMAL
 * trace flags.
 */
using static ValdaTec.PInvoke.Wldap32.Wldap32Types;

namespace ValdaTec.Models.Ldap
{
	public class LdapTraceConfig
	{
		public bool Enabled { get; set; } = false;
		public double SessionTimeoutMins { get; set; } = 3;
		public LdapTraceFlags TraceFlags { get; set; } = LdapTraceFlags.DEBUG_NORMAL;
	}
}
