/*
 * Groups local proxy settings with two sets of usage counters, one for Cmp checks and one for
 * password changes. The constructor gives each property its own fresh default object. The two
 * counter properties are marked IgnoreInDiffer for the diffing library, while ProxySettings is
 * not.
 */
using ValdaTec.InternalLibraries.Diffing;

namespace ValdaTec.Models.DataStorage.Local.Settings
{
	public class SelmeRioLocalSettings
	{
		public SelmeRioLocalSettings()
		{
			ProxySettings         = new SelmeRioProxySettings();
			CmpUsage              = new SelmeRioUsageStats();
			// Each counter property gets a separate instance, so updating one tally set leaves the
			// other unchanged.
			PasswordChangeUsage   = new SelmeRioUsageStats();
		}



		public SelmeRioProxySettings ProxySettings { get; set; }
		[IgnoreInDiffer] public SelmeRioUsageStats CmpUsage { get; set; }
		[IgnoreInDiffer] public SelmeRioUsageStats PasswordChangeUsage { get; set; }



		/// <summary>
		/// Plain integer tallies that all start at zero; a total-checks count and a total-matches
		/// count sit beside one count for each kind of match.
		/// </summary>
		public class SelmeRioUsageStats
		{
			public int TotalChecks { get; set; }
			public int TotalMatches { get; set; }
			public int FuzzyMatches { get; set; }
			public int LocalDictionaryMatches { get; set; }
			public int SimilarityMatches { get; set; }
			public int RootPasswordMatches { get; set; }
			public int DisplayNameMatches { get; set; }
			public int LoginNameMatches { get; set; }
			public int EmailMatches { get; set; }
			public int CredentialMatches { get; set; }
			public int RepeatingCharactersMatches { get; set; }
			public int MinimumLengthMatches { get; set; }
			public int MaximumLengthMatches { get; set; }
			public int AtLeastOneLowercaseCharacterMatches { get; set; }
			public int AtLeastOneUppercaseCharacterMatches { get; set; }
			public int AtLeastOneSymbolMatches { get; set; }
			public int AtLeastOneNumberMatches { get; set; }
		}
	}
}
