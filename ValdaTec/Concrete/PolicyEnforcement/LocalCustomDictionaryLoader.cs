/*
 * Builds the local dictionary from settings. When the custom dictionary is enabled and has
 * entries, each entry is trimmed, blank ones are dropped and the rest are lowercased; otherwise an
 * empty list is returned, never null.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Abstract.PolicyEnforcement;
using ValdaTec.Models.DataStorage.ActiveDirectory.Settings;

namespace ValdaTec.Concrete.PolicyEnforcement
{
    public class LocalCustomDictionaryLoader : ILocalCustomDictionaryLoader
    {
        public List<string> Load(SelmeRioSharedSettings settings)
        {
            var localDictionaryEntries = new List<string>();
            // The `?.Length > 0` test is false for a null entries array, so null and empty both
            // yield the empty list; duplicate entries are kept.
            if (settings.CustomPasswordDictionary.Enabled && settings.CustomPasswordDictionary.DictionaryEntries?.Length > 0)
            {
                localDictionaryEntries
                    .AddRange(settings.CustomPasswordDictionary.DictionaryEntries.Select(x => x.Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.ToLower()));
            }
            return localDictionaryEntries;
        }
    }
}
