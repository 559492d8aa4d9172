/*
 * Describes one blob segment by its name, size and order number.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory.Blob
{
	public class GarsaviaAdDataBlobSegmentInfo
	{
		public string Name { get; set; }
		public int Size { get; set; }
		public int Order { get; set; }
	}
}
