using System;

namespace ValdaTec.Models
{
    /// <summary>
    /// Provides the details of a single error logged by the filter driver. This serves as a companion to the
    /// SVH_FILTER_DRIVER_ERROR_DETECTED service health status.
    /// </summary>
    public class GarsaviaFilterDriverError
    {
        /// <summary>
        /// The DateTime kind is whatever the producer assigned; nothing here converts it.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string Text { get; set; }
    }
}
