using System;
using Newtonsoft.Json;

// Disable warning for using obsolete member from inside an obsolete data container
#pragma warning disable CS0618

namespace ValdaTec.Models
{
    public class ServiceHealthStatusDataItemAlertTracking
    {
        /// <summary>
        /// The property name is the serialized key, so renaming it changes the JSON.
        /// </summary>
        [Obsolete("Use OriginalError now")]
        public string OrigninalMessage { get; set; }
        public DateTime? DetectionTimestamp { get; set; }
        public CriticalError OriginalError { get; set; }
    }
}
