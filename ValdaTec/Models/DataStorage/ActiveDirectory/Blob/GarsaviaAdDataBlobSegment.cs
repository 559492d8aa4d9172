/*
 * Pairs a segment's Info descriptor with its data carried as a string.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory.Blob
{
	public class GarsaviaAdDataBlobSegment
	{
		public GarsaviaAdDataBlobSegmentInfo Info { get; set; }
		public string Data { get; set; }
	}
}
