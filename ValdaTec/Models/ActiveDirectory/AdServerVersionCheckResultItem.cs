namespace ValdaTec.Models.ActiveDirectory
{
    public class AdServerVersionCheckResultItem
    {
        public AdServerVersionCheckResultItem(string serverDnsName, string osVersion, SelmeRioVersion version, int schemaVersion)
        {
            ServerDnsName = serverDnsName;
            OsVersion = osVersion;
            Version = version;
            SchemaVersion = schemaVersion;
        }

        public string ServerDnsName { get; }

        public string OsVersion { get; }

        public SelmeRioVersion Version { get; }

        public int SchemaVersion { get; }
    }
}
