/*
 * Describes a stored blob: its timestamp, total size, Sha2 string, write-complete flag and segment
 * descriptors.
 */
using System;

namespace ValdaTec.Models.DataStorage.ActiveDirectory.Blob
{
	public class GarsaviaAdDataManifest
	{
		public DateTime Timestamp { get; set; }
		public int BlobSize { get; set; }
		public string Sha2 { get; set; }
		public bool WriteComplete { get; set; }
		public GarsaviaAdDataBlobSegmentInfo[] Segments { get; set; }
	}
}
