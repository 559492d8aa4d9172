/*
 * Values 0 to 4 are assigned out of declaration order; the JSON carries the names, not these
 * numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum RemediationActionType
	{
		ForcePasswordChangeOnLogin = 0,
		ForcePasswordChangeOnLoginDelayed = 4,
		DisableAccount = 1,
		DisableAccountDelayed = 3,
		NotifyOnly = 2,
	}
}
