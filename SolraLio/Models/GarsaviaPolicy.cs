/*
 * Data model for policies: each has a name, user, organizational unit and group lists, and a
 * default flag.
 */
using System.Collections.Generic;

namespace SolraLio.Models
{
	public class GarsaviaPolicy
	{
		public string Name { get; set; }
		/// <summary>
		/// Lists start empty, so a new instance never holds null lists.
		/// </summary>
		public List<string> Users { get; set; } = new List<string>();
		public List<string> OrgUnits { get; set; } = new List<string>();
		public List<string> Groups { get; set; } = new List<string>();
		public bool IsDefault { get; set; }
	}

	public class GarsaviaPolicyData
	{
		public List<GarsaviaPolicy> Policies { get; set; } = new List<GarsaviaPolicy>();
	}
}
