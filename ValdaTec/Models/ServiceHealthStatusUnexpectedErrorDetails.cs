/*
 * Carries an unexpected error's target site as a string.
 */
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class ServiceHealthStatusUnexpectedErrorDetails
    {
        public string TargetSite { get; set; }
    }
}
