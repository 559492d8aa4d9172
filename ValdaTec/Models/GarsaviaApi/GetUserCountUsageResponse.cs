/*
 * Holds the peak user count returned by a usage query.
 */
namespace ValdaTec.Models.GarsaviaApi
{
    public class GetUserCountUsageData
    {
        public int PeakUserCount { get; set; }
    }
}
