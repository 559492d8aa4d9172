using System.Collections.Generic;

namespace CalroFen.Abstract
{
    public interface IClientSettingsImporter
    {
        /// <summary>
        /// Imports settings from a YAML file that contains a subset of the settings the Garsavia client software uses.
        /// </summary>
        /// <returns>A list of messages or empty list.</returns>
        IReadOnlyList<string> Import(string filename);
    }
}
