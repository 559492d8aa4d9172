namespace SolraLio.Abstract
{
    /// <summary>
    /// Overwrites the current-schema global settings in Active Directory with those of a JSON file.
    /// </summary>
    public interface IConfigImporter
    {
        void ImportConfig(string filename);
    }
}
