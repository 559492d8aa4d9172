using System;

namespace CalteRex.Models
{
    /// <summary>
    /// The credential provider list a credential provider filter was handed (CLSIDs and their allow flags), as
    /// written to the JSON file read by the dump-credential-providers command.
    /// </summary>
    public class FindCredProvParams
    {
        public FindCredProvParams()
        {
            ProviderGuids = new Guid[0];
            Allowed = new bool[0];
        }

        public uint ProviderCount { get; set; }

        public Guid[] ProviderGuids { get; set; }

        public bool[] Allowed { get; set; }
    }
}
