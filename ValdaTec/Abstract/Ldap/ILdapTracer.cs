using System;
using ValdaTec.Models.Ldap;
using ValdaTec.PInvoke.Wldap32;

namespace ValdaTec.Abstract.Ldap
{
	public interface ILdapTracer : IDisposable
	{
		LdapTraceConfig LoadTraceConfig();

		/// <summary>
		///   Activates LDAP session tracing. <e>Stop</e> must be called to deactivate tracing after the <e>Start</e> method
		///   has been called.
		/// </summary>
		void Start(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout);

		/// <summary>
		///   Deactivates LDAP session tracing.
		/// </summary>
		void Stop();

		/// <summary>
		/// Use these when tracing should cover one call, instead of pairing Start and Stop by hand.
		/// The Func overload passes back the result.
		/// </summary>
		T ExecWithTracing<T>(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout, Func<T> func);

		void ExecWithTracing(Wldap32Types.LdapTraceFlags flags, TimeSpan timeout, Action action);
	}
}
