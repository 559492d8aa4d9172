/*
 * Declares joining a sequence of GarsaviaAdDataBlobSegment items, the type IAdBlobSplitter
 * returns, into a single string.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory.Blob;
using System.Collections.Generic;

namespace ValdaTec.Abstract.ActiveDirectory.Services
{
    public interface IAdBlobJoiner
    {
        string JoinSegmentsIntoBlob(IEnumerable<GarsaviaAdDataBlobSegment> segments);
    }
}
