/*
 * Names how a compromise was detected: by API, local dictionary, similarity, profile attributes or
 * composition rules. It is serialized by member name, so renaming a member alters the JSON.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models
{
	[JsonConverter(typeof(StringEnumConverter))]
	public enum CompromiseDetectionMethod
	{
		None,

		GarsaviaPasswordsApi,
		GarsaviaCredentialsApi,

		LocalDictionary,

		PasswordSimilarity,

		UserDisplayName,
		UserName,
		UserEmail,

		RepeatingCharacters,
		MinimumLength,
		MaximumLength,

		AtLeastOneUppercaseCharacter,
		AtLeastOneLowercaseCharacter,
		AtLeastOneNumber,
		AtLeastOneSymbol,

		DetectableViaApi,

		EndOfPasswordUpdate
	}
}
