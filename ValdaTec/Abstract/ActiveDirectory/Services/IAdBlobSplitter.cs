/*
 * Declares splitting a byte array into a list of GarsaviaAdDataBlobSegment items, with the maximum
 * segment size passed on each call.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using System.Collections.Generic;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdBlobSplitter
    {
        List<GarsaviaAdDataBlobSegment> SplitBlobIntoSegments(byte[] blobBytes, int maxSegmentsize);
    }
}
