/*
 * Snapshot of the license key, its status, its usage plan and the stored account keys. Json.NET
 * rebuilds it through the parameterless constructor.
 */
using System.Collections.Generic;
using System.Linq;
using ValdaTec.Models.GarsaviaApi;
using Newtonsoft.Json;

namespace ValdaTec.Models
{
    public class GarsaviaLicenseManagerState
    {
        public string LicenseKey{get;set;}
        public ApiKeyStatus LicenseKeyStatus{get;set;}
        public GarsaviaApiUsagePlan Plan{get;set;}
        /// <summary>
        /// Defaults to an empty jagged array, so it is not null unless null is assigned to it.
        /// </summary>
        public byte[][] AccountKeys { get; set; } = new byte[0][];

        [JsonConstructor]
        public GarsaviaLicenseManagerState()
        {
        }
        
        public GarsaviaLicenseManagerState(string licenseKey, 
            ApiKeyStatus licenseKeyStatus, 
            GarsaviaApiUsagePlan plan, 
            IEnumerable<byte[]> accountKeys)
        {
            LicenseKey = licenseKey;
            LicenseKeyStatus = licenseKeyStatus;
            Plan = plan;
            // Copies the sequence into a new array; a null sequence throws ArgumentNullException
            // here.
            AccountKeys = accountKeys.ToArray();
        }
    }
}
