/*
 * Turns raw ASN.1-encoded LDAP search statistics bytes into a read-only list of
 * LdapSearchStatsProperty values.
 */
using System.Collections.Generic;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Abstract.Ldap
{
	public interface ILdapSearchStatsAsn1Parser
	{
		IReadOnlyList<LdapSearchStatsProperty> Parse(byte[] asn1Bytes);
	}
}
