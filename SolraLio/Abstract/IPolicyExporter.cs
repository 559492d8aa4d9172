namespace SolraLio.Abstract
{
    /// <summary>
    /// Writes the monitored-entity part of the monitoring policies to a YAML file.
    /// </summary>
    public interface IPolicyExporter
    {
        void ExportPolicies(string filename);
    }
}
