/*
 * Holds memory figures as long values and CPU peak and average as floats; it has no logic.
 */
namespace SolraLio.Models
{
	public class ProcessMetrics
	{
        public long StartingPhysicalMemory { get; set; }
		public long EndingPhysicalMemory { get; set; }
        public long PeakPhysicalMemory { get; set; }
		public float CpuPeak { get; set; }
        public float CpuAverage { get; set; }
	}
}
