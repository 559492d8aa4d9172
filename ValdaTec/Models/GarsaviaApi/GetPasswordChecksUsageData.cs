namespace ValdaTec.Models.GarsaviaApi
{
    /// <summary>
    /// Password check counts of a domain for one month, as returned by the usage endpoint.
    /// </summary>
    public class GetPasswordChecksUsageData
    {
        public int Checks { get; set; }

        public int TotalMatches { get; set; }
    }
}
