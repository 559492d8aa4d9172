/*
 * Builds a mutable list of dictionary strings from the shared settings.
 */
using System.Collections.Generic;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Abstract.PolicyEnforcement
{
	public interface ILocalCustomDictionaryLoader
	{
		List<string> Load(SelmeRioSharedSettings settings);
	}
}
