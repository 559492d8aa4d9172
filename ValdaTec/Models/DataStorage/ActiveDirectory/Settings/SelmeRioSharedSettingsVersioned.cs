namespace ValdaTec.Models.DataStorage.ActiveDirectory.Settings
{
    /// <summary>
    /// Common part of every shared settings schema version: the schema number and the product version that last wrote it.
    /// Reading a settings payload as this type tells which schema the payload is in.
    /// </summary>
    public class SelmeRioSharedSettingsVersioned : GarsaviaVersionedSettings
    {
        public SelmeRioVersion GarsaviaVersion { get; set; }
    }
}
