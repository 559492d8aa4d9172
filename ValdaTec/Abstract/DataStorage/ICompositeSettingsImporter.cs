/*
 * Takes a file name and an API key and returns a read-only list of strings.
 */
using System.Collections.Generic;

namespace ValdaTec.Abstract.DataStorage
{
    public interface ICompositeSettingsImporter
    {
        IReadOnlyList<string> ImportSettings(string filename, string apiKey);
    }
}
