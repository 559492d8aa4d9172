/*
 * Plain holder for a domain's DNS and NetBIOS names and its four naming-context strings, with
 * settable, unchecked properties.
 */
namespace ValdaTec.Models.Ldap
{
	public class DomainNamingContexts
	{
		public string DomainDnsName { get; set; }
		public string DomainNetBiosName { get; set; }
		public string DefaultNamingContext { get; set; }
		public string SchemaNamingContext { get; set; }
		public string ConfigurationNamingContext { get; set; }
		public string RootDomainNamingContext { get; set; }
	}
}
