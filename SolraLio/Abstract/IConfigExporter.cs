namespace SolraLio.Abstract
{
    /// <summary>
    /// Writes the current-schema global settings stored in Active Directory to a JSON file.
    /// </summary>
    public interface IConfigExporter
    {
        void ExportConfig(string filename);
    }
}
