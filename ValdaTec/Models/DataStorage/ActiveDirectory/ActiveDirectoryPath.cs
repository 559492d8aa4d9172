namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
    /// <summary>
    /// Reference to a user, group, container or OU in the monitoring settings, stored by its native GUID.
    /// </summary>
    public class ActiveDirectoryPath : ActiveDirectoryPathV5
    {
        /// <summary>Distinguished name of the object, when known.</summary>
        public string Path { get; set; }
    }
}
